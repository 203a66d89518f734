/*
 * Routes over a fixed catalog of four models and a fake health registry, checking how the router
 * orders, filters, pins and replaces candidates. The candidates differ in provider, cost, context
 * window, speed class and tool support, so each test can single out one factor. xUnit builds a new
 * instance per test, so health state and sticky sessions do not carry over between tests.
 */
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime.Routing;

namespace BrinoRex.AI.Runtime.Tests;

public class ModelRouterTests
{
    static readonly BrinoRexModelCandidate Big = new("openai", "big", new()
    {
        SupportsToolCalling = true, ContextWindow = 200_000, InputCostPerMTok = 10, OutputCostPerMTok = 20,
    });
    static readonly BrinoRexModelCandidate Mini = new("openai", "mini", new()
    {
        SupportsToolCalling = true, ContextWindow = 128_000, InputCostPerMTok = 1, OutputCostPerMTok = 2, SpeedClass = BrinoRexModelSpeedClass.Fast,
    });
    static readonly BrinoRexModelCandidate Think = new("anthropic", "think", new()
    {
        SupportsToolCalling = true, ContextWindow = 400_000, InputCostPerMTok = 5, OutputCostPerMTok = 10, SpeedClass = BrinoRexModelSpeedClass.Thinking,
    });
    static readonly BrinoRexModelCandidate Llama = new("local", "llama", new()
    {
        ContextWindow = 32_000, IsLocal = true, SpeedClass = BrinoRexModelSpeedClass.Fast,
    });

    readonly FakeHealth _health = new();
    readonly DefaultBrinoRexModelRouter _router;

    public ModelRouterTests() => _router = new DefaultBrinoRexModelRouter(new FakeCatalog(Big, Mini, Think, Llama), _health);

    async Task<string[]> Order(BrinoRexModelRouteRequest request)
        => (await _router.RouteAsync(request)).Candidates.Select(c => c.ModelId).ToArray();

    [Fact]
    public async Task Each_policy_orders_the_candidates()
    {
        Assert.Equal(["think", "mini", "big", "llama"], await Order(new() { Policy = BrinoRexRoutePolicy.Balanced }));
        Assert.Equal(["llama", "mini", "think", "big"], await Order(new() { Policy = BrinoRexRoutePolicy.Economy }));
        Assert.Equal(["think", "big", "mini", "llama"], await Order(new() { Policy = BrinoRexRoutePolicy.Quality }));
        Assert.Equal(["mini", "big", "llama", "think"], await Order(new() { Policy = BrinoRexRoutePolicy.LowLatency }));

        // A recorded latency for think moves it to the front of the LowLatency order, ahead of the
        // Fast-class mini.
        _health.Latency[("anthropic", "think")] = TimeSpan.FromMilliseconds(100);
        Assert.Equal("think", (await Order(new() { Policy = BrinoRexRoutePolicy.LowLatency }))[0]);
    }

    [Fact]
    public async Task Requirements_and_cooldowns_reject_candidates()
    {
        _health.CoolingDown.Add(("anthropic", "think"));
        // Requiring tool calling removes llama, and the cooldown removes think, leaving mini then
        // big.
        Assert.Equal(["mini", "big"], await Order(new() { Requirements = new() { RequiresToolCalling = true } }));

        var error = await Assert.ThrowsAsync<BrinoRexModelRouteException>(
            async () => await _router.RouteAsync(new() { Requirements = new() { RequiresToolCalling = true, MinContextTokens = 250_000 } }));
        // When every candidate is rejected the router throws, and each rejection reads
        // "provider/model: reason".
        Assert.Contains("openai/big: context window 200000 is below the required 250000", error.Rejections);
        Assert.Contains("local/llama: does not support tool calling", error.Rejections);
        Assert.Contains("anthropic/think: cooling down after repeated provider errors", error.Rejections);
    }

