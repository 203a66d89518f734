/*
 * Runs team members through the coordinator and the team harness, using a harness that echoes its
 * input so each reply shows what the member received. The first test checks that members run in
 * order, each fed the previous member's reply and given only the tools its profile allows. The
 * second covers a member with no matching harness, and the one-shot plans that the team harness
 * finds by metadata key.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime.Teams;
using BrinoRex.AI.Runtime.Tools;

namespace BrinoRex.AI.Runtime.Tests;

public class TeamCoordinatorTests
{
    /// <summary>Answers with an assistant message built from its input and its tool names.</summary>
    sealed class ReplyHarness(string id) : IBrinoRexAgentHarness
    {
        public string Id => id;

        public bool Supports(BrinoRexAgentHarnessContext context) => context.HarnessId == id;

        public async IAsyncEnumerable<BrinoRexAgentEvent> RunAsync(BrinoRexPreparedAgentTurn turn, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Yielding first means the reply comes after an actual await rather than
            // synchronously.
            await Task.Yield();
            var tools = string.Join(",", turn.Tools.List().Select(t => t.Name));
            yield return new BrinoRexAgentMessageCompletedEvent(new(BrinoRexAgentRole.Assistant, $"{id}/{turn.Input.Instructions}({turn.Input.Message})[{tools}]"));
            // A whitespace-only trailing message, which the coordinator must skip when choosing
            // the reply passed to the next member.
            yield return new BrinoRexAgentMessageCompletedEvent(new(BrinoRexAgentRole.Assistant, " "));
        }
    }

    static readonly BrinoRexPreparedAgentTurn Turn = new(
        new BrinoRexAgentInput("go"),
        new BrinoRexToolRegistry([new EchoTool("search"), new EchoTool("shell")]));

    static async Task<List<BrinoRexAgentEvent>> ToListAsync(IAsyncEnumerable<BrinoRexAgentEvent> events)
    {
        var list = new List<BrinoRexAgentEvent>();
        await foreach (var e in events)
        {
            list.Add(e);
        }

        return list;
    }

    [Fact]
    public async Task Members_run_in_order_on_the_last_reply_with_their_profile_tools()
    {
        var coordinator = new BrinoRexAgentTeamCoordinator(new BrinoRexAgentTeamHarness(), [new ReplyHarness("writer"), new ReplyHarness("reviewer")]);

        var events = await ToListAsync(coordinator.RunAsync(
            [
                new BrinoRexAgentTeamMember("writer", "draft", new() { Allow = ["SEARCH"] }),
                new BrinoRexAgentTeamMember("reviewer", "check", new() { Deny = ["search"] }),
            ],
            Turn));

        // The reviewer receives the writer's first reply, not the blank one after it. "SEARCH" in
        // Allow matches search regardless of case, and Deny leaves only shell.
        Assert.Equal(
            ["writer/draft(go)[search]", " ", "reviewer/check(writer/draft(go)[search])[shell]", " "],
            events.Cast<BrinoRexAgentMessageCompletedEvent>().Select(e => e.Message.Content));
    }

    [Fact]
    public async Task Unsupported_members_and_runs_without_a_fresh_plan_fail()
    {
        var team = new BrinoRexAgentTeamHarness();
        var coordinator = new BrinoRexAgentTeamCoordinator(team, [new ReplyHarness("writer")]);

        var missing = await Assert.ThrowsAsync<InvalidOperationException>(
            () => ToListAsync(coordinator.RunAsync([new BrinoRexAgentTeamMember("writer"), new BrinoRexAgentTeamMember("ghost")], Turn)));
        Assert.Contains("'ghost'", missing.Message);

        // Without a plan id in the turn metadata, the harness throws at the call itself, before
        // any enumeration.
        Assert.Throws<InvalidOperationException>(() => team.RunAsync(Turn));

        var planId = team.Deposit((turn, ct) => AsyncEnumerable.Empty<BrinoRexAgentEvent>());
        var planned = Turn with { Input = Turn.Input with { Metadata = new Dictionary<string, JsonNode?> { [BrinoRexAgentTeamHarness.PlanMetadataKey] = planId } } };
        Assert.Empty(await ToListAsync(team.RunAsync(planned)));
        // A deposited plan runs once, and reusing its id throws.
        Assert.Throws<InvalidOperationException>(() => team.RunAsync(planned));
    }
}
