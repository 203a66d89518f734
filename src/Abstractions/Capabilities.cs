namespace BrinoRex.AI.Abstractions.Capabilities;

public sealed record BrinoRexAgentAuthorizationContext(string AgentId)
{
    public BrinoRexAgentToolProfile? ToolProfile { get; init; }
}
