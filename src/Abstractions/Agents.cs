using System.Collections.Immutable;
using System.Text.Json.Nodes;

namespace BrinoRex.AI.Abstractions;

public sealed record BrinoRexAgentRecord(string AgentId);

public interface IBrinoRexAgentDirectory
{
    ValueTask<IReadOnlyList<BrinoRexAgentRecord>> ListAsync(CancellationToken cancellationToken = default);
}

public enum BrinoRexAgentRunStatus
{
    Created,
    Running,
    Completed,
    Failed,
    Cancelled,
}

public sealed record BrinoRexAgentRun(string RunId, string AppId, string? AgentId, BrinoRexAgentRunStatus Status);

public interface IBrinoRexAgentOrchestrator
{
    ValueTask<IReadOnlyList<BrinoRexAgentRun>> ListRunsAsync(string? workflowId = null, CancellationToken cancellationToken = default);
}

public sealed record BrinoRexPendingApproval(string RunId);

public interface IBrinoRexPendingApprovalStore
{
    ValueTask<IReadOnlyList<BrinoRexPendingApproval>> ListPendingAsync(CancellationToken cancellationToken = default);
}

public enum BrinoRexAgentActivityState
{
    Idle,
    Running,
    Blocked,
}

public sealed record BrinoRexAgentStatus(string AgentId, BrinoRexAgentActivityState State)
{
    public IReadOnlyList<string> ActiveRunIds { get; init; } = [];
}

public interface IBrinoRexAgentStatusProjector
{
    ValueTask<IReadOnlyList<BrinoRexAgentStatus>> SnapshotAsync(CancellationToken cancellationToken = default);
}

public sealed record BrinoRexAgentHarnessContext(string? HarnessId);

public sealed record BrinoRexAgentInput(string Message)
{
    public string? Instructions { get; init; }

    public IReadOnlyDictionary<string, JsonNode?> Metadata { get; init; } = ImmutableDictionary<string, JsonNode?>.Empty;
}

public sealed record BrinoRexPreparedAgentTurn(BrinoRexAgentInput Input, IBrinoRexToolRegistry Tools);

public interface IBrinoRexAgentHarness
{
    string Id { get; }

    bool Supports(BrinoRexAgentHarnessContext context);

    IAsyncEnumerable<BrinoRexAgentEvent> RunAsync(BrinoRexPreparedAgentTurn turn, CancellationToken cancellationToken = default);
}

public sealed record BrinoRexAgentToolProfile
{
    public IReadOnlyList<string>? Allow { get; init; }

    public IReadOnlyList<string>? Deny { get; init; }
}

public interface IBrinoRexAgentExperienceBuilder
{
    ValueTask<string?> BuildExperienceAsync(string priorRunId, CancellationToken cancellationToken = default);
}
