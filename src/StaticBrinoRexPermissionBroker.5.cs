/*
 * Answers permission requests synchronously by running a caller-supplied decision function, with
 * ready-made brokers that allow or deny every request.
 */
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime;

public sealed class StaticBrinoRexPermissionBroker : IBrinoRexPermissionBroker
{
    private readonly Func<BrinoRexPermissionRequest, BrinoRexPermissionDecision> _decide;

    public StaticBrinoRexPermissionBroker(Func<BrinoRexPermissionRequest, BrinoRexPermissionDecision> decide)
    {
        _decide = decide ?? throw new ArgumentNullException(nameof(decide));
    }

    public ValueTask<BrinoRexPermissionDecision> RequestPermissionAsync(
        BrinoRexPermissionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once before deciding; the decision itself then runs
        // synchronously and cannot be cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_decide(request));
    }

    public static StaticBrinoRexPermissionBroker AllowAll()
        => new(request => BrinoRexPermissionDecision.Allow(request.Id));

    /// <summary>
    /// Every denial carries the same reason, which may be null.
    /// </summary>
    public static StaticBrinoRexPermissionBroker DenyAll(string? reason = null)
        => new(request => BrinoRexPermissionDecision.Deny(request.Id, reason));
}
