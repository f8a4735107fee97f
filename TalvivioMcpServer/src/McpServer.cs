/*
 * Turns one line of JSON-RPC text into the reply text an MCP client expects, or into null when
 * nothing should be written back. ProcessLineAsync parses the line, keeps the id as raw JSON, and
 * sends the method to a handler that reads the registered tools, resources and prompts or the host
 * hooks. Every result or failure comes back through BuildReply or BuildReplyError. The catalogs
 * and the outbound channel list are arrays that are swapped whole under one lock and read without
 * it. Tool calls that miss the catalog try UnknownToolCall, then UnknownTool, and only then fail.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Talvivio.Mcp.Server {
	/// <summary>
	/// The MCP server core. It processes one JSON-RPC request at a time —
	/// the transport loop reads the stdin line and writes the result to
	/// stdout. All the command logic lives in tools; this class only
	/// dispatches by method name and builds the protocol replies.
	/// </summary>
	public class McpServer {
		/// <summary>
		/// Sent as protocolVersion in the initialize reply when the client asks for nothing or for
		/// a version EsProtocoloSoportado rejects.
		/// </summary>
		private const string SERVER_PROTOCOL = "2025-06-18";

		private McpServerInfo	_info;
		private ILogger			_log;
		/// <summary>
		/// Shared by every reply and notification the server writes, so the encoder chosen in the
		/// constructor applies to all outgoing text.
		/// </summary>
		private JsonSerializerOptions _opts;

		/// <summary>
		/// Only writers take this lock. Readers such as FindTool and the list builders read the
		/// current array reference without it, so they see either the old array or the new one,
		/// never one that is half built.
		/// </summary>
		private object	_lock;
		private McpTool[] _tools;
		private McpResource[] _recursos;
		private McpPrompt[] _prompts;
		/// <summary>
		/// The delegates that receive each notification line from NotifyAsync. The list may be
		/// empty, and the same delegate may appear more than once.
		/// </summary>
		private McpOutbound[] _salidas;

		/// <summary>
		/// The host's fallback tool hook: answers tools/call names of tools the server
		/// does not publish. Returns the McpToolResult to reply with, or NULL to answer
		/// with Invalid params. Invoked synchronously; settable at any time, null by
		/// default.
		/// </summary>
		public McpUnknownToolHandler UnknownTool { get; set; }
		/// <summary>
		/// The per-entity tool list hook. In a multi-thread host the server instance is
		/// shared, but callers (Claude) must only ever receive THEIR OWN tools, so tools/list
		/// must filter by the caller's session. NULL = publish the
		/// full registered catalog (single-entity hosts). When set, it receives a snapshot of
		/// the registered tools and must return the tool descriptors THIS caller may see; a
		/// null result falls back to the full catalog. Synchronous; set at bootstrap.
		/// </summary>
		public McpToolListProvider ToolListProvider { get; set; }
		/// <summary>
		/// The async fallback for tools/call of a tool the server does not publish in its
		/// McpTool catalog — the natural-language path, where the caller's gateway carries
		/// an entity-registered qRPC name the core cannot enumerate. Run before this server's
		/// own UnknownTool hook.
		/// </summary>
		public McpUnknownToolCallHandler UnknownToolCall { get; set; }

		public McpServer(McpServerInfo info): this(info, null) {}
		/// <summary>
		/// Every catalog starts as an empty array rather than null, so the loops and Length checks
		/// elsewhere never need a null test.
		/// </summary>
		public McpServer(McpServerInfo info, ILogger log) {
			if (info == null)
				throw new ArgumentNullException("info", "The server needs a McpServerInfo: its name travels in the initialize reply.");
			_info = info;
			// With no logger given, log calls still run but go nowhere.
			_log = log ?? NullLogger.Instance;
			_lock = new object();
			_tools = new McpTool[0];
			_recursos = new McpResource[0];
			_prompts = new McpPrompt[0];
			_salidas = new McpOutbound[0];
			_opts = new JsonSerializerOptions();
			_opts.WriteIndented = false;
			if (info.JsonEncoder != null)
				_opts.Encoder = info.JsonEncoder;
		}

		/// <summary>The identity the host registered.</summary>
		public McpServerInfo Info { get { return _info; } }
		/// <summary>The server version reported in the initialize reply.</summary>
		public string Version() { return _info.EffectiveVersion(); }
		/// <summary>The MCP protocol version this server implements.</summary>
		public string ProtocolVersion() { return SERVER_PROTOCOL; }

		/// <summary>
		/// Register a tool. Registering a second tool with the same name throws.
		/// Thread-safe.
		/// </summary>
		public McpServer AddTool(McpTool tool) {
			if (tool == null) throw new ArgumentNullException("tool");
			// Copy-on-write: a new array is built and published in one assignment, so a tools/list
			// already enumerating the old array is not disturbed.
			lock (_lock) {
				var copia = new List<McpTool>();
				foreach (var t in _tools) {
					// Names match ordinally, so "Echo" and "echo" count as two distinct tools. The
					// throw happens before _tools is reassigned, which leaves the catalog
					// unchanged.
					if (string.Equals(t.Name, tool.Name, StringComparison.Ordinal))
						throw new InvalidOperationException("A tool is already registered with the name '" + tool.Name + "'.");
					copia.Add(t);
				}
				copia.Add(tool);
				_tools = copia.ToArray();
			}
			return this;
		}
		/// <summary>Shortcut to register a tool without going through McpTool.</summary>
		public McpServer AddTool(string nombre, string descripcion, string esquemaJson,
		                         McpToolHandler handler) {
			return AddTool(new McpTool(nombre, descripcion, esquemaJson, handler));
		}
		/// <summary>Shortcut with client hints.</summary>
		public McpServer AddTool(string nombre, string descripcion, string esquemaJson,
		                         McpToolAnnotations anotaciones, McpToolHandler handler) {
			return AddTool(new McpTool(nombre, descripcion, esquemaJson, anotaciones, handler));
		}
		/// <summary>
		/// Remove a tool by name. Returns true if one was removed.
		/// </summary>
		public bool RemoveTool(string nombre) {
			// Because AddTool rejects duplicate names, at most one entry can match here.
			bool removed = false;
			lock (_lock) {
				var copia = new List<McpTool>();
				foreach (var t in _tools) {
					if (string.Equals(t.Name, nombre, StringComparison.Ordinal)) removed = true;
					else copia.Add(t);
				}
				// When nothing matched, the existing array is kept rather than replaced with an
				// equal copy.
				if (removed) _tools = copia.ToArray();
			}
			return removed;
		}
		/// <summary>Read-only view of the registered tools, in registration order.</summary>
		public IReadOnlyList<McpTool> Tools() { return Array.AsReadOnly(_tools); }

		// ----- Outbound channel: server -> client notifications ---------------

		/// <summary>
		/// Register a server->client outbound channel. Thread-safe.
		/// </summary>
		public void AttachOutbound(McpOutbound salida) {
			// A null channel is ignored quietly instead of throwing, unlike the Add* methods.
			if (salida == null) return;
			lock (_lock) {
				var copia = new List<McpOutbound>();
				// No duplicate check: attaching the same delegate twice makes it receive every
				// line twice, and it then takes two DetachOutbound calls to remove both.
				foreach (var o in _salidas) copia.Add(o);
				copia.Add(salida);
				_salidas = copia.ToArray();
			}
		}
		/// <summary>Remove a previously attached outbound channel; true if it was attached.</summary>
		public bool DetachOutbound(McpOutbound salida) {
			bool removed = false;
			if (salida == null) return false;
			lock (_lock) {
				var copia = new List<McpOutbound>();
				foreach (var o in _salidas) {
					// The removed flag limits each call to the first matching entry, so any later
					// duplicates stay attached.
					if (!removed && object.Equals(o, salida)) removed = true;
					else copia.Add(o);
				}
				if (removed) _salidas = copia.ToArray();
			}
			return removed;
		}
		/// <summary>True when at least one outbound channel is attached.</summary>
		public bool HasOutbound() { return _salidas.Length > 0; }
		/// <summary>Read-only view of the attached outbound channels.</summary>
		public IReadOnlyList<McpOutbound> Outbounds() { return Array.AsReadOnly(_salidas); }

		/// <summary>
		/// Tell the client the tool list changed, so it re-runs
		/// tools/list at its next turn. Broadcast to every attached channel; a no-op when
		/// none is attached yet. A framing failure on one channel is contained there.
		/// </summary>
		public async Task NotifyToolsChanged() {
			await NotifyAsync("notifications/tools/list_changed", null);
		}

		/// <summary>
		/// Send an async JSON-RPC notification (no id, no reply) on every attached outbound
		/// channel. The channels are snapshotted so detach can never fault us mid-broadcast.
		/// </summary>
		public async Task NotifyAsync(string metodo, JsonNode parametros) {
			if (string.IsNullOrWhiteSpace(metodo)) return;
			// Reading the field once gives a fixed snapshot. Channels attached or detached while
			// the loop awaits do not affect this broadcast.
			McpOutbound[] salidas = _salidas;
			if (salidas.Length == 0) return;
			JsonObject sobre = new JsonObject();
			sobre["jsonrpc"] = JsonValue.Create("2.0");
			sobre["method"] = JsonValue.Create(metodo);
			// The caller's node becomes a child of the envelope. A node that already has a parent
			// makes this assignment throw before anything is sent.
			if (parametros != null) sobre["params"] = parametros;
			// Serialized once and reused, so every channel receives the same text.
			string linea = sobre.ToJsonString(_opts);
			// Channels are awaited one after another, so a slow channel delays the ones behind it.
			foreach (McpOutbound salida in salidas) {
				try {
					await salida(linea);
				} catch (Exception ex) {
					_log.LogWarning("Could not send '{0}': {1}", metodo, ex.Message);
				}
			}
		}

		/// <summary>
		/// Register a resource. Registering a second resource with the same URI throws.
		/// Thread-safe.
		/// </summary>
		public McpServer AddResource(McpResource recurso) {
			if (recurso == null) throw new ArgumentNullException("recurso");
			// Same copy-on-write and ordinal duplicate rule as AddTool, keyed on the URI instead
			// of the name.
			lock (_lock) {
				var copia = new List<McpResource>();
				foreach (var r in _recursos) {
					if (string.Equals(r.Uri, recurso.Uri, StringComparison.Ordinal))
						throw new InvalidOperationException("A resource is already registered with the URI '" + recurso.Uri + "'.");
					copia.Add(r);
				}
				copia.Add(recurso);
				_recursos = copia.ToArray();
			}
			return this;
		}
		/// <summary>Shortcut to register a static text resource.</summary>
		public McpServer AddResource(string uri, string nombre, string descripcion,
		                             string mimeType, string contenido) {
			return AddResource(McpResource.DeTexto(uri, nombre, descripcion, mimeType, contenido));
		}
		/// <summary>Remove a resource by URI. Returns true if one was removed.</summary>
		public bool RemoveResource(string uri) {
			bool removed = false;
			lock (_lock) {
				var copia = new List<McpResource>();
				foreach (var r in _recursos) {
					if (string.Equals(r.Uri, uri, StringComparison.Ordinal)) removed = true;
					else copia.Add(r);
				}
				if (removed) _recursos = copia.ToArray();
			}
			return removed;
		}
		/// <summary>Read-only view of the registered resources, in registration order.</summary>
		public IReadOnlyList<McpResource> Resources() { return Array.AsReadOnly(_recursos); }

		/// <summary>
		/// Register a prompt. Registering a second prompt with the same name throws.
		/// Thread-safe.
		/// </summary>
		public McpServer AddPrompt(McpPrompt prompt) {
			if (prompt == null) throw new ArgumentNullException("prompt");
			lock (_lock) {
				var copia = new List<McpPrompt>();
				foreach (var p in _prompts) {
					if (string.Equals(p.Name, prompt.Name, StringComparison.Ordinal))
						throw new InvalidOperationException("A prompt is already registered with the name '" + prompt.Name + "'.");
					copia.Add(p);
				}
				copia.Add(prompt);
				_prompts = copia.ToArray();
			}
			return this;
		}
		/// <summary>Shortcut to register a prompt without going through McpPrompt.</summary>
		public McpServer AddPrompt(string nombre, string descripcion, McpPromptArg[] argumentos,
		                           McpPromptHandler handler) {
			return AddPrompt(new McpPrompt(nombre, descripcion, argumentos, handler));
		}
		/// <summary>Remove a prompt by name. Returns true if one was removed.</summary>
		public bool RemovePrompt(string nombre) {
			bool removed = false;
			lock (_lock) {
				var copia = new List<McpPrompt>();
				foreach (var p in _prompts) {
					if (string.Equals(p.Name, nombre, StringComparison.Ordinal)) removed = true;
					else copia.Add(p);
				}
				if (removed) _prompts = copia.ToArray();
			}
			return removed;
		}
		/// <summary>Read-only view of the registered prompts, in registration order.</summary>
		public IReadOnlyList<McpPrompt> Prompts() { return Array.AsReadOnly(_prompts); }
		/// <summary>Find a registered prompt by name, or null.</summary>
		public McpPrompt FindPrompt(string nombre) {
			// Reads the current prompt array without the lock; a null or empty name never matches.
			if (string.IsNullOrEmpty(nombre)) return null;
			foreach (var p in _prompts)
				if (string.Equals(p.Name, nombre, StringComparison.Ordinal)) return p;
			return null;
		}
		/// <summary>Find a registered resource by URI, or null.</summary>
		public McpResource FindResource(string uri) {
			if (string.IsNullOrEmpty(uri)) return null;
			foreach (var r in _recursos)
				if (string.Equals(r.Uri, uri, StringComparison.Ordinal)) return r;
			return null;
		}
		/// <summary>Find a registered tool by name, or null. Used by hosts to route.</summary>
		public McpTool FindTool(string nombre) {
			if (string.IsNullOrEmpty(nombre)) return null;
			// FindTool is the first step of tools/call, so a null or empty name falls straight
			// through to the unknown-tool hooks.
			foreach (var t in _tools)
				if (string.Equals(t.Name, nombre, StringComparison.Ordinal)) return t;
			return null;
		}

		/// <summary>
		/// Process one JSON-RPC request and return the JSON text response, or
		/// NULL if it is a notification (no response — the transport writes nothing).
		/// Unknown method/tool errors are returned as JSON-RPC error replies, not
		/// exceptions, so a bad request never kills the loop.
		/// </summary>
		public async Task<string> ProcessLineAsync(string linea, CancellationToken ct) {
			// Blank lines return null, so the transport writes nothing for them.
			if (string.IsNullOrWhiteSpace(linea)) return null;
			// Some clients prepend a byte-order mark (U+FEFF) to the first JSON
			// line they send; it is not part of the JSON, so strip it before
			// parsing or the whole request would be rejected as a parse error.
			const string bom = "\uFEFF";
			if (linea.StartsWith(bom, StringComparison.Ordinal)) linea = linea.Substring(bom.Length);
			JsonNode sobre = null;
			try {
				// The literal text null is valid JSON but parses to a null node, so it takes the
				// parse-error reply below just as malformed text does.
				sobre = JsonNode.Parse(linea);
			} catch (Exception ex) {
				_log.LogError("JSON parse error: {0}", ex.Message);
				sobre = null;
			}
			// Cannot read the id, so it is unknown (a Null id reply).
			if (sobre == null)
				return BuildReplyError(null, McpErrorCodes.ParseError, "Parse error: the request is not valid JSON");
			// Valid JSON that is not an object (an array, a number, a string) is no request either.
			if (!(sobre is JsonObject))
				return BuildReplyError(null, McpErrorCodes.InvalidRequest, "Invalid Request: the message must be a JSON object");
			// The id tells requests (reply) from notifications (no reply). Keep the id text
			// verbatim: it may be a number, a string, or null, and we echo it back unchanged.
			JsonNode idNodo = sobre["id"];
			// The indexer yields null both for a missing id and for an explicit JSON null id, so
			// both take the no-reply return below.
			bool tieneId = idNodo != null;
			string idJson = null;
			// The id is rendered with default options, not _opts. Only its JSON text is kept, and
			// IdFrom parses it again for each reply.
			if (tieneId) idJson = idNodo.ToJsonString();
			if (!tieneId) return null; // notification: no response

			JsonNode nMethod = sobre["method"];
			if (nMethod == null)
				return BuildReplyError(idJson, McpErrorCodes.InvalidRequest, "Invalid Request: 'method' is missing");
			string metodo = null;
			// GetValue<string> throws when method is a number, boolean or object. That case
			// becomes null and is answered as Invalid Request.
			try { metodo = nMethod.GetValue<string>(); } catch (Exception) {
				metodo = null;
			}
			if (string.IsNullOrEmpty(metodo))
				return BuildReplyError(idJson, McpErrorCodes.InvalidRequest, "Invalid Request: 'method' must be a string");
			// Notifications have no id and no reply. Already caught above (no id), but guarded
			// again in case a client sends an id on a notifications/* message.
			if (metodo.StartsWith("notifications/", StringComparison.Ordinal)) return null;

			// Params may be absent. The handlers that need params throw InvalidParams on null,
			// while initialize simply falls back to its defaults.
			JsonNode paramsNodo = sobre["params"];
			try {
				switch (metodo) {
					case "initialize":
						// No state records that initialize ran, so every other method is answered
						// even if the client never sent initialize.
						return BuildReply(idJson, BuildCapabilities(paramsNodo));
					case "ping":
						// MCP ping: reply with an empty result.
						return BuildReply(idJson, new JsonObject());
					case "tools/list": {
						// Awaited because the ToolListProvider hook can run asynchronously.
						JsonNode lista = await BuildToolListAsync(ct);
						return BuildReply(idJson, lista);
					}
					case "tools/call": {
						// Tool failures usually come back as a successful JSON-RPC reply whose
						// result carries the error. Only a missing or empty name, or an unknown
						// tool that both hooks decline, reaches the error branch below.
						JsonNode res = await HandleToolCallAsync(paramsNodo, ct);
						return BuildReply(idJson, res);
					}
					case "resources/list":
						return BuildReply(idJson, BuildResourceList());
					case "resources/read": {
						JsonNode res = await HandleResourceReadAsync(paramsNodo, ct);
						return BuildReply(idJson, res);
					}
					case "prompts/list":
						return BuildReply(idJson, BuildPromptList());
					case "prompts/get": {
						JsonNode res = await HandlePromptGetAsync(paramsNodo, ct);
						return BuildReply(idJson, res);
					}
					default:
						return BuildReplyError(idJson, McpErrorCodes.MethodNotFound, "Method not found: " + metodo);
				}
			} catch (McpProtocolException ex) {
				return BuildReplyError(idJson, ex.Code, ex.Message);
			} catch (OperationCanceledException) when (ct.IsCancellationRequested) {
				throw; // the transport's cancel: it writes no reply
			} catch (Exception ex) {
				_log.LogError("Error dispatching '{0}': {1}", metodo, ex.Message);
				return BuildReplyError(idJson, McpErrorCodes.InternalError, "Internal error handling '" + metodo + "': " + ex.Message);
			}
		}

		// ----- Method handlers ------------------------------------------------

		private async Task<JsonNode> HandleToolCallAsync(JsonNode paramsNodo, CancellationToken ct) {
			if (paramsNodo == null)
				throw new McpProtocolException(McpErrorCodes.InvalidParams, "tools/call has no 'params'");
			string nombre = ArgStr(paramsNodo, "name", null);
			if (string.IsNullOrWhiteSpace(nombre))
				throw new McpProtocolException(McpErrorCodes.InvalidParams, "tools/call: 'params.name' must be a non-empty string");

			// Published tools always win: the hooks below are consulted only when no registered
			// tool has this exact name.
			McpTool tool = FindTool(nombre);
			if (tool == null) {
				// Natural-language path first: the name is a qRPC route of an entity this
				// client's own gateway bridges, which the server core does
				// not enumerate. Then the generic single-entity UnknownTool hook. Only then
				// fall to Invalid params so a typo is not mistaken for a captured intent.
				JsonNode delCanal = await LlamarToolDesconocidaAsync(nombre, paramsNodo["arguments"], ct);
				// A non-null answer from UnknownToolCall, including an error result built from its
				// exception, ends the search; UnknownTool is then never asked.
				if (delCanal != null) return delCanal;
				JsonNode delHook = PreguntarPorToolDesconocida(nombre);
				if (delHook != null) return delHook;
				// Reached only when both hooks are absent or return null. It is answered as a
				// JSON-RPC error, not as a tool result.
				throw new McpProtocolException(McpErrorCodes.InvalidParams, "Unknown tool: " + nombre);
			}
			// Arguments may be missing, in which case the handler receives null and must cope with
			// it.
			JsonNode args = paramsNodo["arguments"];
			JsonNode resultado = null;
			try {
				// The handler gets the request token, so a long tool can stop early when the
				// transport cancels.
				resultado = await tool.Handler(args, ct);
			} catch (OperationCanceledException) {
				throw; // let the transport share of the cancel logic handle it
			} catch (Exception ex) {
				_log.LogError("Tool '{0}' failed: {1}", nombre, ex.Message);
				resultado = McpToolResult.Error("Tool '" + nombre + "' failed: " + ex.Message);
			}
			// A handler that returns null still yields a reply, an error result explaining the
			// contract, instead of a JSON-RPC reply with a null result.
			if (resultado == null)
				resultado = McpToolResult.Error("Tool '" + nombre + "' returned NULL. A handler must return a McpToolResult.");
			return resultado;
		}

		/// <summary>
		/// The async fallback hook for an unlisted tools/call (UnknownToolCall). Null
		/// result = no hook installed OR the hook declined; either way the caller falls
		/// to UnknownTool and then Invalid params. A throwing hook answers isError.
		/// </summary>
		private async Task<JsonNode> LlamarToolDesconocidaAsync(string nombre, JsonNode args,
		                                                        CancellationToken ct) {
			// The property is read once into a local, so a host replacing the hook concurrently
			// cannot change it between the null test and the call.
			McpUnknownToolCallHandler hook = UnknownToolCall;
			if (hook == null) return null;
			try {
				// The hook may return null to decline; HandleToolCallAsync then moves on to
				// UnknownTool.
				return await hook(nombre, args, ct);
			} catch (OperationCanceledException) {
				throw; // let the transport share of the cancel logic handle it
			} catch (Exception ex) {
				_log.LogError("Tool '{0}' failed: {1}", nombre, ex.Message);
				return McpToolResult.Error("Tool '" + nombre + "' failed: " + ex.Message);
			}
		}

		/// <summary>
		/// The server core's answer for a tools/call of a tool it does NOT publish — the
		/// host's UnknownTool hook gets the last word. A null result (no hook, or the hook
		/// declined) is answered by the caller with the "Unknown tool" InvalidParams error.
		/// </summary>
		private JsonNode PreguntarPorToolDesconocida(string nombre) {
			// Unlike the async hook, this one gets only the name, not the arguments, and is called
			// without a cancellation token.
			McpUnknownToolHandler hook = UnknownTool;
			if (hook == null) return null;
			try {
				return hook(nombre);
			} catch (Exception ex) {
				_log.LogWarning("The UnknownTool hook failed for '{0}': {1}", nombre, ex.Message);
			}
			return null;
		}

		/// <summary>
		/// Tolerant string argument reader; a missing or non-text value returns the
		/// fallback instead of throwing, so handshake parsing stays defensive (clients
		/// send odd things).
		/// </summary>
		private string ArgStr(JsonNode args, string clave, string porDefecto) {
			// For example, params {"name": 42} fails GetValue<string> below and falls to ToString,
			// which returns "42", so the lookup runs with that text.
			if (args == null) return porDefecto;
			JsonNode n = args[clave];
			if (n == null) return porDefecto;
			try { return n.GetValue<string>(); } catch (Exception) {}
			// For an object or array value, ToString gives its JSON text, which then simply
			// matches no registered name.
			try { return n.ToString(); } catch (Exception) {}
			return porDefecto;
		}

		private JsonNode BuildCapabilities(JsonNode paramsNodo) {
			// Starts from the server's own version; the client's request can only replace it with
			// a version on the accepted list.
			string protocolo = SERVER_PROTOCOL;
			string pedido = ArgStr(paramsNodo, "protocolVersion", null);
			if (!string.IsNullOrEmpty(pedido)) {
				// An accepted request is echoed back exactly, so a client asking for an older
				// accepted version gets that version in the reply.
				if (EsProtocoloSoportado(pedido)) protocolo = pedido;
				else _log.LogWarning("The client asked for protocol {0}; answering with {1}", pedido, SERVER_PROTOCOL);
			}
			JsonObject serverInfo = new JsonObject();
			serverInfo["name"] = JsonValue.Create(_info.Name);
			serverInfo["version"] = JsonValue.Create(Version());
			JsonObject caps = new JsonObject();
			JsonObject toolsCaps = new JsonObject();
			// listChanged is advertised only when the host opts in, but tools is always present,
			// even with no tools registered.
			if (_info.AnnounceToolsListChanged)
				toolsCaps["listChanged"] = JsonValue.Create(true);
			caps["tools"] = toolsCaps;
			// Resources and prompts are advertised only if some are registered when initialize
			// arrives; registering them later does not change an initialize reply already sent.
			if (_recursos.Length > 0) caps["resources"] = new JsonObject();
			if (_prompts.Length > 0) caps["prompts"] = new JsonObject();
			JsonObject result = new JsonObject();
			result["protocolVersion"] = JsonValue.Create(protocolo);
			result["serverInfo"] = serverInfo;
			result["capabilities"] = caps;
			if (!string.IsNullOrWhiteSpace(_info.Instructions))
				result["instructions"] = JsonValue.Create(_info.Instructions);
			return result;
		}

		/// <summary>
		/// Accepts the server's own version plus two older revision strings, compared ordinally, so
		/// any variation in spelling is rejected.
		/// </summary>
		private bool EsProtocoloSoportado(string version) {
			if (string.Equals(version, SERVER_PROTOCOL, StringComparison.Ordinal)) return true;
			if (string.Equals(version, "2025-03-26", StringComparison.Ordinal)) return true;
			if (string.Equals(version, "2024-11-05", StringComparison.Ordinal)) return true;
			return false;
		}

		/// <summary>
		/// Builds a fresh array on every call, so no JsonNode is shared between two replies.
		/// </summary>
		private JsonNode BuildToolList() {
			return ResultadoDeToolList(ToolsRegistradas(_tools));
		}

		/// <summary>
		/// The tools/list reply, honoring the per-entity ToolListProvider hook (Claude
		/// must only receive THIS caller's own tools; a multi-thread
		/// host shares one server instance). With no hook it is BuildToolList. With a
		/// hook it hands over a snapshot of the registered tools and publishes exactly
		/// what the hook returns; a null result is a graceful fallback to the full
		/// catalog.
		/// </summary>
		private async Task<JsonNode> BuildToolListAsync(CancellationToken ct) {
			// With no provider set, every caller sees the full registered catalog.
			McpToolListProvider hook = ToolListProvider;
			if (hook == null) return BuildToolList();
			// One snapshot serves both the provider and the fallback, so both work from the same
			// catalog even if tools change meanwhile.
			McpTool[] instantanea = _tools;
			JsonArray filtradas = null;
			try {
				// The provider owns the filtering and the shape: whatever array it returns is
				// published as the tools value without further checks.
				filtradas = await hook(instantanea, ct);
				if (filtradas == null)
					_log.LogWarning("The ToolListProvider returned NULL: publishing the registered tools instead");
			} catch (OperationCanceledException) {
				throw; // let the transport share of the cancel logic handle it
			} catch (Exception ex) {
				_log.LogWarning("The ToolListProvider failed: {0}. Publishing the registered tools instead", ex.Message);
				filtradas = null;
			}
			// GRACEFUL FALLBACK, never a thrown error: handing back the registered tools
			// beats handing back an error the client cannot use.
			if (filtradas == null) return ResultadoDeToolList(ToolsRegistradas(instantanea));
			// A JsonNode can have only one parent, so an array the provider still holds inside
			// another tree is cloned through its text. Assigning it directly into the result would
			// throw.
			if (filtradas.Parent != null)
				filtradas = JsonNode.Parse(
					filtradas.ToJsonString(null)).AsArray();
			return ResultadoDeToolList(filtradas);
		}

		/// <summary>
		/// Serializes each tool through its own ToJson, preserving registration order.
		/// </summary>
		private JsonArray ToolsRegistradas(McpTool[] instantanea) {
			JsonArray arr = new JsonArray();
			foreach (McpTool t in instantanea) arr.Add(t.ToJson());
			return arr;
		}

		/// <summary>
		/// Wraps the array as {"tools": [...]}. The array becomes a child of this result, which is
		/// why BuildToolListAsync first detaches arrays that already have a parent.
		/// </summary>
		private JsonNode ResultadoDeToolList(JsonArray arr) {
			JsonObject result = new JsonObject();
			result["tools"] = arr;
			return result;
		}

		/// <summary>
		/// Lists only metadata; content is produced on demand by resources/read.
		/// </summary>
		private JsonNode BuildResourceList() {
			JsonArray arr = new JsonArray();
			foreach (McpResource r in _recursos) {
				JsonObject o = new JsonObject();
				o["uri"] = JsonValue.Create(r.Uri);
				o["name"] = JsonValue.Create(r.Name);
				o["description"] = JsonValue.Create(r.Description);
				o["mimeType"] = JsonValue.Create(r.MimeType);
				arr.Add(o);
			}
			JsonObject result = new JsonObject();
			result["resources"] = arr;
			return result;
		}
		/// <summary>
		/// Each prompt's arguments are listed with their required flags, which are the same flags
		/// HandlePromptGetAsync enforces.
		/// </summary>
		private JsonNode BuildPromptList() {
			JsonArray arr = new JsonArray();
			foreach (McpPrompt p in _prompts) {
				JsonObject o = new JsonObject();
				o["name"] = JsonValue.Create(p.Name);
				o["description"] = JsonValue.Create(p.Description);
				JsonArray args = new JsonArray();
				// Assumes Arguments is non-null for every registered prompt; the loop does not
				// test it.
				foreach (McpPromptArg a in p.Arguments) {
					JsonObject ao = new JsonObject();
					ao["name"] = JsonValue.Create(a.Name);
					ao["description"] = JsonValue.Create(a.Description);
					ao["required"] = JsonValue.Create(a.Required);
					args.Add(ao);
				}
				o["arguments"] = args;
				arr.Add(o);
			}
			JsonObject result = new JsonObject();
			result["prompts"] = arr;
			return result;
		}

		private async Task<JsonNode> HandlePromptGetAsync(JsonNode paramsNodo,
		                                                  CancellationToken ct) {
			if (paramsNodo == null)
				throw new McpProtocolException(McpErrorCodes.InvalidParams, "prompts/get has no 'params'");
			string nombre = ArgStr(paramsNodo, "name", null);
			if (string.IsNullOrWhiteSpace(nombre))
				throw new McpProtocolException(McpErrorCodes.InvalidParams,
					"prompts/get: 'params.name' must be a non-empty string");
			McpPrompt prompt = FindPrompt(nombre);
			if (prompt == null)
				throw new McpProtocolException(McpErrorCodes.InvalidParams, "Unknown prompt: " + nombre);
			// Arguments may be null; a prompt whose arguments are all optional still runs and gets
			// null.
			JsonNode args = paramsNodo["arguments"];
			// A required argument missing is an INVALID PARAMS error, never a
			// garbled message built from a hole.
			foreach (McpPromptArg arg in prompt.Arguments)
				if (arg.Required && !McpArgs.Has(args, arg.Name))
					throw new McpProtocolException(McpErrorCodes.InvalidParams, "Prompt '" + nombre +
						"' needs the argument '" + arg.Name + "'.");
			// Unlike a tool failure, a prompt failure is reported as a JSON-RPC InternalError, not
			// as a result.
			string texto = null;
			try {
				texto = await prompt.Handler(args, ct);
			} catch (OperationCanceledException) {
				throw; // let the transport share of the cancel logic handle it
			} catch (Exception ex) {
				_log.LogError("Prompt '{0}' failed: {1}", nombre, ex.Message);
				throw new McpProtocolException(McpErrorCodes.InternalError, "Prompt '" + nombre +
					"' could not be built: " + ex.Message);
			}
			JsonObject content = new JsonObject();
			content["type"] = JsonValue.Create("text");
			// A null text from the handler becomes an empty message, not an error.
			content["text"] = JsonValue.Create(texto ?? "");
			JsonObject msg = new JsonObject();
			msg["role"] = JsonValue.Create("user");
			msg["content"] = content;
			// The reply always holds exactly one user-role text message, whatever the prompt.
			JsonArray msgs = new JsonArray();
			msgs.Add(msg);
			JsonObject result = new JsonObject();
			result["description"] = JsonValue.Create(prompt.Description);
			result["messages"] = msgs;
			return result;
		}

		private async Task<JsonNode> HandleResourceReadAsync(JsonNode paramsNodo, CancellationToken ct) {
			if (paramsNodo == null)
				throw new McpProtocolException(McpErrorCodes.InvalidParams, "resources/read has no 'params'");
			string uri = ArgStr(paramsNodo, "uri", null);
			if (string.IsNullOrWhiteSpace(uri))
				throw new McpProtocolException(McpErrorCodes.InvalidParams, "resources/read: 'params.uri' must be a non-empty string");

			// Lookup is an exact ordinal match on the URI, so the uri echoed back below is the
			// same text as the registered one.
			McpResource recurso = FindResource(uri);
			if (recurso == null)
				throw new McpProtocolException(McpErrorCodes.InvalidParams, "Unknown resource: " + uri);
			string texto = null;
			try {
				// The handler receives the requested URI, so one handler could serve several
				// resources.
				texto = await recurso.Handler(uri, ct);
			} catch (OperationCanceledException) {
				throw; // let the transport share of the cancel logic handle it
			} catch (Exception ex) {
				_log.LogError("Resource '{0}' failed to read: {1}", uri, ex.Message);
				throw new McpProtocolException(McpErrorCodes.InternalError, "Resource '" + uri + "' could not be read: " + ex.Message);
			}
			JsonObject content = new JsonObject();
			content["uri"] = JsonValue.Create(uri);
			content["mimeType"] = JsonValue.Create(recurso.MimeType);
			// A null text is sent as an empty string, the same rule as prompts.
			content["text"] = JsonValue.Create(texto ?? "");
			JsonArray arr = new JsonArray();
			arr.Add(content);
			JsonObject result = new JsonObject();
			result["contents"] = arr;
			return result;
		}

		// ----- Reply builders -------------------------------------------------

		// id is the verbatim raw textual JSON rendering of the original id (an
		// arbitrary JSON number, string, or null). Parsing it back preserves its exact JSON
		// type and value, which matters for string ids like "42" vs 42, with
		// no per-type branching.
		private JsonNode IdFrom(string idJson) {
			// Null or empty means the id could not be read, and the reply carries "id": null.
			if (string.IsNullOrEmpty(idJson)) return null;
			// Parsing again yields a new node each time, so the id can be attached to a reply
			// object without any parent conflict.
			return JsonNode.Parse(idJson);
		}

		/// <summary>
		/// Every successful reply passes through here; result becomes a child of the response, so a
		/// node that already has a parent makes this assignment throw.
		/// </summary>
		private string BuildReply(string idJson, JsonNode result) {
			JsonObject resp = new JsonObject();
			resp["jsonrpc"] = JsonValue.Create("2.0");
			resp["id"] = IdFrom(idJson);
			resp["result"] = result;
			return resp.ToJsonString(_opts);
		}
		/// <summary>
		/// Used both for protocol errors and for lines whose id could not be read, which then pass
		/// a null idJson.
		/// </summary>
		private string BuildReplyError(string idJson, int codigo, string mensaje) {
			JsonObject err = new JsonObject();
			err["code"] = JsonValue.Create(codigo);
			err["message"] = JsonValue.Create(mensaje);
			JsonObject resp = new JsonObject();
			resp["jsonrpc"] = JsonValue.Create("2.0");
			resp["id"] = IdFrom(idJson);
			resp["error"] = err;
			return resp.ToJsonString(_opts);
		}
	}
}
