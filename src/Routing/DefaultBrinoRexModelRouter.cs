using System.Collections.Concurrent;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Routing;

/// <summary>
/// Default <see cref="IBrinoRexModelRouter"/>: policy-aware candidate ordering, sticky session
/// reuse, and failure accounting.
///
/// <para><b>Stickiness.</b> A successful turn records the (provider, model) pair for its
/// <see cref="BrinoRexModelRouteRequest.SessionId"/>, and later routes for that session prefer that
/// pair until it fails. It is not applied under <see cref="BrinoRexRoutePolicy.LowLatency"/>.</para>
///
/// <para><b>Explicit targets.</b> An unavailable per-request selection fails the route; an
/// unavailable configured default degrades to the policy's best candidate.</para>
///
/// <para><b>Failure accounting.</b> A context-window overflow falls back to a candidate with a
/// strictly larger effective window; a provider overload falls back to another provider. Under
/// <see cref="BrinoRexRoutePolicy.LowLatency"/> a rate limit also benches the failed candidate's
/// provider siblings.</para>
/// </summary>
public sealed class DefaultBrinoRexModelRouter : IBrinoRexModelRouter
{
    /// <summary>
    /// Effective context-window ceiling for the balanced policy's depth term; beyond it the depth
    /// term no longer grows.
    /// </summary>
    private const int BalancedContextCapTokens = 200_000;
    private const decimal BalancedCostWeight = 5m;

    /// <summary>
    /// Static latency estimates per speed class, used while a candidate's <c>(provider, model)</c>
    /// pair has no observed latency.
    /// </summary>
    private const double StaticFastLatencyMs = 2_500;
    private const double StaticStandardLatencyMs = 6_000;
    private const double StaticSlowLatencyMs = 12_000;

    /// <summary>
    /// Surcharge added to an unobserved <b>local</b> candidate's static latency estimate, pricing the
    /// cold start of a local model the health registry has not yet observed. Once a local candidate
    /// is observed, its measured latency is used instead.
    /// </summary>
    private const double UnobservedLocalExplorationPenaltyMs = 7_000;

    private readonly IBrinoRexModelCatalog _catalog;
    private readonly IBrinoRexProviderHealthRegistry _health;
    private readonly ConcurrentDictionary<string, (string ProviderId, string ModelId)> _stickyBySession =
        new(StringComparer.Ordinal);

