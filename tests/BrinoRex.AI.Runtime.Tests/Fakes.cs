/*
 * Fixed-answer implementations of the runtime interfaces that the tests pass to the classes under
 * test. Most return exactly what their constructor received. FakeHealth instead exposes mutable
 * collections that a test fills before routing and inspects afterwards. EchoTool builds its answer
 * from its arguments.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Tests;

// Test doubles for what a caller hands in.
sealed class FakeDirectory(params string[] agentIds) : IBrinoRexAgentDirectory
{
    public ValueTask<IReadOnlyList<BrinoRexAgentRecord>> ListAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<BrinoRexAgentRecord>>(agentIds.Select(id => new BrinoRexAgentRecord(id)).ToArray());
}

sealed class FakeOrchestrator(params BrinoRexAgentRun[] runs) : IBrinoRexAgentOrchestrator
{
    public ValueTask<IReadOnlyList<BrinoRexAgentRun>> ListRunsAsync(string? workflowId = null, CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<BrinoRexAgentRun>>(runs);
}

sealed class FakeApprovals(params string[] runIds) : IBrinoRexPendingApprovalStore
{
    public ValueTask<IReadOnlyList<BrinoRexPendingApproval>> ListPendingAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<BrinoRexPendingApproval>>(runIds.Select(id => new BrinoRexPendingApproval(id)).ToArray());
}

sealed class FakeJournal(params BrinoRexAgentEvent[] events) : IRunJournalStore
{
    /// <summary>
    /// Each event is serialized with the journal's own JSON options, so readers parse the same
    /// shape a stored run would give. The runId is ignored, and every call returns every event.
    /// </summary>
    public ValueTask<IReadOnlyList<JsonElement>> ReadEventsAsync(string runId, CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<JsonElement>>(
            events.Select(e => JsonSerializer.SerializeToElement(e, BrinoRexRunJournalFormat.Options)).ToArray());
}

sealed class FakeCatalog(params BrinoRexModelCandidate[] candidates) : IBrinoRexModelCatalog
{
    public ValueTask<IReadOnlyList<BrinoRexModelCandidate>> ListAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<BrinoRexModelCandidate>>(candidates);
}

sealed class FakeHealth : IBrinoRexProviderHealthRegistry
{
    /// <summary>
    /// Every reported failure is appended, duplicates included, so tests can count how often one
    /// model was charged.
    /// </summary>
    public List<(string Provider, string Model, BrinoRexModelFailureKind Kind)> Failures { get; } = [];
    /// <summary>
    /// Pairs added here make IsCoolingDown return true for that provider and model.
    /// </summary>
    public HashSet<(string, string)> CoolingDown { get; } = [];
    public Dictionary<(string, string), TimeSpan> Latency { get; } = [];

    public void ReportFailure(string providerId, string modelId, BrinoRexModelFailureKind kind) => Failures.Add((providerId, modelId, kind));
    /// <summary>
    /// Successes are dropped, so observed latency never reaches Latency; tests set it directly.
    /// </summary>
    public void ReportSuccess(string providerId, string modelId, TimeSpan? observedLatency) { }
    public bool IsCoolingDown(string providerId, string modelId) => CoolingDown.Contains((providerId, modelId));
    public TimeSpan? GetObservedLatency(string providerId, string modelId)
        => Latency.TryGetValue((providerId, modelId), out var latency) ? latency : null;
}

sealed class FixedTime(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Pins the clock so that day-based grouping in the ledger tests is predictable.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => now;
}

sealed class NoServices : IServiceProvider
{
    /// <summary>
    /// Returns null for every type, for tests that need a scope but resolve nothing from it.
    /// </summary>
    public object? GetService(Type serviceType) => null;
}

/// <summary>A tool that echoes its "text" argument, or throws when it is "throw".</summary>
sealed class EchoTool(string name) : IBrinoRexTool
{
    public string Name => name;
    public string Description => $"{name} tool";
    public JsonObject InputSchema { get; } = new() { ["type"] = "object" };

    public ValueTask<BrinoRexAgentToolResult> InvokeAsync(JsonObject arguments, CancellationToken cancellationToken = default)
    {
        // A missing "text" key gives null, which produces a result marked unsuccessful with null
        // content. The value "throw" makes the call fail with an exception instead.
        var text = (string?)arguments["text"];
        return text == "throw"
            ? throw new InvalidOperationException("tool broke")
            : ValueTask.FromResult(new BrinoRexAgentToolResult(Name, text is not null, text));
    }
}
