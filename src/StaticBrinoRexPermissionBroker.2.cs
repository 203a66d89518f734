/*
 * Answers each permission request by passing it to a delegate given at construction and wrapping
 * the decision in an already-completed ValueTask, with factories for brokers that allow or deny
 * every request by its id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime;

/// <summary>A permission broker driven by a delegate — allows hosts and tests to decide per request.</summary>
public sealed class StaticBrinoRexPermissionBroker : IBrinoRexPermissionBroker
{
    private readonly Func<BrinoRexPermissionRequest, BrinoRexPermissionDecision> _decide;

    public StaticBrinoRexPermissionBroker(Func<BrinoRexPermissionRequest, BrinoRexPermissionDecision> decide)
    {
        // Rejecting null here means later calls never invoke a missing delegate.
        _decide = decide ?? throw new ArgumentNullException(nameof(decide));
    }

    public ValueTask<BrinoRexPermissionDecision> RequestPermissionAsync(
        BrinoRexPermissionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before deciding; the delegate itself never receives the
        // token.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_decide(request));
    }

    public static StaticBrinoRexPermissionBroker AllowAll() =>
        new(static request => BrinoRexPermissionDecision.Allow(request.Id));

    /// <summary>
    /// Every denial carries this same reason, which may be null.
    /// </summary>
    public static StaticBrinoRexPermissionBroker DenyAll(string? reason = null) =>
        new(request => BrinoRexPermissionDecision.Deny(request.Id, reason));
}
