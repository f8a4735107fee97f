// Stand-in for a child MCP server of a kind "mcp" provider (any MCP server over stdio), built on Talvivio.Mcp.Server's McpServer.
// Usage: ChildMcpServer [--instructions "<text>"] [--name <server name>]
//   tools: echo (answers with its text); resource: stub://notes (a short text).
using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;

public static class ChildMcpServer
{
	public static int Main(string[] args)
	{
		string instructions = null;
		string name = "child-stub";
		for (int i = 0; i + 1 < args.Length; i++) {
			if (args[i] == "--instructions") instructions = args[++i];
			else if (args[i] == "--name") name = args[++i];
		}
		McpServer server = new McpServer(new McpServerInfo(name, instructions), new StderrLoggerProvider().CreateLogger(name));
		server.AddTool("echo", "Answers with the text it is given.",
			"{\"type\":\"object\",\"properties\":{\"text\":{\"type\":\"string\"}},\"required\":[\"text\"]}",
			(JsonNode a, CancellationToken ct) => Task.FromResult(McpToolResult.Text(name + " says: " + McpArgs.Str(a, "text", ""))));
		server.AddResource("stub://notes", "notes", "Notes of the stand-in child server.", "text/plain",
			"These are the notes of " + name + ".");
		new StdioTransport(server).RunAsync(CancellationToken.None).GetAwaiter().GetResult();
		return 0;
	}
}
