namespace BrinoRex.AI.Abstractions;

public sealed record BrinoRexAgentUsage(long InputTokens, long OutputTokens);

public sealed record BrinoRexUsageRecord
{
    public required string RunId { get; init; }

    public required string AppId { get; init; }

    public string AgentId { get; init; } = "";

    public string? ProviderId { get; init; }

    public string? ModelId { get; init; }

    public DateOnly Day { get; init; }

    public long InputTokens { get; init; }

    public long OutputTokens { get; init; }

    public decimal? CostUsd { get; init; }
}

public sealed record BrinoRexUsageAggregate
{
    public required string Key { get; init; }

    public required string AppId { get; init; }

    public string AgentId { get; init; } = "";

    public string? ProviderId { get; init; }

    public DateOnly Day { get; init; }

    public long InputTokens { get; init; }

    public long OutputTokens { get; init; }

    public decimal? CostUsd { get; init; }

    public int Runs { get; init; }
}

/// <summary>Each filter that is set must match; <see cref="From"/> and <see cref="To"/> are inclusive.</summary>
public sealed record BrinoRexUsageQuery
{
    public string? AppId { get; init; }

    public string? AgentId { get; init; }

    public string? ProviderId { get; init; }

    public DateOnly? From { get; init; }

    public DateOnly? To { get; init; }
}

public interface IBrinoRexUsageLedger
{
    event Action? Changed;

    ValueTask RecordAsync(
        BrinoRexAgentRun run,
        BrinoRexAgentUsage usage,
        string? providerId = null,
        string? modelId = null,
        CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<BrinoRexUsageAggregate>> QueryAsync(
        BrinoRexUsageQuery query,
        CancellationToken cancellationToken = default);
}
