using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime.Tools;

namespace BrinoRex.AI.Runtime.Teams;

/// <summary>A team's run, executed by <see cref="BrinoRexAgentTeamHarness"/>.</summary>
public delegate IAsyncEnumerable<BrinoRexAgentEvent> BrinoRexAgentTeamPlan(BrinoRexPreparedAgentTurn turn, CancellationToken cancellationToken);

/// <summary>One member of a team: the harness that runs it, its instructions and its tool profile.</summary>
public sealed record BrinoRexAgentTeamMember(string HarnessId, string? Instructions = null, BrinoRexAgentToolProfile? Tools = null);

/// <summary>
/// Starts team runs: deposits a plan with the team harness and runs the turn through it. The plan
/// runs the members in order, each on the last assistant reply so far.
/// </summary>
public sealed class BrinoRexAgentTeamCoordinator(BrinoRexAgentTeamHarness teamHarness, IEnumerable<IBrinoRexAgentHarness> harnesses)
{
    readonly BrinoRexAgentTeamHarness _teamHarness = teamHarness ?? throw new ArgumentNullException(nameof(teamHarness));
    readonly IReadOnlyList<IBrinoRexAgentHarness> _harnesses = harnesses?.ToArray() ?? throw new ArgumentNullException(nameof(harnesses));

    public async IAsyncEnumerable<BrinoRexAgentEvent> RunAsync(
        IReadOnlyList<BrinoRexAgentTeamMember> members,
        BrinoRexPreparedAgentTurn turn,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(members);
        ArgumentNullException.ThrowIfNull(turn);
        var planId = _teamHarness.Deposit((planTurn, ct) => RunMembersAsync(members, planTurn, ct));
        try
        {
            var metadata = new Dictionary<string, JsonNode?>(turn.Input.Metadata)
            {
                [BrinoRexAgentTeamHarness.PlanMetadataKey] = planId,
            };
            var teamTurn = turn with { Input = turn.Input with { Metadata = metadata } };
            await foreach (var agentEvent in _teamHarness.RunAsync(teamTurn, cancellationToken).WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                yield return agentEvent;
            }
        }
        finally
        {
            // The harness takes the plan when the run starts; this only matters when it never did.
            _teamHarness.Discard(planId);
        }
    }

    async IAsyncEnumerable<BrinoRexAgentEvent> RunMembersAsync(
        IReadOnlyList<BrinoRexAgentTeamMember> members,
        BrinoRexPreparedAgentTurn turn,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var message = turn.Input.Message;
        foreach (var member in members)
        {
            var harness = _harnesses.FirstOrDefault(h => h.Supports(new BrinoRexAgentHarnessContext(member.HarnessId)))
                ?? throw new InvalidOperationException($"No agent harness supports the team member harness id '{member.HarnessId}'.");
            var tools = new BrinoRexToolRegistry(turn.Tools.List().Where(tool => BrinoRexAgentToolProfiles.IsAllowed(member.Tools, tool.Name)));
            var memberTurn = new BrinoRexPreparedAgentTurn(new BrinoRexAgentInput(message) { Instructions = member.Instructions }, tools);
            await foreach (var agentEvent in harness.RunAsync(memberTurn, cancellationToken).WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                if (agentEvent is BrinoRexAgentMessageCompletedEvent { Message: { Role: BrinoRexAgentRole.Assistant, Content: { } reply } }
                    && !string.IsNullOrWhiteSpace(reply))
                {
                    message = reply;
                }

                yield return agentEvent;
            }
        }
    }
}
