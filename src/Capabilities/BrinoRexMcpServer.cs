using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime.Teams;

namespace BrinoRex.AI.Runtime.Capabilities;

/// <summary>
/// Answers MCP's JSON-RPC 2.0 requests with the tools of a registry, or of the session's bound tool
/// surface, limited by the request's authorization profile.
/// </summary>
public sealed class BrinoRexMcpServer
{
    private const string ProtocolVersion = "2025-06-18";

    private readonly IBrinoRexToolRegistry _tools;
    private readonly IBrinoRexMcpSessionScopeRegistry? _sessions;
    private readonly BrinoRexMcpServerInfo _info;

    public BrinoRexMcpServer(
        IBrinoRexToolRegistry tools,
        IBrinoRexMcpSessionScopeRegistry? sessions = null,
        BrinoRexMcpServerInfo? info = null)
    {
        _tools = tools ?? throw new ArgumentNullException(nameof(tools));
        _sessions = sessions;
        _info = info ?? BrinoRexMcpServerInfo.Default;
    }

    /// <summary>The reply to a line that is not valid JSON.</summary>
    public static JsonObject ParseError() => Error(null, -32700, "Parse error");

    /// <summary>Handles one message; null for a notification, which gets no reply.</summary>
    public async ValueTask<JsonObject?> HandleAsync(
        JsonNode? request,
        BrinoRexMcpRequestContext? context,
        CancellationToken cancellationToken = default)
    {
        if (request is not JsonObject message
            || message["method"] is not JsonValue methodNode
            || !methodNode.TryGetValue(out string? method))
        {
            return Error((request as JsonObject)?["id"]?.DeepClone(), -32600, "Invalid Request");
        }

        var id = message["id"]?.DeepClone();
        var response = method switch
        {
            "initialize" => Result(id, new JsonObject
            {
                ["protocolVersion"] = ProtocolVersion,
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                ["serverInfo"] = new JsonObject { ["name"] = _info.Name, ["version"] = _info.Version },
            }),
            "ping" => Result(id, new JsonObject()),
            "tools/list" => Result(id, ListTools(context)),
            "tools/call" => await CallToolAsync(id, message["params"] as JsonObject, context, cancellationToken).ConfigureAwait(false),
            _ => Error(id, -32601, $"Method not found: {method}"),
        };

        return message.ContainsKey("id") ? response : null;
    }

    private async ValueTask<JsonObject> CallToolAsync(
        JsonNode? id,
        JsonObject? parameters,
        BrinoRexMcpRequestContext? context,
        CancellationToken cancellationToken)
    {
        var name = parameters?["name"] is JsonValue nameNode && nameNode.TryGetValue(out string? text) ? text : null;
        var (tools, profile) = ToolSurface(context);
        var tool = name is not null && BrinoRexAgentToolProfiles.IsAllowed(profile, name) ? tools.Find(name) : null;
        if (tool is null)
        {
            return Error(id, -32602, $"Unknown tool: {name}");
        }

        var arguments = parameters?["arguments"]?.DeepClone() as JsonObject ?? new JsonObject();
        BrinoRexAgentToolResult result;
        try
        {
            result = await tool.InvokeAsync(arguments, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return Error(id, -32603, exception.Message);
        }

        return Result(id, new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = result.Content ?? "" }),
            ["isError"] = !result.Succeeded,
        });
    }

    /// <summary>The session's bound tools, else the server's, and the profile that limits them.</summary>
    private (IBrinoRexToolRegistry Tools, BrinoRexAgentToolProfile? Profile) ToolSurface(BrinoRexMcpRequestContext? context)
    {
        var surface = context?.SessionId is { } sessionId
                      && _sessions is not null
                      && _sessions.TryGetToolSurface(sessionId, out var bound)
            ? bound!
            : _tools;
        return (surface, context?.Authorization?.ToolProfile);
    }

    private JsonObject ListTools(BrinoRexMcpRequestContext? context)
    {
        var (tools, profile) = ToolSurface(context);
        return new JsonObject
        {
            ["tools"] = new JsonArray(tools.List()
                .Where(tool => BrinoRexAgentToolProfiles.IsAllowed(profile, tool.Name))
                .Select(tool => (JsonNode)new JsonObject
                {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description,
                    ["inputSchema"] = tool.InputSchema.DeepClone(),
                })
                .ToArray()),
        };
    }

    private static JsonObject Result(JsonNode? id, JsonObject result)
        => new() { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };

    private static JsonObject Error(JsonNode? id, int code, string message)
        => new()
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
        };
}
