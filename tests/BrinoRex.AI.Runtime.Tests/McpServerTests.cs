/*
 * Drives the MCP server in two ways: through its line-based stdio wrapper and through direct
 * HandleAsync calls. The first test feeds one JSON-RPC message per line and compares the raw reply
 * lines, covering the handshake, tool listing, tool calls and each error path. The second binds a
 * per-session tool registry and an authorization profile. It then checks which tools each request
 * context can list and call.
 */
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.AI.Runtime.Tools;

namespace BrinoRex.AI.Runtime.Tests;

public class McpServerTests
{
    static async Task<string[]> RunLinesAsync(BrinoRexMcpServer server, BrinoRexMcpRequestContext? context, params string[] lines)
    {
        var output = new StringWriter();
        await new BrinoRexMcpStdioServer(server, context).RunAsync(new StringReader(string.Join('\n', lines)), output);
        // Replies are separated by newlines, so splitting and dropping empty entries yields one
        // string per reply.
        return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public async Task Stdio_server_answers_each_request_line()
    {
        var server = new BrinoRexMcpServer(new BrinoRexToolRegistry([new EchoTool("echo")]), info: new("test-host", "2.0"));

        // Eleven lines give ten replies, because the notification has no id and gets no answer.
        // The string id "two" is echoed back as a string.
        var replies = await RunLinesAsync(server, null,
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":"two","method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"echo","arguments":{"text":"hi"}}}""",
            """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"echo"}}""",
            "{not json",
            """{"jsonrpc":"2.0","id":5,"method":"resources/list"}""",
            """{"jsonrpc":"2.0","id":6,"method":"tools/call","params":{"name":"echo","arguments":{"text":"throw"}}}""",
            """{"jsonrpc":"2.0","id":7,"method":"tools/call","params":{"name":"missing"}}""",
            """{"jsonrpc":"2.0","id":8}""",
            """{"jsonrpc":"2.0","id":9,"method":"ping"}""");

        // A call without arguments still returns a result, with empty text and isError true. A
        // throwing tool, an unknown tool, unparsable JSON and a message without a method each
        // become JSON-RPC errors. The parse error carries a null id because none could be read.
        Assert.Equal(
        [
            """{"jsonrpc":"2.0","id":1,"result":{"protocolVersion":"2025-06-18","capabilities":{"tools":{}},"serverInfo":{"name":"test-host","version":"2.0"}}}""",
            """{"jsonrpc":"2.0","id":"two","result":{"tools":[{"name":"echo","description":"echo tool","inputSchema":{"type":"object"}}]}}""",
            """{"jsonrpc":"2.0","id":3,"result":{"content":[{"type":"text","text":"hi"}],"isError":false}}""",
            """{"jsonrpc":"2.0","id":4,"result":{"content":[{"type":"text","text":""}],"isError":true}}""",
            """{"jsonrpc":"2.0","id":null,"error":{"code":-32700,"message":"Parse error"}}""",
            """{"jsonrpc":"2.0","id":5,"error":{"code":-32601,"message":"Method not found: resources/list"}}""",
            """{"jsonrpc":"2.0","id":6,"error":{"code":-32603,"message":"tool broke"}}""",
            """{"jsonrpc":"2.0","id":7,"error":{"code":-32602,"message":"Unknown tool: missing"}}""",
            """{"jsonrpc":"2.0","id":8,"error":{"code":-32600,"message":"Invalid Request"}}""",
            """{"jsonrpc":"2.0","id":9,"result":{}}""",
        ], replies);
    }

    [Fact]
    public async Task A_bound_session_surface_and_the_authorization_profile_limit_the_tools()
    {
        var sessions = new InMemoryBrinoRexMcpSessionScopeRegistry();
        // Session s1 gets its own registry, which replaces the server-wide one for requests naming
        // that session.
        sessions.Bind("s1", new NoServices(), new BrinoRexToolRegistry([new EchoTool("echo"), new EchoTool("secret")]));
        var server = new BrinoRexMcpServer(new BrinoRexToolRegistry([new EchoTool("global")]), sessions);
        var context = new BrinoRexMcpRequestContext
        {
            SessionId = "s1",
            Authorization = new BrinoRexAgentAuthorizationContext("agent") { ToolProfile = new() { Deny = ["SECRET"] } },
        };

        // Every request carries a name and a text argument; for tools/list the name is null.
        async Task<JsonObject> Handle(BrinoRexMcpRequestContext? ctx, string method, string? tool = null)
            => (await server.HandleAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method,
                ["params"] = new JsonObject { ["name"] = tool, ["arguments"] = new JsonObject { ["text"] = "x" } },
            }, ctx))!;
        static string[] Names(JsonObject reply) => reply["result"]!["tools"]!.AsArray().Select(t => (string)t!["name"]!).ToArray();

        Assert.Equal(["echo"], Names(await Handle(context, "tools/list")));
        // A denied tool is refused with the same -32602 code as an unknown one.
        Assert.Equal(-32602, (int)(await Handle(context, "tools/call", "secret"))["error"]!["code"]!);
        Assert.False((bool)(await Handle(context, "tools/call", "echo"))["result"]!["isError"]!);
        // Dropping the authorization shows the whole session surface. An unbound session id falls
        // back to the global registry.
        Assert.Equal(["echo", "secret"], Names(await Handle(context with { Authorization = null }, "tools/list")));
        Assert.Equal(["global"], Names(await Handle(context with { SessionId = "other", Authorization = null }, "tools/list")));
    }
}
