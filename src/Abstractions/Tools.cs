using System.Text.Json.Nodes;

namespace BrinoRex.AI.Abstractions;

public interface IBrinoRexTool
{
    string Name { get; }

    string Description { get; }

    JsonObject InputSchema { get; }

    ValueTask<BrinoRexAgentToolResult> InvokeAsync(JsonObject arguments, CancellationToken cancellationToken = default);
}

public interface IBrinoRexToolRegistry
{
    IReadOnlyList<IBrinoRexTool> List();

    IBrinoRexTool? Find(string name);
}

public interface IBrinoRexMcpSessionScopeRegistry
{
    IDisposable Bind(string sessionId, IServiceProvider scope, IBrinoRexToolRegistry? toolSurface = null);

    bool TryGetScope(string sessionId, out IServiceProvider? scope);

    bool TryGetToolSurface(string sessionId, out IBrinoRexToolRegistry? toolSurface);
}
