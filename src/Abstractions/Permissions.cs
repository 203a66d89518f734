namespace BrinoRex.AI.Abstractions;

public sealed record BrinoRexPermissionRequest(string Id, string ToolName);

public sealed record BrinoRexPermissionDecision(string RequestId, bool Allowed, string? Reason = null)
{
    public static BrinoRexPermissionDecision Allow(string requestId) => new(requestId, true);

    public static BrinoRexPermissionDecision Deny(string requestId, string? reason) => new(requestId, false, reason);
}

public interface IBrinoRexPermissionBroker
{
    ValueTask<BrinoRexPermissionDecision> RequestPermissionAsync(
        BrinoRexPermissionRequest request,
        CancellationToken cancellationToken = default);
}
