/*
 * Answers permission requests synchronously with a decision from a caller-supplied function,
 * wrapped in an already-completed ValueTask; the factory methods build brokers that allow or deny
 * every request, echoing its Id.
 */
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime;

public sealed class StaticBrinoRexPermissionBroker : IBrinoRexPermissionBroker
{
    private readonly Func<BrinoRexPermissionRequest, BrinoRexPermissionDecision> _decide;

    public StaticBrinoRexPermissionBroker(
        Func<BrinoRexPermissionRequest, BrinoRexPermissionDecision> decide)
    {
        _decide = decide ?? throw new ArgumentNullException(nameof(decide));
    }

    public ValueTask<BrinoRexPermissionDecision> RequestPermissionAsync(
        BrinoRexPermissionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once before deciding, and the decision function never receives
        // the token.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_decide(request));
    }

    public static StaticBrinoRexPermissionBroker AllowAll()
    {
        return new StaticBrinoRexPermissionBroker(request =>
            BrinoRexPermissionDecision.Allow(request.Id));
    }

    /// <summary>
    /// Every denial carries the same reason, which may be null.
    /// </summary>
    public static StaticBrinoRexPermissionBroker DenyAll(string? reason = null)
    {
        return new StaticBrinoRexPermissionBroker(request =>
            BrinoRexPermissionDecision.Deny(request.Id, reason));
    }
}
