// Stand-in for a remote Streamable HTTP MCP server (none can be had here): answers on 127.0.0.1 with Talvivio.Mcp.Server's McpServer.
// Usage: dotnet run --project stubs/HttpMcpServer -- [--port 8765] [--sse]
//   POST  one JSON-RPC message -> its reply as application/json (or text/event-stream with --sse, where the
//         messages the server sends while answering, such as echo's log, go first on the same stream);
//         a notification -> 202. initialize hands out an Mcp-Session-Id, required after it (404 when unknown).
//   GET   with the session -> an event stream carrying the server's own messages sent outside a POST's stream.
//   DELETE with the session -> ends the session.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;

public static class HttpMcpServer
{
	private const string SESSION_HEADER = "Mcp-Session-Id";

	private class Session
	{
		public McpServer Server;
		public BlockingCollection<string> Outbound = new BlockingCollection<string>();
		public List<string> Related;
	}

	private static readonly ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();
	private static bool _sse;

	public static int Main(string[] args)
	{
		int port = 8765;
		for (int i = 0; i < args.Length; i++) {
			if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
			else if (args[i] == "--sse") _sse = true;
		}
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		Console.Error.WriteLine("[http-stub] listening on http://127.0.0.1:" + port + "/mcp" + (_sse ? " (replies as text/event-stream)" : ""));
		while (true) {
			HttpListenerContext ctx = listener.GetContext();
			Task.Run(() => Handle(ctx));
		}
	}

	private static McpServer NewServer(Session session)
	{
		McpServer server = new McpServer(new McpServerInfo("http-stub", "A stand-in Streamable HTTP MCP server with echo and add."));
		server.AddTool("echo", "Answers with the text it is given, and logs it.",
			"{\"type\":\"object\",\"properties\":{\"text\":{\"type\":\"string\"}},\"required\":[\"text\"]}",
			async (JsonNode a, CancellationToken ct) => {
				string text = McpArgs.Str(a, "text", "");
				JsonObject log = new JsonObject();
				log["level"] = "info";
				log["data"] = "echo: " + text;
				await server.NotifyAsync("notifications/message", log);
				return McpToolResult.Text(text);
			});
		server.AddTool("add", "Adds the numbers a and b.",
			"{\"type\":\"object\",\"properties\":{\"a\":{\"type\":\"number\"},\"b\":{\"type\":\"number\"}},\"required\":[\"a\",\"b\"]}",
			(JsonNode a, CancellationToken ct) => {
				string missing = McpArgs.Missing(a, new[] { "a", "b" });
				if (missing != null) return Task.FromResult(McpToolResult.Error("add needs " + missing));
				double sum = McpArgs.Num(a, "a", 0) + McpArgs.Num(a, "b", 0);
				return Task.FromResult(McpToolResult.Text(sum.ToString(System.Globalization.CultureInfo.InvariantCulture)));
			});
		server.AttachOutbound((string message) => {
			List<string> related = session.Related;
			if (related != null) related.Add(message);
			else session.Outbound.Add(message);
			return Task.CompletedTask;
		});
		return server;
	}

	private static async Task Handle(HttpListenerContext ctx)
	{
		HttpListenerRequest req = ctx.Request;
		HttpListenerResponse resp = ctx.Response;
		try {
			string id = req.Headers[SESSION_HEADER];
			Session session = null;
			if (!string.IsNullOrEmpty(id) && !_sessions.TryGetValue(id, out session)) {
				Finish(resp, 404, "Unknown session");
				return;
			}
			if (req.HttpMethod == "DELETE") {
				if (session == null) { Finish(resp, 400, "No session"); return; }
				_sessions.TryRemove(id, out _);
				session.Outbound.CompleteAdding();
				Finish(resp, 200, "");
				return;
			}
			if (req.HttpMethod == "GET") {
				if (session == null) { Finish(resp, 400, "No session"); return; }
				resp.ContentType = "text/event-stream";
				resp.SendChunked = true;
				Stream output = resp.OutputStream;
				await WriteEvent(output, null);
				foreach (string outbound in session.Outbound.GetConsumingEnumerable())
					await WriteEvent(output, outbound);
				resp.Close();
				return;
			}
			if (req.HttpMethod != "POST") { Finish(resp, 405, ""); return; }

			string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
			JsonNode message = null;
			try { message = JsonNode.Parse(body); } catch (Exception) { }
			bool initialize = message is JsonObject && (string)message["method"] == "initialize";
			if (session == null) {
				if (!initialize) { Finish(resp, 400, "Missing " + SESSION_HEADER + ": initialize first"); return; }
				session = new Session();
				session.Server = NewServer(session);
				id = Guid.NewGuid().ToString("N");
				_sessions[id] = session;
			}
			resp.Headers[SESSION_HEADER] = id;
			List<string> related = _sse ? new List<string>() : null;
			session.Related = related;
			string reply = await session.Server.ProcessLineAsync(body, CancellationToken.None);
			session.Related = null;
			if (reply == null) { Finish(resp, 202, ""); return; }
			if (_sse) {
				resp.ContentType = "text/event-stream";
				foreach (string sent in related) await WriteEvent(resp.OutputStream, sent);
				await WriteEvent(resp.OutputStream, reply);
				resp.Close();
			} else {
				resp.ContentType = "application/json";
				Finish(resp, 200, reply);
			}
		} catch (Exception ex) {
			Console.Error.WriteLine("[http-stub] " + ex.Message);
			try { resp.Abort(); } catch (Exception) { }
		}
	}

	// An SSE event with one data line; null writes a comment, so the client sees the stream open.
	private static async Task WriteEvent(Stream output, string message)
	{
		string text = message == null ? ": open\n\n" : "event: message\ndata: " + message + "\n\n";
		byte[] bytes = Encoding.UTF8.GetBytes(text);
		await output.WriteAsync(bytes, 0, bytes.Length);
		await output.FlushAsync();
	}

	private static void Finish(HttpListenerResponse resp, int status, string body)
	{
		resp.StatusCode = status;
		byte[] bytes = Encoding.UTF8.GetBytes(body);
		resp.ContentLength64 = bytes.Length;
		resp.OutputStream.Write(bytes, 0, bytes.Length);
		resp.Close();
	}
}
