using System.Text.Json.Nodes;

namespace BrinoRex.AI.Runtime.Capabilities;

/// <summary>
/// Runs the stdio transport for the BrinoRex MCP server.
/// </summary>
public sealed class BrinoRexMcpStdioServer
{
    private readonly BrinoRexMcpServer _server;
    private readonly BrinoRexMcpRequestContext? _context;
    /// <summary>
    /// Initializes a new <see cref="BrinoRexMcpStdioServer"/> host instance.
    /// </summary>
    /// <param name="server">The server that answers each message.</param>
    /// <param name="context">The request context passed with every message; null for none.</param>
    public BrinoRexMcpStdioServer(BrinoRexMcpServer server, BrinoRexMcpRequestContext? context = null)
    {
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _context = context;
    }
    /// <summary>
    /// Reads newline-delimited JSON-RPC messages from the input and writes newline-delimited responses to the output.
    /// </summary>
    /// <param name="input">The reader the requests come from.</param>
    /// <param name="output">The writer the responses go to.</param>
    /// <param name="cancellationToken">Stops the loop between messages.</param>
    /// <returns>A task that completes when the input ends or the token is cancelled.</returns>
    public async Task RunAsync(TextReader input, TextWriter output, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);

        // Cancellation is checked only between messages; a read or write in progress stops through
        // the token passed to it instead.
        while (!cancellationToken.IsCancellationRequested)
        {
            string? line = await input.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            // A null line means the input reached end of stream, which ends the loop normally.
            if (line is null)
            {
                break;
            }

            // Blank lines carry no request and get no reply, so stray newlines between messages
            // are ignored.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            JsonNode? request;
            try
            {
                request = JsonNode.Parse(line);
            }
            catch (System.Text.Json.JsonException)
            {
                // Malformed JSON gets a parse error reply and the loop keeps going, so one bad
                // line does not end the session.
                await WriteLineAsync(output, BrinoRexMcpServer.ParseError(), cancellationToken).ConfigureAwait(false);
                continue;
            }

            JsonObject? response = await _server.HandleAsync(request, _context, cancellationToken).ConfigureAwait(false);
            // A null response (for example after a notification) writes nothing, so every written
            // line answers a request.
            if (response is not null)
            {
                await WriteLineAsync(output, response, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static async Task WriteLineAsync(TextWriter output, JsonObject payload, CancellationToken cancellationToken)
    {
        await output.WriteLineAsync(payload.ToJsonString().AsMemory(), cancellationToken).ConfigureAwait(false);
        // Flushing after each line lets the peer read the reply at once instead of waiting on a
        // buffered writer.
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
