// An MCP stdio host serving the coreutils-run tool: one JSON-RPC request per line on standard
// input, one reply per line on standard output.
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.AI.Runtime.Tools;
using BrinoRex.Stubs;

var tools = new BrinoRexToolRegistry([new BrinoRexCoreutilsTool(new ShellCoreutilsRunner())]);
var server = new BrinoRexMcpServer(tools);
await new BrinoRexMcpStdioServer(server).RunAsync(Console.In, Console.Out);
