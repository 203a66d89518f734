/*
 * Declares an MCP server's name-and-version identity with a built-in default, plus a request
 * context holding an optional session id and authorization.
 */
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.AI.Runtime.Capabilities;

public sealed record BrinoRexMcpServerInfo(string Name, string Version)
{
    /// <summary>
    /// Created once and shared; as a record it compares equal to any instance with the same name
    /// and version.
    /// </summary>
    public static BrinoRexMcpServerInfo Default { get; } = new("brinorex-agent-capabilities", "1.0.0");
}

public sealed record BrinoRexMcpRequestContext
{
    public string? SessionId { get; init; }

    public BrinoRexAgentAuthorizationContext? Authorization { get; init; }
}