    [Fact]
    public async Task Explicit_targets_match_provider_aliases_fail_per_request_and_degrade_when_configured()
    {
        var selected = new BrinoRexModelRouteRequest
        {
            Source = BrinoRexModelSelectionSource.Request, ExplicitProviderId = "Open_AI", ExplicitModelId = "big",
        };
        Assert.Equal("big", (await Order(selected))[0]);

        // An explicit target from the request that fails a requirement throws instead of falling
        // back.
        var unavailable = await Assert.ThrowsAsync<BrinoRexModelRouteException>(async () => await _router.RouteAsync(selected with
        {
            ExplicitProviderId = "local", ExplicitModelId = "llama", Requirements = new() { RequiresToolCalling = true },
        }));
        Assert.Contains("does not support tool calling", unavailable.Message);

        // A configured target missing from the catalog does not throw. The route is marked
        // degraded and falls back to ranked candidates led by think.
        var degraded = await _router.RouteAsync(selected with { Source = BrinoRexModelSelectionSource.Configured, ExplicitModelId = "gone" });
        Assert.True(degraded.IsDegraded);
        Assert.Contains("not in the model catalog", degraded.DegradeReason);
        Assert.Equal("think", degraded.Candidates[0].ModelId);
    }

    [Fact]
    public async Task A_success_makes_a_session_sticky_until_that_model_fails()
    {
        var request = new BrinoRexModelRouteRequest { SessionId = "s1" };
        // A success ties session s1 to big, which then leads the default order ahead of think.
        _router.ReportSuccess(Big, "s1");

        Assert.Equal("big", (await Order(request))[0]);
        // Under LowLatency mini still comes first, so the sticky model does not override that
        // policy.
        Assert.Equal("mini", (await Order(request with { Policy = BrinoRexRoutePolicy.LowLatency }))[0]);

        // A hard outage on big ends the stickiness, and think leads again.
        await _router.ReportFailureAsync(Big, BrinoRexModelFailureKind.HardOutage, request);
        Assert.Equal("think", (await Order(request))[0]);
    }

    [Fact]
    public async Task ReportFailure_picks_the_fallback_its_kind_allows()
    {
        var economy = new BrinoRexModelRouteRequest { Policy = BrinoRexRoutePolicy.Economy, Requirements = new() { RequiresToolCalling = true } };

        // With tool calling required, the Economy order is mini, think, big, so a rate limit falls
        // back to mini.
        Assert.Same(Mini, await _router.ReportFailureAsync(Big, BrinoRexModelFailureKind.RateLimited, economy));
        // Overload skips mini, which shares big's provider, and picks think.
        Assert.Same(Think, await _router.ReportFailureAsync(Big, BrinoRexModelFailureKind.ProviderOverloaded, economy));
        // A context overflow needs a larger window. Mini (128000) is smaller than big (200000), so
        // think (400000) is chosen; when think itself overflows, nothing larger exists and the
        // result is null.
        Assert.Same(Think, await _router.ReportFailureAsync(Big, BrinoRexModelFailureKind.ContextWindowExceeded, economy));
        Assert.Null(await _router.ReportFailureAsync(Think, BrinoRexModelFailureKind.ContextWindowExceeded, economy));
    }

    [Fact]
    public async Task ReportFailure_charges_the_health_registry_per_policy_and_kind()
    {
        var lowLatency = new BrinoRexModelRouteRequest { Policy = BrinoRexRoutePolicy.LowLatency };

        // A rate limit under the default policy charges only the failed model, once.
        await _router.ReportFailureAsync(Big, BrinoRexModelFailureKind.RateLimited, new());
        Assert.Equal([("openai", "big")], _health.Failures.Select(f => (f.Provider, f.Model)));

        _health.Failures.Clear();
        // Under LowLatency a hard outage charges big twice.
        await _router.ReportFailureAsync(Big, BrinoRexModelFailureKind.HardOutage, lowLatency);
        Assert.Equal([("openai", "big"), ("openai", "big")], _health.Failures.Select(f => (f.Provider, f.Model)));

        _health.Failures.Clear();
        // Under LowLatency a rate limit on big also charges mini, the other openai model, with two
        // failures each.
        await _router.ReportFailureAsync(Big, BrinoRexModelFailureKind.RateLimited, lowLatency);
        Assert.Equal(2, _health.Failures.Count(f => f.Model == "big"));
        Assert.Equal(2, _health.Failures.Count(f => f.Model == "mini"));
        Assert.Equal(4, _health.Failures.Count);
    }
}
