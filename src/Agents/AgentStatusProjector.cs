/*
 * Builds a per-agent activity snapshot by joining roster entries from the directory with run
 * records from an optional orchestrator and pending approvals from an optional store. Runs in
 * Created or Running status are grouped by agent id. An agent with such runs is Blocked when any
 * of them has a pending approval and Running otherwise; an agent without them is Idle. Roster
 * agents come first in roster order, followed by agents that have active runs but no roster entry,
 * sorted ordinally. Without an orchestrator every agent is Idle.
 */
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Agents;

/// <summary>Default orchestration-fed status projection over roster and run records.</summary>
public sealed class AgentStatusProjector : IBrinoRexAgentStatusProjector
{
    private readonly IBrinoRexAgentDirectory _directory;
    private readonly IBrinoRexAgentOrchestrator? _orchestrator;
    private readonly IBrinoRexPendingApprovalStore? _approvalStore;

    /// <summary>Creates a projector from roster and optional orchestration records.</summary>
    /// <param name="directory">Durable roster records.</param>
    /// <param name="orchestrator">Optional run-record source.</param>
    /// <param name="approvalStore">Optional durable approval source for blocked-run detection.</param>
    /// <exception cref="ArgumentNullException"><paramref name="directory"/> is null.</exception>
    public AgentStatusProjector(
        IBrinoRexAgentDirectory directory,
        IBrinoRexAgentOrchestrator? orchestrator = null,
        IBrinoRexPendingApprovalStore? approvalStore = null)
    {
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        _orchestrator = orchestrator;
        _approvalStore = approvalStore;
    }

    /// <inheritdoc/>
    public async ValueTask<IReadOnlyList<BrinoRexAgentStatus>> SnapshotAsync(CancellationToken cancellationToken = default)
    {
        var roster = await _directory.ListAsync(cancellationToken).ConfigureAwait(false);
        var runs = _orchestrator is null
            ? Array.Empty<BrinoRexAgentRun>()
            : await _orchestrator.ListRunsAsync(workflowId: null, cancellationToken).ConfigureAwait(false);
        // Runs with a blank agent id are dropped. Ids compare ordinally, so "Agent" and "agent"
        // form separate groups. Each group keeps its run ids in the orchestrator's list order.
        var activeRunsByAgent = runs
            .Where(run => IsActive(run.Status) && !string.IsNullOrWhiteSpace(run.AgentId))
            .GroupBy(run => run.AgentId!, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Select(run => run.RunId).ToArray(),
                StringComparer.Ordinal);
        var blockedRunIds = await ListPendingRunIdsAsync(cancellationToken).ConfigureAwait(false);

        var snapshot = new List<BrinoRexAgentStatus>(roster.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var agent in roster)
        {
            // A roster id listed twice yields one entry, from its first occurrence; the same set
            // also keeps the second loop from re-adding roster agents.
            if (!seen.Add(agent.AgentId))
            {
                continue;
            }

            snapshot.Add(Project(agent.AgentId, activeRunsByAgent, blockedRunIds));
        }

        // Sorting makes the order of agents missing from the roster independent of dictionary
        // enumeration order.
        foreach (var agentId in activeRunsByAgent.Keys.OrderBy(static id => id, StringComparer.Ordinal))
        {
            if (!seen.Add(agentId))
            {
                continue;
            }

            snapshot.Add(Project(agentId, activeRunsByAgent, blockedRunIds));
        }

        return snapshot;
    }

    private static bool IsActive(BrinoRexAgentRunStatus status) => status is BrinoRexAgentRunStatus.Created or BrinoRexAgentRunStatus.Running;

    private async ValueTask<HashSet<string>> ListPendingRunIdsAsync(CancellationToken cancellationToken)
    {
        // Without an approval store no run can be reported as Blocked.
        if (_approvalStore is null)
        {
            return [];
        }

        var pending = await _approvalStore.ListPendingAsync(cancellationToken).ConfigureAwait(false);
        return pending.Select(approval => approval.RunId).ToHashSet(StringComparer.Ordinal);
    }

    private static BrinoRexAgentStatus Project(
        string agentId,
        IReadOnlyDictionary<string, string[]> activeRunsByAgent,
        HashSet<string> blockedRunIds)
    {
        if (!activeRunsByAgent.TryGetValue(agentId, out var runIds) || runIds.Length == 0)
        {
            return new BrinoRexAgentStatus(agentId, BrinoRexAgentActivityState.Idle);
        }

        // For example, active runs r1 and r2 with a pending approval on r2 give Blocked, with
        // ActiveRunIds [r1, r2].
        var state = runIds.Any(blockedRunIds.Contains)
            ? BrinoRexAgentActivityState.Blocked
            : BrinoRexAgentActivityState.Running;
        return new BrinoRexAgentStatus(agentId, state) { ActiveRunIds = runIds };
    }
}
