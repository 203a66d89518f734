using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Teams;

/// <summary>
/// Harness that runs team plans deposited by <see cref="BrinoRexAgentTeamCoordinator"/>. Plans travel
/// on input metadata under <see cref="PlanMetadataKey"/> and are taken, once, from this harness's
/// plan registry.
/// </summary>
public sealed class BrinoRexAgentTeamHarness : IBrinoRexAgentHarness
{
    /// <summary>
    /// Harness id this harness answers to. <see cref="Supports"/> matches only this id.
    /// </summary>
    public const string TeamHarnessId = "brinorex.team";

    internal const string PlanMetadataKey = "team.plan";

    public string Id => TeamHarnessId;

    private readonly ConcurrentDictionary<string, BrinoRexAgentTeamPlan> _plans = new(StringComparer.Ordinal);

    public bool Supports(BrinoRexAgentHarnessContext context)
        => string.Equals(context.HarnessId, Id, StringComparison.OrdinalIgnoreCase);

    internal string Deposit(BrinoRexAgentTeamPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A fresh GUID per plan keeps deposits from overwriting each other; "N" gives 32 hex
        // digits with no hyphens.
        var id = Guid.NewGuid().ToString("N");
        _plans[id] = plan;
        return id;
    }

    /// <summary>
    /// Discarding an id that was already taken or never deposited does nothing.
    /// </summary>
    internal void Discard(string planId) => _plans.TryRemove(planId, out _);

    public IAsyncEnumerable<BrinoRexAgentEvent> RunAsync(BrinoRexPreparedAgentTurn turn, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(turn);
        // A missing key, a null node or a blank value all end in the same exception below.
        var planId = turn.Input.Metadata.TryGetValue(PlanMetadataKey, out var node) ? node?.GetValue<string>() : null;
        // TryRemove makes each plan single-use: a second run with the same id finds nothing and
        // throws, and two concurrent runs cannot both take it.
        if (string.IsNullOrWhiteSpace(planId) || !_plans.TryRemove(planId, out var plan))
        {
            throw new InvalidOperationException(
                $"The '{Id}' harness only executes plans deposited by {nameof(BrinoRexAgentTeamCoordinator)}; " +
                "start team runs through the coordinator instead of targeting the harness directly.");
        }

        return plan(turn, cancellationToken);
    }
}

internal static class BrinoRexAgentToolProfiles
{
    /// <summary>Whether one tool name passes a profile; a null profile allows every tool.</summary>
    public static bool IsAllowed(BrinoRexAgentToolProfile? profile, string toolName)
    {
        if (profile is null)
        {
            return true;
        }

        // A non-null Allow list admits only its names; an empty Allow list admits nothing. Deny is
        // still checked afterwards, so it wins over Allow.
        if (profile.Allow is not null && !profile.Allow.Contains(toolName, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        return profile.Deny is null || !profile.Deny.Contains(toolName, StringComparer.OrdinalIgnoreCase);
    }
}
