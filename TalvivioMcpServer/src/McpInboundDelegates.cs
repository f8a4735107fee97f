/*
 * Delegate shapes that callers plug in: tool, resource and prompt handlers, fallbacks for unknown
 * tools, a provider for the tool list, and the outbound sink the server uses to send messages on
 * its own.
 */
namespace Talvivio.Mcp.Server;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

public delegate Task<JsonNode> McpToolHandler(JsonNode args, CancellationToken ct);
public delegate Task<string> McpResourceHandler(string uri, CancellationToken ct);
public delegate Task<string> McpPromptHandler(JsonNode args, CancellationToken ct);
public delegate Task<JsonNode> McpUnknownToolCallHandler(string name, JsonNode args, CancellationToken ct);
public delegate JsonNode McpUnknownToolHandler(string name);
public delegate Task<JsonArray> McpToolListProvider(IReadOnlyList<McpTool> registered, CancellationToken ct);
/// <summary>
/// StdioTransport supplies this sink while it runs; each message passed to it is written as one
/// line on the output.
/// </summary>
public delegate Task McpOutbound(string mensaje);
