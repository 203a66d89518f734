/*
 * Answers each permission request synchronously by passing it to one caller-supplied function and
 * returning an already-completed ValueTask; factories build brokers that allow or deny every
 * request by its Id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime;

/// <summary>
/// A simple broker that applies a fixed decision function — useful for
/// auto-approve / auto-deny configurations and for tests.
/// </summary>
public sealed partial class StaticBrinoRexPermissionBroker : IBrinoRexPermissionBroker
{
    public StaticBrinoRexPermissionBroker(Func<BrinoRexPermissionRequest, BrinoRexPermissionDecision> decide)
    {
        // A null function fails here at construction rather than on the first request.
        _decide = decide ?? throw new ArgumentNullException(nameof(decide));
    }

    public ValueTask<BrinoRexPermissionDecision> RequestPermissionAsync(
        BrinoRexPermissionRequest request, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before deciding; the function never sees the token.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_decide(request));
    }

    public static StaticBrinoRexPermissionBroker AllowAll() =>
        new(request => BrinoRexPermissionDecision.Allow(request.Id));

    /// <summary>
    /// Every denial carries the same reason, which may be null.
    /// </summary>
    public static StaticBrinoRexPermissionBroker DenyAll(string? reason = null) =>
        new(request => BrinoRexPermissionDecision.Deny(request.Id, reason));
}