    public DefaultBrinoRexModelRouter(IBrinoRexModelCatalog catalog, IBrinoRexProviderHealthRegistry health)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(health);
        _catalog = catalog;
        _health = health;
    }

    public async ValueTask<BrinoRexModelRouteDecision> RouteAsync(
        BrinoRexModelRouteRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var hasExplicitTarget = request.Source is BrinoRexModelSelectionSource.Request or BrinoRexModelSelectionSource.Configured;
        if (hasExplicitTarget && string.IsNullOrWhiteSpace(request.ExplicitModelId))
        {
            throw new ArgumentException(
                $"ExplicitModelId is required when Source is {request.Source}.", nameof(request));
        }

        var all = await _catalog.ListAsync(ct).ConfigureAwait(false);

        var rejections = new List<string>();
        var eligible = new List<BrinoRexModelCandidate>();
        foreach (var candidate in all)
        {
            var rejection = DescribeRejection(candidate, request.Requirements);
            if (rejection is null)
            {
                eligible.Add(candidate);
            }
            else
            {
                rejections.Add($"{candidate.ProviderId}/{candidate.ModelId}: {rejection}");
            }
        }

        var ordered = OrderByPolicy(eligible, request.Policy);

        // LowLatency ignores stickiness.
        if (request.Policy != BrinoRexRoutePolicy.LowLatency
            && request.SessionId is { } sessionId
            && _stickyBySession.TryGetValue(sessionId, out var sticky))
        {
            // Sticky promotion runs before the explicit target, so an explicit target that is
            // available still ends up first.
            PromoteFirstMatch(ordered, c => Matches(c, sticky.ProviderId, sticky.ModelId));
        }

        string? degradeReason = null;
        // PromoteFirstMatch reorders the list as a side effect; it returns false only when the
        // target is not among the eligible candidates.
        if (hasExplicitTarget
            && !PromoteFirstMatch(ordered, c => MatchesTarget(c, request.ExplicitProviderId, request.ExplicitModelId)))
        {
            var target = $"{request.ExplicitProviderId ?? "*"}/{request.ExplicitModelId}";
            var targetRejection = DescribeTargetUnavailability(all, request);

            if (request.Source == BrinoRexModelSelectionSource.Request)
            {
                // A per-request selection is the user's explicit contract — never silently ignore it.
                throw new BrinoRexModelRouteException(
                    $"Explicitly selected model '{target}' is unavailable: {targetRejection}",
                    rejections);
            }

            // An app-configured default that turned out unavailable must not black-hole the
            // request when a fallback exists: route to the policy's best candidate and say so.
            if (ordered.Count > 0)
            {
                degradeReason =
                    $"Configured default '{target}' is unavailable ({targetRejection}); " +
                    $"using '{ordered[0].ProviderId}/{ordered[0].ModelId}' instead.";
            }
        }

        // This check also covers a configured default whose fallback list turned out empty.
        if (ordered.Count == 0)
        {
            throw new BrinoRexModelRouteException("No model candidate satisfies the route request.", rejections);
        }

        return new BrinoRexModelRouteDecision
        {
            Candidates = ordered,
            IsDegraded = degradeReason is not null,
            DegradeReason = degradeReason,
            Source = request.Source,
        };
    }

    public async ValueTask<BrinoRexModelCandidate?> ReportFailureAsync(
        BrinoRexModelCandidate failed,
        BrinoRexModelFailureKind kind,
        BrinoRexModelRouteRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(failed);
        ArgumentNullException.ThrowIfNull(request);

        var all = await _catalog.ListAsync(ct).ConfigureAwait(false);

        // Health is charged before fallbacks are chosen, so DescribeRejection below already sees
        // any cooldown this failure starts.
        ReportHealthFailure(failed, kind, request.Policy, all);

        if (request.SessionId is { } sessionId
            && _stickyBySession.TryGetValue(sessionId, out var sticky)
            && Matches(failed, sticky.ProviderId, sticky.ModelId))
        {
            // The key-and-value overload removes the entry only if it still names the failed pair,
            // so a concurrent success that re-pointed the session is kept.
            _stickyBySession.TryRemove(new KeyValuePair<string, (string, string)>(sessionId, sticky));
        }

        // A failed candidate with no known window counts as 0, so any candidate with a known
        // window qualifies as larger on overflow.
        var failedContextTokens = EffectiveContextTokens(failed.Descriptor) ?? 0;
        var fallbackCandidates = all
            .Where(c => !Matches(c, failed.ProviderId, failed.ModelId)
                && DescribeRejection(c, request.Requirements) is null)
            .Where(c => kind switch
            {
                BrinoRexModelFailureKind.ContextWindowExceeded =>
                    EffectiveContextTokens(c.Descriptor) is { } tokens && tokens > failedContextTokens,
                // An overload describes the provider; any other candidate of the failed provider
                // will hit the same wall, so escalation always leaves it.
                BrinoRexModelFailureKind.ProviderOverloaded =>
                    !string.Equals(c.ProviderId, failed.ProviderId, StringComparison.Ordinal),
                _ => true,
            });

        var fallbacks = OrderByPolicy(fallbackCandidates, request.Policy);

        // Null means no fallback exists; the caller gets no exception from here.
        return fallbacks.FirstOrDefault();
    }

    private void ReportHealthFailure(
        BrinoRexModelCandidate failed,
        BrinoRexModelFailureKind kind,
        BrinoRexRoutePolicy policy,
        IReadOnlyList<BrinoRexModelCandidate> all)
    {
        _health.ReportFailure(failed.ProviderId, failed.ModelId, kind);

        // Under the low-latency policy a hard outage counts as two failures.
        if (policy == BrinoRexRoutePolicy.LowLatency && kind == BrinoRexModelFailureKind.HardOutage)
        {
            // The early return keeps a hard outage at exactly two failures, with no sibling
            // benching.
            _health.ReportFailure(failed.ProviderId, failed.ModelId, kind);
            return;
        }

        // Outside LowLatency, or for any other failure kind, the one report above is all.
        if (kind != BrinoRexModelFailureKind.RateLimited || policy != BrinoRexRoutePolicy.LowLatency)
        {
            return;
        }

        // Under the low-latency policy a rate limit also benches the failed candidate's provider
        // siblings: each sibling takes two failures, and the failed candidate a further one.
        foreach (var sibling in all.Where(c =>
            string.Equals(c.ProviderId, failed.ProviderId, StringComparison.Ordinal) &&
            !string.Equals(c.ModelId, failed.ModelId, StringComparison.Ordinal)))
        {
            _health.ReportFailure(sibling.ProviderId, sibling.ModelId, kind);
            _health.ReportFailure(sibling.ProviderId, sibling.ModelId, kind);
        }

        // Together with the first report, the failed candidate takes two failures in total, the
        // same as each sibling.
        _health.ReportFailure(failed.ProviderId, failed.ModelId, kind);
    }

    public void ReportSuccess(BrinoRexModelCandidate candidate, string? sessionId)
        => ReportSuccess(candidate, sessionId, observedLatency: null);

    public void ReportSuccess(BrinoRexModelCandidate candidate, string? sessionId, TimeSpan? observedLatency)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        _health.ReportSuccess(candidate.ProviderId, candidate.ModelId, observedLatency);
        // A null or empty session id records health only, with no stickiness.
        if (!string.IsNullOrEmpty(sessionId))
        {
            _stickyBySession[sessionId] = (candidate.ProviderId, candidate.ModelId);
        }
    }

    /// <summary>Null when the candidate satisfies every requirement; otherwise the reason.</summary>
    private string? DescribeRejection(BrinoRexModelCandidate candidate, BrinoRexModelRequirements requirements)
    {
        var descriptor = candidate.Descriptor;

        if (requirements.RequiresToolCalling && !descriptor.SupportsToolCalling)
        {
            return "does not support tool calling";
        }

        if (requirements.RequiresVision && !descriptor.SupportsVision)
        {
            return "does not support vision";
        }

        if (requirements.RequiresStreaming && !descriptor.SupportsStreaming)
        {
            return "does not support streaming";
        }

        // A candidate whose window is unknown is not rejected here; only a known window below the
        // minimum fails.
        if (requirements.MinContextTokens is { } minContextTokens
            && EffectiveContextTokens(descriptor) is { } contextTokens
            && contextTokens < minContextTokens)
        {
            return $"context window {contextTokens} is below the required {minContextTokens}";
        }

        // RequireLocal is tri-state: true demands local, false demands cloud, null accepts both.
        if (requirements.RequireLocal == true && !descriptor.IsLocal)
        {
            return "not a local model";
        }

        if (requirements.RequireLocal == false && descriptor.IsLocal)
        {
            return "not a cloud model";
        }

        // Cooldown is checked last, so a model failing a capability check reports that reason, not
        // the cooldown.
        if (_health.IsCoolingDown(candidate.ProviderId, candidate.ModelId))
        {
            return "cooling down after repeated provider errors";
        }

        return null;
    }

    /// <summary>
    /// Explains why an explicitly requested model is missing from the eligible candidates in
    /// <see cref="RouteAsync"/>: either a requirement rejection or absence from the catalog.
    /// </summary>
    private string DescribeTargetUnavailability(
        IReadOnlyList<BrinoRexModelCandidate> all,
        BrinoRexModelRouteRequest request)
    {
        var named = all.FirstOrDefault(c => MatchesTarget(c, request.ExplicitProviderId, request.ExplicitModelId));
        return named is not null
            ? DescribeRejection(named, request.Requirements) ?? "unavailable"
            : "not in the model catalog";
    }

    private List<BrinoRexModelCandidate> OrderByPolicy(
        IEnumerable<BrinoRexModelCandidate> candidates,
        BrinoRexRoutePolicy policy)
    {
        // Each branch gives the primary order; the provider and model id tie-breaks below make the
        // result stable for equal scores.
        IOrderedEnumerable<BrinoRexModelCandidate> ordered = policy switch
        {
            BrinoRexRoutePolicy.LowLatency => candidates
                .OrderBy(c => EstimatedOrObservedLatencyMs(c))
                .ThenBy(c => SpeedRank(c.Descriptor.SpeedClass))
                .ThenBy(c => c.Descriptor.IsLocal ? 0 : 1)
                .ThenBy(c => BlendedCost(c.Descriptor) ?? decimal.MaxValue)
                .ThenByDescending(c => EffectiveContextTokens(c.Descriptor) ?? 0),

            BrinoRexRoutePolicy.Economy => candidates
                .OrderBy(c => BlendedCost(c.Descriptor) ?? decimal.MaxValue),

            BrinoRexRoutePolicy.Quality => candidates
                .OrderByDescending(c => c.Descriptor.SpeedClass == BrinoRexModelSpeedClass.Thinking ? 1 : 0)
                .ThenByDescending(c => EffectiveContextTokens(c.Descriptor) ?? 0)
                .ThenByDescending(c => BlendedCost(c.Descriptor) ?? 0m),

            _ => candidates.OrderByDescending(c => BalancedScore(c.Descriptor)),
        };

        // Ordinal id tie-breaks make the order deterministic across runs, whatever order the
        // catalog returns.
        return ordered.ThenBy(c => c.ProviderId, StringComparer.Ordinal)
            .ThenBy(c => c.ModelId, StringComparer.Ordinal)
            .ToList();
    }

    private static decimal? BlendedCost(BrinoRexModelDescriptor descriptor)
    {
        // Local models always count as free, even if cost fields are set.
        if (descriptor.IsLocal)
        {
            return 0m;
        }

        if (descriptor.InputCostPerMTok is null && descriptor.OutputCostPerMTok is null)
        {
            return null;
        }

        // A single missing side counts as 0: input 3 with no output gives 3.
        return (descriptor.InputCostPerMTok ?? 0m) + (descriptor.OutputCostPerMTok ?? 0m);
    }

    private static decimal BalancedScore(BrinoRexModelDescriptor descriptor)
    {
        // Example: a 128,000-token window at blended cost 18 scores 128 − 5 × 18 = 38; a window
        // above 200,000 still scores 200 before cost.
        var context = Math.Min(EffectiveContextTokens(descriptor) ?? 0, BalancedContextCapTokens);
        return (context / 1000m) - (BalancedCostWeight * (BlendedCost(descriptor) ?? 0m));
    }

    private static int? EffectiveContextTokens(BrinoRexModelDescriptor descriptor)
        => descriptor.MaxInputTokens ?? descriptor.ContextWindow;

    private static int SpeedRank(BrinoRexModelSpeedClass speedClass) => speedClass switch
    {
        BrinoRexModelSpeedClass.Fast => 0,
        BrinoRexModelSpeedClass.Standard => 1,
        BrinoRexModelSpeedClass.Thinking => 2,
        _ => 1,
    };

    private double EstimatedOrObservedLatencyMs(BrinoRexModelCandidate candidate)
    {
        if (_health.GetObservedLatency(candidate.ProviderId, candidate.ModelId) is { } observedLatency)
        {
            return observedLatency.TotalMilliseconds;
        }

        var staticEstimate = StaticLatencyEstimateMs(candidate.Descriptor.SpeedClass);
        // Example: an unobserved Fast local model is estimated at 2,500 + 7,000 = 9,500 ms, behind
        // an unobserved Standard cloud model at 6,000.
        return candidate.Descriptor.IsLocal
            ? staticEstimate + UnobservedLocalExplorationPenaltyMs
            : staticEstimate;
    }

    private static double StaticLatencyEstimateMs(BrinoRexModelSpeedClass speedClass) => speedClass switch
    {
        BrinoRexModelSpeedClass.Fast => StaticFastLatencyMs,
        BrinoRexModelSpeedClass.Thinking => StaticSlowLatencyMs,
        _ => StaticStandardLatencyMs,
    };

    private static bool Matches(BrinoRexModelCandidate candidate, string providerId, string modelId)
        => string.Equals(candidate.ProviderId, providerId, StringComparison.Ordinal)
           && string.Equals(candidate.ModelId, modelId, StringComparison.Ordinal);

    /// <summary>
    /// Explicit target matching that treats equivalent provider alias ids as the same provider.
    /// </summary>
    private static bool MatchesTarget(BrinoRexModelCandidate candidate, string? providerId, string modelId)
        => (providerId is null || BrinoRexProviderIdAliases.AreEquivalent(candidate.ProviderId, providerId))
           && string.Equals(candidate.ModelId, modelId, StringComparison.Ordinal);

    /// <summary>Promotes the first candidate matching the predicate to index 0; false when none matches.</summary>
    private static bool PromoteFirstMatch(List<BrinoRexModelCandidate> ordered, Func<BrinoRexModelCandidate, bool> predicate)
    {
        var index = ordered.FindIndex(new Predicate<BrinoRexModelCandidate>(predicate));
        if (index < 0)
        {
            return false;
        }

        if (index > 0)
        {
            var match = ordered[index];
            ordered.RemoveAt(index);
            // Only the match moves; the others keep their relative policy order.
            ordered.Insert(0, match);
        }

        return true;
    }
}
