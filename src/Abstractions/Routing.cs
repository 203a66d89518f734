namespace BrinoRex.AI.Abstractions;

public enum BrinoRexModelSpeedClass
{
    Fast,
    Standard,
    Thinking,
}

public sealed record BrinoRexModelDescriptor
{
    public bool SupportsToolCalling { get; init; }

    public bool SupportsVision { get; init; }

    public bool SupportsStreaming { get; init; }

    public int? MaxInputTokens { get; init; }

    public int? ContextWindow { get; init; }

    public bool IsLocal { get; init; }

    public decimal? InputCostPerMTok { get; init; }

    public decimal? OutputCostPerMTok { get; init; }

    public BrinoRexModelSpeedClass SpeedClass { get; init; } = BrinoRexModelSpeedClass.Standard;
}

public sealed record BrinoRexModelCandidate(string ProviderId, string ModelId, BrinoRexModelDescriptor Descriptor);

public interface IBrinoRexModelCatalog
{
    ValueTask<IReadOnlyList<BrinoRexModelCandidate>> ListAsync(CancellationToken cancellationToken = default);
}

public enum BrinoRexModelFailureKind
{
    RateLimited,
    ProviderOverloaded,
    ContextWindowExceeded,
    HardOutage,
}

public interface IBrinoRexProviderHealthRegistry
{
    void ReportFailure(string providerId, string modelId, BrinoRexModelFailureKind kind);

    void ReportSuccess(string providerId, string modelId, TimeSpan? observedLatency);

    bool IsCoolingDown(string providerId, string modelId);

    TimeSpan? GetObservedLatency(string providerId, string modelId);
}

public sealed record BrinoRexModelRequirements
{
    public bool RequiresToolCalling { get; init; }

    public bool RequiresVision { get; init; }

    public bool RequiresStreaming { get; init; }

    public int? MinContextTokens { get; init; }

    /// <summary>True demands a local model, false a cloud model, null accepts both.</summary>
    public bool? RequireLocal { get; init; }
}

public enum BrinoRexModelSelectionSource
{
    Policy,
    Configured,
    Request,
}

public enum BrinoRexRoutePolicy
{
    Balanced,
    LowLatency,
    Economy,
    Quality,
}

public sealed record BrinoRexModelRouteRequest
{
    public BrinoRexModelSelectionSource Source { get; init; }

    public string? ExplicitProviderId { get; init; }

    public string? ExplicitModelId { get; init; }

    public BrinoRexModelRequirements Requirements { get; init; } = new();

    public BrinoRexRoutePolicy Policy { get; init; }

    public string? SessionId { get; init; }
}

public sealed record BrinoRexModelRouteDecision
{
    public required IReadOnlyList<BrinoRexModelCandidate> Candidates { get; init; }

    public bool IsDegraded { get; init; }

    public string? DegradeReason { get; init; }

    public BrinoRexModelSelectionSource Source { get; init; }
}

public sealed class BrinoRexModelRouteException(string message, IReadOnlyList<string> rejections) : Exception(message)
{
    public IReadOnlyList<string> Rejections { get; } = rejections;
}

public interface IBrinoRexModelRouter
{
    ValueTask<BrinoRexModelRouteDecision> RouteAsync(BrinoRexModelRouteRequest request, CancellationToken ct = default);

    ValueTask<BrinoRexModelCandidate?> ReportFailureAsync(
        BrinoRexModelCandidate failed,
        BrinoRexModelFailureKind kind,
        BrinoRexModelRouteRequest request,
        CancellationToken ct = default);

    void ReportSuccess(BrinoRexModelCandidate candidate, string? sessionId);

    void ReportSuccess(BrinoRexModelCandidate candidate, string? sessionId, TimeSpan? observedLatency);
}

public static class BrinoRexProviderIdAliases
{
    /// <summary>Equal ignoring case and the separators '-', '_' and '.': "open-ai" and "OpenAI".</summary>
    public static bool AreEquivalent(string a, string b)
        => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string providerId)
        => string.Concat(providerId.Where(c => c is not ('-' or '_' or '.')));
}
