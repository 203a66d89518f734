/*
 * Checks the static permission broker in its allow-all, deny-all and rule-based forms. Decisions
 * are compared by record equality, so the request id and reason must match exactly.
 */
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Tests;

public class PermissionBrokerTests
{
    [Fact]
    public async Task Brokers_allow_deny_apply_a_rule_and_refuse_a_cancelled_request()
    {
        var request = new BrinoRexPermissionRequest("p1", "shell");

        Assert.Equal(new BrinoRexPermissionDecision("p1", true), await StaticBrinoRexPermissionBroker.AllowAll().RequestPermissionAsync(request));
        Assert.Equal(new BrinoRexPermissionDecision("p1", false, "no"), await StaticBrinoRexPermissionBroker.DenyAll("no").RequestPermissionAsync(request));

        // The rule receives the whole request, so it can decide per tool name and build its own
        // reason.
        var rule = new StaticBrinoRexPermissionBroker(r => r.ToolName == "read"
            ? BrinoRexPermissionDecision.Allow(r.Id)
            : BrinoRexPermissionDecision.Deny(r.Id, $"{r.ToolName} is not read"));
        Assert.True((await rule.RequestPermissionAsync(new BrinoRexPermissionRequest("p2", "read"))).Allowed);
        Assert.Equal("shell is not read", (await rule.RequestPermissionAsync(request)).Reason);

        // An already-cancelled token makes even the synchronous rule broker throw.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            async () => await rule.RequestPermissionAsync(request, new CancellationToken(canceled: true)));
    }
}
