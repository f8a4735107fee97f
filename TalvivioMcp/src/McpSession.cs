using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Talvivio.Mcp
{
	// =============================================================================
	// Una llamada mandada al servidor, con su estado y su respuesta en cuanto
	// llega.
	// =============================================================================
	public class PendingCall
	{
		/// <summary>
		/// Ids are decimal strings from an incrementing counter, and the reply is matched to this
		/// call by that id.
		/// </summary>
		public string Id;               // id del pedido, el mismo que sale en la llave del mensaje
		public string MethodName;
		public string TraceId;          // correlacion sembrada por McpSession
		public string State;            // CallState.*
		public RpcResponse Response;    // la respuesta completa, en cuanto llega
		/// <summary>
		/// The signal is set exactly once, on the move out of PENDING. Await relies on it and does
		/// not poll State.
		/// </summary>
		public ManualResetEventSlim Signal;

		public PendingCall(string cId, string cMethod, string cTraceId)
		{
			Id = cId;
			MethodName = cMethod;
			TraceId = cTraceId;
			State = CallState.PENDING;
			Response = null;
			Signal = new ManualResetEventSlim(false);
		}
	}

	// Un evento nuestro: no se manda por la linea, se le cuenta al host por la cola
	// 'Events'. Llevan nombre de familia "mcp.*": el nombre es para agrupar por
	// familias, el detalle va en el campo aparte.
	public class SessionEvent
	{
		public string Name;
		public string Payload;

		public SessionEvent(string cName, string cPayload)
		{
			Name = cName;
			Payload = cPayload;
		}
	}

	// =============================================================================
	// Sesion MCP: el unico que sabe que la conversacion habla en
	// JSON-RPC 2.0 y tiene nociones de ids, llamadas en vuelo y handshake. No
	// sabe nada de herramientas ni de qué hacen ni nada por el estilo: eso es
	// McpTools arriba, que si sabe.
	//
	// Una llamada que espera respuesta no lee la linea ella misma: la lectura en
	// segundo plano reparte cada respuesta a su llamada por el id, y la llamada
	// solo espera su señal.
	//
	// El servidor puede mandar mensajes que nadie pidio, y esos NO se descartan:
	// van a un buzon de notificaciones y, ademas, a la cola de eventos.
	// =============================================================================
	public class McpSession
	{
		public const string EV_NOTIFICATION   = "mcp.notification";
		public const string EV_COMPLETED      = "mcp.call.completed";
		public const string EV_FAILED         = "mcp.call.failed";
		public const string EV_CLOSED         = "mcp.closed";

		// La espera de cada lectura del hilo de fondo es una pauta, no un valor que
		// el usuario pueda cambiar.
		private const int READER_POLL_MS = 250;

		// Los buzones y el diccionario de llamadas no pueden crecer para siempre en
		// un programa que corre horas: al pasar el tope se van sacando de a uno por
		// el principio, contando cada baja en 'Dropped'.
		private const int MAX_CALLS = 256;
		private const int MAX_EVENTS = 1000;
		private const int MAX_NOTIFICATIONS = 1000;

		private ITransport _transport;
		private ConcurrentDictionary<string, PendingCall> _pending;
		private ConcurrentQueue<string> _order;
		private ConcurrentQueue<string> _notifications;
		private ConcurrentQueue<SessionEvent> _events;

		private Task _reader;
		private bool _running;
		private int _nextId;
		private string _traceId;
		private int _dropped;

		private string _serverInfo;
		private string _protocolVersion;
		private string _capabilities;
		/// <summary>
		/// This is set only after a successful initialize reply and the initialized notification.
		/// McpTools refuses List and Call until then.
		/// </summary>
		private bool _initialized;

		public McpSession(ITransport oTransport)
		{
			_transport = oTransport;
			_pending = new ConcurrentDictionary<string, PendingCall>();
			_order = new ConcurrentQueue<string>();
			_notifications = new ConcurrentQueue<string>();
			_events = new ConcurrentQueue<SessionEvent>();
			_nextId = 0;
			_running = false;
			_traceId = "";
			_dropped = 0;
			_serverInfo = "";
			_protocolVersion = "";
			_capabilities = "";
			_initialized = false;
		}

		public ITransport Transport
		{
			get { return _transport; }
		}

		public ConcurrentQueue<string> Notifications
		{
			get { return _notifications; }
		}

		// La cola de eventos para el host.
		public ConcurrentQueue<SessionEvent> Events
		{
			get { return _events; }
		}

		public string ServerInfo
		{
			get { return _serverInfo; }
		}

		public string ProtocolVersion
		{
			get { return _protocolVersion; }
		}

		public string Capabilities
		{
			get { return _capabilities; }
		}

		public bool Initialized
		{
			get { return _initialized; }
		}

		public int DroppedCount
		{
			get { return _dropped; }
		}

		public string TraceId
		{
			get { return _traceId; }
			set { _traceId = Json.OrEmpty(value); }
		}

		// =========================================================================
		// Lectura en segundo plano. No arranca sola, y sin ella ninguna respuesta
		// llega a su llamada: es la que las reparte por el id.
		// =========================================================================
		public void StartReader()
		{
			if (_running)
			{
				return;
			}
			_running = true;
			_reader = Task.Run(() => ReadLoop());
		}

		public void StopReader()
		{
			_running = false;
			try
			{
				if (_reader != null)
				{
					_reader.Wait(2000);
				}
			}
			catch (Exception) { }
			_reader = null;
		}

		private void ReadLoop()
		{
			while (_running)
			{
				try
				{
					string cLine = _transport.ReadLine(READER_POLL_MS);
					// TimedOut has to be checked before null, because the transport returns null
					// both for an empty poll and for a closed channel.
					if (_transport.TimedOut)
					{
						continue;
					}
					if (cLine == null)
					{
						OnClosed("El servidor cerro la conexion");
						break;
					}
					if (string.IsNullOrWhiteSpace(cLine))
					{
						continue;
					}
					Dispatch(cLine);
				}
				catch (Exception oEx)
				{
					OnClosed(Http.Describe(oEx));
					break;
				}
			}
			_running = false;
		}

		private void PushEvent(string cName, string cPayload)
		{
			SessionEvent oDropped = null;
			// Every event removed to make room adds one to DroppedCount. That counter is shared
			// with the notifications queue, so it is a total across both.
			while (_events.Count >= MAX_EVENTS)
			{
				if (!_events.TryDequeue(out oDropped))
				{
					break;
				}
				if (oDropped != null)
				{
					_dropped++;
				}
			}
			_events.Enqueue(new SessionEvent(cName, cPayload));
		}

		private void PushNotification(string cLine)
		{
			string cDropped = null;
			while (_notifications.Count >= MAX_NOTIFICATIONS)
			{
				if (!_notifications.TryDequeue(out cDropped))
				{
					break;
				}
				if (cDropped != null)
				{
					_dropped++;
				}
			}
			_notifications.Enqueue(cLine);
		}

		// Los diccionarios y las colas de orden crecen para siempre mientras el
		// programa siga abierto: las llamadas ya cerradas se quedan en el
		// diccionario hasta que esto las saca.
		private void PruneCalls()
		{
			string cOldKey;
			PendingCall oOld;
			int nSkipped = 0;
			// nSkipped caps the loop at MAX_CALLS passes. Without it, a queue holding only pending
			// calls would cycle forever.
			while (_pending.Count > MAX_CALLS && nSkipped < MAX_CALLS)
			{
				nSkipped++;
				cOldKey = null;
				if (!_order.TryDequeue(out cOldKey))
				{
					break;
				}
				oOld = null;
				if (_pending.TryGetValue(cOldKey, out oOld))
				{
					if (oOld.State == CallState.PENDING)
					{
						// Todavia en vuelo: no se le saca la respuesta a quien la esta
						// esperando, queda atras para no morir hasta que termine.
						_order.Enqueue(cOldKey);
					}
					else
					{
						_pending.TryRemove(cOldKey, out oOld);
					}
				}
			}
		}

		// =========================================================================
		// Reconocer una linea. Una respuesta lleva id y no lleva metodo; una
		// notificacion del servidor o un pedido que nos hace lleva metodo. Lo que
		// no tenga ni id ni metodo se descarta.
		// =========================================================================
		private void Dispatch(string cLine)
		{
			// A message with a method is treated as a notification whether or not it has an id, so
			// a server request with an id never matches a waiting call.
			if (!Json.HasProperty(cLine, "id"))
			{
				if (Json.HasProperty(cLine, "method"))
				{
					PushNotification(cLine);
					PushEvent(EV_NOTIFICATION, cLine);
				}
				return;
			}

			if (Json.HasProperty(cLine, "method"))
			{
				PushNotification(cLine);
				PushEvent(EV_NOTIFICATION, cLine);
				return;
			}

			string cId = Json.StringProperty(cLine, "id");
			PendingCall oCall = null;
			// A reply whose id matches no known call, including one already pruned, is kept as a
			// notification and not dropped.
			if (!_pending.TryGetValue(cId, out oCall))
			{
				PushNotification(cLine);
				PushEvent(EV_NOTIFICATION, cLine);
				return;
			}

			// La llamada se bloquea para que Await (por tiempo) y Cancel no la cierren a la vez.
			lock (oCall)
			{
				if (oCall.State != CallState.PENDING)
				{
					// Respuesta tardía de una llamada que ya se cerro por otra vía (por
					// ejemplo, por Cancel o por tiempo). Va al buzon de notificaciones en
					// lugar de descartarse.
					PushNotification(cLine);
					PushEvent(EV_NOTIFICATION, cLine);
					return;
				}

				// Response is stored before State changes and before Signal is set, so a woken waiter
				// always finds it.
				RpcResponse oResponse = JsonRpc.Parse(cLine);
				oCall.Response = oResponse;
				if (oResponse.IsError)
				{
					oCall.State = CallState.ERROR;
					PushEvent(EV_FAILED, DescribeCall(oCall));
				}
				else
				{
					oCall.State = CallState.DONE;
					PushEvent(EV_COMPLETED, DescribeCall(oCall));
				}
				oCall.Signal.Set();
			}
		}

		private void OnClosed(string cMotivo)
		{
			RpcResponse oFail;
			foreach (KeyValuePair<string, PendingCall> para in _pending)
			{
				if (para.Value.State == CallState.PENDING)
				{
					// Every call still pending fails with -32000 and the close reason, so no Await
					// waits out its full timeout after the reader stops.
					oFail = JsonRpc.Fail(-32000, cMotivo);
					para.Value.Response = oFail;
					para.Value.State = CallState.ERROR;
					para.Value.Signal.Set();
				}
			}
			PushEvent(EV_CLOSED, Envelope("", "", "", false, cMotivo));
			_running = false;
		}

		// =========================================================================
		// Meter un pedido en el canal y volver enseguida. 'Request' lo espera en
		// el acto; con 'Await' se lo espera aparte, mas tarde.
		// =========================================================================
		public string Post(string cMethod, string cParamsJson)
		{
			// Interlocked keeps ids unique when Post runs from several threads, and the first id
			// is "1".
			string cId = Interlocked.Increment(ref _nextId).ToString();
			PendingCall oCall = new PendingCall(cId, cMethod, EnsureTrace());
			// The call is registered before Send, because Send can put the reply in the inbox
			// before Send itself returns.
			_pending[cId] = oCall;
			_order.Enqueue(cId);
			PruneCalls();

			// A failed send still returns the id. The call is already ERROR with the signal set,
			// so Await returns that failure at once.
			if (!_transport.Send(JsonRpc.BuildRequest(cId, cMethod, cParamsJson)))
			{
				oCall.Response = JsonRpc.Fail(-32000, _transport.LastError);
				oCall.State = CallState.ERROR;
				oCall.Signal.Set();
				return cId;
			}

			return cId;
		}

		public RpcResponse Await(string cId, int nTimeoutMs)
		{
			PendingCall oCall = null;
			if (!_pending.TryGetValue(cId, out oCall))
			{
				return JsonRpc.Fail(-32603, "No hay ninguna llamada con id '" + cId + "'");
			}

			// On timeout the call is marked TIMEOUT, and a reply that arrives later goes to
			// notifications. The entry stays in the dictionary until it is pruned.
			if (!oCall.Signal.Wait(nTimeoutMs))
			{
				lock (oCall)
				{
					// Si la respuesta llego justo al vencer el tope, vale la respuesta.
					if (oCall.State == CallState.PENDING)
					{
						oCall.State = CallState.TIMEOUT;
						oCall.Response = JsonRpc.Fail(-32001, "El servidor no contesto a '" + oCall.MethodName + "' en " + nTimeoutMs + " ms");
					}
				}
				return oCall.Response;
			}

			return oCall.Response;
		}

		public RpcResponse Request(string cMethod, string cParamsJson, int nTimeoutMs)
		{
			string cId = Post(cMethod, cParamsJson);
			if (string.IsNullOrEmpty(cId))
			{
				return JsonRpc.Fail(-32000, _transport.LastError);
			}
			// El tope se cuenta desde que arranca la espera, no desde que se mando
			// el pedido.
			return Await(cId, nTimeoutMs);
		}

		// Una notificacion no lleva id ni recibe respuesta: solo se manda.
		public bool Notify(string cMethod, string cParamsJson)
		{
			return _transport.Send(JsonRpc.BuildNotification(cMethod, cParamsJson));
		}

		public PendingCall Find(string cId)
		{
			PendingCall oCall = null;
			if (_pending.TryGetValue(Json.OrEmpty(cId), out oCall))
			{
				return oCall;
			}
			return null;
		}

		// Marca CANCELLED lo que este en vuelo y le avisa al servidor con
		// 'notifications/cancelled'. Si igual llega una respuesta tardia,
		// 'Dispatch' la deja en el buzon de notificaciones.
		public bool Cancel(string cId)
		{
			PendingCall oCall = Find(cId);
			if (oCall == null)
			{
				return false;
			}
			// State and Response are set before the signal so the woken waiter sees CANCELLED. The
			// cancel notice is sent even if the HTTP send fails.
			lock (oCall)
			{
				if (oCall.State != CallState.PENDING)
				{
					return false;
				}
				oCall.State = CallState.CANCELLED;
				oCall.Response = JsonRpc.Fail(-32000, "Cancelada por el llamante");
				oCall.Signal.Set();
			}
			Notify("notifications/cancelled", "{\"requestId\":" + Json.Text(cId) + "}");
			return true;
		}

		// =========================================================================
		// El saludo. Ninguna herramienta se llama mientras este handshake no haya
		// salido bien: ninguna herramienta vale si el servidor no dijo que esta
		// de acuerdo.
		// =========================================================================
		public RpcResponse Initialize(string cClientName, string cClientVersion, int nTimeoutMs)
		{
			StringBuilder osParams = new StringBuilder();
			osParams.Append("{\"protocolVersion\":");
			osParams.Append(Json.Text(Build.MCP_PROTOCOL));
			osParams.Append(",\"capabilities\":{},\"clientInfo\":{\"name\":");
			osParams.Append(Json.Text(cClientName));
			osParams.Append(",\"version\":");
			osParams.Append(Json.Text(cClientVersion));
			osParams.Append("}}");

			RpcResponse oReply = Request("initialize", osParams.ToString(), nTimeoutMs);
			if (oReply.IsError)
			{
				return oReply;
			}

			// The server's details are stored raw as JSON text. ProtocolVersion is what the server
			// answered, which can differ from MCP_PROTOCOL.
			_serverInfo = Json.RawProperty(oReply.ResultJson, "serverInfo");
			_capabilities = Json.RawProperty(oReply.ResultJson, "capabilities");
			_protocolVersion = Json.StringProperty(oReply.ResultJson, "protocolVersion");

			// The initialized notification goes out before Initialized becomes true, and its send
			// result is not checked.
			Notify("notifications/initialized", "");
			_initialized = true;
			return oReply;
		}

		private string EnsureTrace()
		{
			if (string.IsNullOrEmpty(_traceId))
			{
				// One trace id is created lazily and shared by every later call in this session,
				// unless the TraceId setter replaces it.
				_traceId = Guid.NewGuid().ToString("N");
			}
			return _traceId;
		}

		private string DescribeCall(PendingCall oCall)
		{
			bool lOk = oCall.Response != null && !oCall.Response.IsError;
			string cDetalle = "";
			if (oCall.Response != null && oCall.Response.IsError)
			{
				cDetalle = oCall.Response.ErrorMessage;
			}
			return Envelope(oCall.Id, oCall.MethodName, oCall.TraceId, lOk, cDetalle);
		}

		private string Envelope(string cId, string cMethod, string cTrace, bool lOk, string cDetalle)
		{
			StringBuilder oSb = new StringBuilder();
			oSb.Append("{\"callId\":");
			oSb.Append(Json.Text(cId));
			oSb.Append(",\"method\":");
			oSb.Append(Json.Text(cMethod));
			oSb.Append(",\"traceId\":");
			oSb.Append(Json.Text(cTrace));
			oSb.Append(",\"ok\":");
			if (lOk)
			{
				oSb.Append("true");
			}
			else
			{
				oSb.Append("false");
			}
			oSb.Append(",\"detail\":");
			oSb.Append(Json.Text(cDetalle));
			oSb.Append("}");
			return oSb.ToString();
		}
	}

	// =============================================================================
	// Lo que se le devuelve al llamante de una llamada a una herramienta: o salio
	// bien, o no salio, y si no salio dice por que con un nombre que sirve para
	// algo mas que imprimirlo.
	//
	// 'IsError' es el de MCP mismo: una herramienta que corrio y devolvio un error
	// ('isError': true) es 'Ok = true' e 'IsError = true' a la vez, porque la
	// herramienta existio, la llamada llego y tiene un contenido que leer, aunque
	// el contenido sea el reclamo de que algo salio mal. Eso no se maquilla como
	// fallo del transporte, porque el transporte anduvo bien.
	// =============================================================================
	public class McpToolCall
	{
		public bool Ok;
		public bool IsError;        // el 'isError' del resultado: la herramienta respondio, pero con un reclamo
		public string ContentJson;  // el arreglo 'content' tal cual vino
		public string ResultJson;   // el 'result' entero, por si hace falta algo mas que 'content'
		public string Reason;
		public int RpcCode;
		public string RpcMessage;
		public int DurationMs;

		public McpToolCall()
		{
			Ok = false;
			IsError = false;
			ContentJson = "";
			ResultJson = "";
			Reason = "";
			RpcCode = 0;
			RpcMessage = "";
			DurationMs = 0;
		}
	}

	// El mismo criterio para listar herramientas: 'ToolsJson' es el arreglo
	// 'tools' de MCP tal cual vino, y 'Count' la cantidad de elementos.
	public class McpToolList
	{
		public bool Ok;
		public string ToolsJson;
		public int Count;
		public string Reason;
		public int RpcCode;
		public string RpcMessage;
		public int DurationMs;

		public McpToolList()
		{
			Ok = false;
			ToolsJson = "";
			// -1 means no count was taken, which is different from a server that lists zero tools.
			Count = -1;
			Reason = "";
			RpcCode = 0;
			RpcMessage = "";
			DurationMs = 0;
		}
	}

	// =============================================================================
	// Las herramientas del programa. Por encima de tools/list y tools/call, que
	// son MCP: esta parte es lo que inventa el programa, igual que arriba esta
	// 'McpSession', que serviria para cualquier host que quiera hablar MCP y no
	// solo para este.
	// =============================================================================
	public static class McpTools
	{
		public const string NO_SESSION = "no_session";
		public const string NOT_INITIALIZED = "not_initialized";
		public const string INVALID_TOOL_NAME = "invalid_tool_name";
		public const string RPC_ERROR = "rpc_error";
		public const string TRANSPORT_FAILED = "transport_failed";

		// Arma el 'params' de un tools/call. 'cArgumentsJson' puede venir vacio o
		// como '{}' si la herramienta no pide nada, y el campo de argumentos se
		// manda igual como objeto vacio, que es lo que el protocolo espera para los
		// casos sin parametros.
		public static string ToolParams(string cName, string cArgumentsJson)
		{
			string cArgs = cArgumentsJson;
			if (string.IsNullOrWhiteSpace(cArgs))
			{
				cArgs = "{}";
			}
			StringBuilder osParams = new StringBuilder();
			osParams.Append("{\"name\":");
			osParams.Append(Json.Text(Json.OrEmpty(cName).Trim()));
			osParams.Append(",\"arguments\":");
			// Arguments are inserted verbatim without validation, so the caller must pass a JSON
			// object.
			osParams.Append(cArgs);
			osParams.Append("}");
			return osParams.ToString();
		}

		// Un nombre de herramienta vacio o con basura viaja igual por el transporte,
		// pero antes de mandarlo se caza aca con un codigo que se entiende de
		// entrada: 'invalid_tool_name' orienta sin mirar el mensaje del servidor.
		public static bool IsSafeToolName(string cName)
		{
			if (string.IsNullOrEmpty(cName))
			{
				return false;
			}
			string cTrim = cName.Trim();
			// The 64-character limit applies after trimming. Char.IsLetterOrDigit also accepts
			// non-ASCII letters and digits.
			if (cTrim.Length == 0 || cTrim.Length > 64)
			{
				return false;
			}
			foreach (char cCh in cTrim)
			{
				if (!Char.IsLetterOrDigit(cCh) && cCh != '-' && cCh != '_' && cCh != '.')
				{
					return false;
				}
			}
			return true;
		}

		// Lista las herramientas que el servidor tiene disponibles: la misma forma
		// de todo lo demas, manda un pedido y se queda esperando su respuesta con
		// el mismo tope de espera que una llamada normal, asi que no se cuelga
		// nunca aunque el servidor del otro lado no conteste.
		public static McpToolList List(McpSession oSession, int nTimeoutMs)
		{
			McpToolList oOut = new McpToolList();
			if (oSession == null)
			{
				oOut.Reason = NO_SESSION;
				return oOut;
			}
			if (!oSession.Initialized)
			{
				oOut.Reason = NOT_INITIALIZED;
				return oOut;
			}

			System.Diagnostics.Stopwatch oClock = System.Diagnostics.Stopwatch.StartNew();
			RpcResponse oReply = oSession.Request("tools/list", "{}", nTimeoutMs);
			oClock.Stop();
			oOut.DurationMs = (int)oClock.ElapsedMilliseconds;

			if (oReply == null)
			{
				oOut.Reason = TRANSPORT_FAILED;
				return oOut;
			}
			if (oReply.IsError)
			{
				oOut.Reason = RPC_ERROR;
				oOut.RpcCode = oReply.ErrorCode;
				oOut.RpcMessage = Json.OrEmpty(oReply.ErrorMessage);
				return oOut;
			}

			oOut.ToolsJson = Json.RawProperty(oReply.ResultJson, "tools");
			oOut.Count = Json.CountArrayItems(oOut.ToolsJson);
			oOut.Ok = true;
			return oOut;
		}

		public static McpToolCall Call(McpSession oSession, string cName, string cArgumentsJson, int nTimeoutMs)
		{
			McpToolCall oOut = new McpToolCall();
			if (oSession == null)
			{
				oOut.Reason = NO_SESSION;
				return oOut;
			}
			// The name is checked before Initialized, so a bad name reports invalid_tool_name even
			// when there is no handshake yet.
			if (!IsSafeToolName(cName))
			{
				oOut.Reason = INVALID_TOOL_NAME;
				return oOut;
			}
			if (!oSession.Initialized)
			{
				oOut.Reason = NOT_INITIALIZED;
				return oOut;
			}

			System.Diagnostics.Stopwatch oClock = System.Diagnostics.Stopwatch.StartNew();
			RpcResponse oReply = oSession.Request("tools/call", ToolParams(cName, cArgumentsJson), nTimeoutMs);
			oClock.Stop();
			oOut.DurationMs = (int)oClock.ElapsedMilliseconds;

			if (oReply == null)
			{
				oOut.Reason = TRANSPORT_FAILED;
				return oOut;
			}
			if (oReply.IsError)
			{
				oOut.Reason = RPC_ERROR;
				oOut.RpcCode = oReply.ErrorCode;
				oOut.RpcMessage = Json.OrEmpty(oReply.ErrorMessage);
				return oOut;
			}

			// 'isError': true DENTRO del resultado es la herramienta quejandose de su
			// lado, no un fallo de la llamada: la llamada salio bien en los dos
			// sentidos y el contenido trae el reclamo.
			oOut.IsError = Json.RawProperty(oReply.ResultJson, "isError").Trim().ToLowerInvariant() == "true";
			oOut.ContentJson = Json.RawProperty(oReply.ResultJson, "content");
			oOut.ResultJson = Json.OrEmpty(oReply.ResultJson);
			oOut.Ok = true;
			return oOut;
		}
	}
}
