namespace BrinoRex.AI.Runtime;

using System;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;

/// <summary>
/// A broker that ignores interactivity and applies a fixed decision policy.
/// Useful for tests and for embedders that take a centralised decision.
/// </summary>
public sealed class StaticBrinoRexPermissionBroker : IBrinoRexPermissionBroker
{
    private readonly Func<BrinoRexPermissionRequest, BrinoRexPermissionDecision> _decide;

    /// <summary>
    /// Creates a static broker driven by the supplied decision function.
    /// </summary>
    /// <param name="decide">
    /// Decision function applied to every request. Must not be null.
    /// </param>
    public StaticBrinoRexPermissionBroker(Func<BrinoRexPermissionRequest, BrinoRexPermissionDecision> decide)
    {
        // Rejecting null here means a bad policy fails at construction instead of on the first
        // request.
        _decide = decide ?? throw new ArgumentNullException(nameof(decide));
    }

    /// <inheritdoc />
    public ValueTask<BrinoRexPermissionDecision> RequestPermissionAsync(
        BrinoRexPermissionRequest request,
        CancellationToken cancellationToken = default)
    {
        // A request cancelled before it arrives throws here and the policy is never consulted;
        // once the function runs, the token is not checked again.
        cancellationToken.ThrowIfCancellationRequested();
        // The decision is computed synchronously on the caller's thread, and whatever the function
        // throws propagates directly to the caller rather than through the task.
        return ValueTask.FromResult(_decide(request));
    }

    /// <summary>Static broker that approves every request.</summary>
    public static StaticBrinoRexPermissionBroker AllowAll()
        => new(request => BrinoRexPermissionDecision.Allow(request.Id));

    /// <summary>Static broker that denies every request.</summary>
    public static StaticBrinoRexPermissionBroker DenyAll(string? reason = null)
        => new(request => BrinoRexPermissionDecision.Deny(request.Id, reason));
}
