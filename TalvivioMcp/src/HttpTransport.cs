using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Talvivio.Mcp
{
	// =============================================================================
	// Transporte Streamable HTTP de MCP, la variante que los servidores de producto
	// cargan encima del JSON-RPC.
	//
	// Lo escrito aqui NO tiene ningun 'initialize', NO tiene 'tools/list' y NO tiene
	// un solo nombre de herramienta: habla de paquetes de complemento, de catalogos
	// y de remitos como quien habla de numeros, porque no sabe lo que son. Desde
	// afuera es un cliente MCP y punto, lo mismo que se calcula un seno sin saber si
	// la entrada es el radar o un extensometro.
	//
	// Cada solicitud es un POST a un unico endpoint. La respuesta llega en el mismo
	// HTTP y viene de tres formas distintas, y el mismo pedido responde cualquiera de
	// las tres segun como este armado el servidor:
	//   - 'application/json', una linea de JSON-RPC que se le mete al buzon y listo;
	//   - 'text/event-stream', un PUÑADO DE EVENTOS con la respuesta adentro, que
	//     tambien se le mete de a uno;
	//   - '202 Accepted' sin nada, que solo confirma una notificacion o una respuesta
	//     mandada del lado de aca: no hay linea que leer, ni HAY que leer, porque
	//     leer enseguida se cuelga esperando algo que nunca va a llegar.
	//
	// Y los eventos no siempre estan dentro de la respuesta: el servidor puede
	// mandarle al cliente un pedido suyo (listar raices) o un pedido nuestro mientras
	// la respuesta todavia no termino, y los manda POR EL MISMO CANAL, antes de la
	// respuesta final. Eso no se separa nunca del resto: al buzon entra todo igual y
	// el ciclo de McpSession decide que es respuesta y que no por el id.
	//
	// Por encima de la respuesta funciona un hilo de 'GET', abierto aparte, por donde
	// el servidor hace sus pedidos solo. Arranca recien cuando hay sesion, porque sin
	// sesion no hay con que atar el flujo; si el servidor no tiene defecto para el
	// 'GET', responde 405 y eso se calla, porque no tener flujo de vuelta NO impide
	// llamar a las herramientas, solo le cierra al servidor la puerta de arrancar
	// preguntas.
	//
	// Al final de todo, 'DELETE' con el numero de sesion: es lo que cierra la sesion
	// en el servidor. No es opcional ni se manda por las dudas: un servidor de
	// producto que recibe tandas de pruebas arma una sesion por cada 'initialize' que
	// se abre y no la vuelve a tocar, y va acumulando hasta que se cae a la mitad de
	// una tanda mas grande. Por eso 'Close()' lo manda siempre que haya sesion.
	// =============================================================================

	public class HttpTransport : ITransport
	{
		// El encabezado donde viaja el numero de sesion en cada solicitud y en cada
		// respuesta nuestra.
		public const string SESSION_HEADER = "Mcp-Session-Id";

		// La pausa entre una mirada al buzon y la siguiente mientras se espera una
		// linea. Hecho numerico de nuestro lado, no de MCP.
		private const int POLL_MS = 15;

		private string _url;
		private Dictionary<string, string> _headers;
		private ConcurrentQueue<string> _inbox;
		private string _sessionId;
		private int _timeout;
		private bool _open;
		private bool _timedOut;
		private string _lastError;
		private Task _streamTask;
		private bool _streamRunning;
		private string _pin;

		public HttpTransport(string cUrl, Dictionary<string, string> oHeaders, int nTimeoutSeconds)
		{
			_url = Json.OrEmpty(cUrl).Trim();
			_headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			_inbox = new ConcurrentQueue<string>();
			_sessionId = "";
			_timeout = nTimeoutSeconds;
			_open = false;
			_timedOut = false;
			_lastError = "";
			_streamRunning = false;
			_pin = "";

			if (oHeaders != null)
			{
				foreach (KeyValuePair<string, string> para in oHeaders)
				{
					_headers[para.Key] = para.Value;
				}
			}
		}

		public bool TimedOut
		{
			get { return _timedOut; }
		}

		public string LastError
		{
			get { return _lastError; }
		}

		public bool IsOpen
		{
			get { return _open; }
		}

		// El numero de sesion que el servidor mando con la respuesta, o cadena vacia si
		// todavia no llego ninguna. Con el se manda el 'DELETE' al cerrar el
		// transporte.
		public string SessionId
		{
			get { return _sessionId; }
		}

		public string Pin
		{
			get { return _pin; }
		}

		/// <summary>
		/// An empty or blank fingerprint clears any pin and counts as success; a malformed one
		/// returns false and leaves the current pin in place.
		/// </summary>
		public bool PinCertificate(string cFingerprintSha256)
		{
			if (string.IsNullOrWhiteSpace(cFingerprintSha256))
			{
				ReleasePin();
				_pin = "";
				return true;
			}

			if (!Http.IsSha256Fingerprint(cFingerprintSha256))
			{
				_lastError = "La huella tiene que ser un SHA-256 de 64 hexadecimales; llego una de " + Http.NormalizeFingerprint(cFingerprintSha256).Length + " (un Thumbprint es SHA-1 y tiene 40)";
				return false;
			}

			// The old pin is released before the new one is acquired, so re-pinning the same value
			// still leaves exactly one acquisition held by this transport.
			ReleasePin();
			_pin = Http.NormalizeFingerprint(cFingerprintSha256);
			Http.Acquire(_pin);
			return true;
		}

		private void ReleasePin()
		{
			if (!string.IsNullOrEmpty(_pin))
			{
				Http.Forget(_pin);
				_pin = "";
			}
		}

		// =========================================================================
		// Apertura. No abre nada de red: HTTP no tiene conexion que tirar, cada
		// pedido arma la suya. Abrir es solo dejar anotado dónde están.
		// =========================================================================
		public bool Open()
		{
			if (string.IsNullOrWhiteSpace(_url))
			{
				_lastError = "No hay URL a la que conectarse";
				return false;
			}

			try
			{
				// Only the parse matters here: the Uri constructor throws on a malformed URL, and
				// the catch turns that into LastError. No request goes out until Send.
				Uri oUri = new Uri(_url);
				if (oUri == null)
				{
					_lastError = "URL invalida: " + _url;
					return false;
				}
			}
			catch (Exception oEx)
			{
				_lastError = "URL invalida: " + oEx.Message;
				return false;
			}

			_open = true;
			return true;
		}

		// =========================================================================
		// Mandar una línea: un POST con el JSON tal cual. La respuesta puede venir
		// en el cuerpo o en una tanda de eventos, y en las dos formas se parte, se
		// lee y se mete al buzon de a uno, sin que del otro lado se sepa cual de las
		// dos fue. 202 sin nada no es un error: es la confirmación de que el
		// servidor recibio una notificacion o una respuesta, y no se responde
		// nada.
		// =========================================================================
		public bool Send(string cLine)
		{
			if (!_open)
			{
				_lastError = "El transporte no esta abierto";
				return false;
			}

			HttpReply oReply = Http.Post(_url, cLine, "application/json", BuildHeaders(), _timeout, _pin);
			// Status 0 means no HTTP reply arrived at all, so the transport's own error text is
			// kept instead of a status number.
			if (oReply.Status == 0)
			{
				_lastError = oReply.Error;
				return false;
			}

			// The session header is captured before the status checks, so an id sent with an error
			// reply is still used on the next request.
			CaptureSession(oReply);

			if (oReply.Status == 404)
			{
				// En Streamable HTTP el 404 junto con un numero de sesion descartado significa
				// exactamente "esa sesion ya no existe en el servidor, volvé a saludar" - asi lo
				// manda la spec (Una sesión terminada DEBE responder con HTTP 404 a las
				// solicitudes que llevan ese Mcp-Session-Id). Fuera del contexto de una sesion,
				// 404 sigue siendo un recurso que no existe. El numero muerto se olvida, para
				// que el nuevo 'initialize' salga sin sesion.
				_sessionId = "";
				_lastError = "La sesion ya no existe en el servidor: hay que volver a saludar (initialize)";
				return false;
			}

			if (oReply.Status >= 400)
			{
				_lastError = "El servidor respondio " + oReply.Status;
				return false;
			}

			// A 202 or any other empty body puts nothing in the inbox. The caller then waits on
			// ReadLine until its own timeout for anything that arrives later.
			if (!string.IsNullOrWhiteSpace(oReply.Body))
			{
				Ingest(oReply.Body);
			}

			return true;
		}

		// =========================================================================
		// Leer una línea: lo mas viejo que haya caido por el buzon, o se espera
		// hasta el tope que se pida.
		// =========================================================================
		public string ReadLine(int nTimeoutMs)
		{
			_timedOut = false;
			string cLine = null;

			// A line already queued comes back at once, even when the timeout is zero or negative.
			if (_inbox.TryDequeue(out cLine))
			{
				return cLine;
			}

			// With the 15 ms poll step, a 250 ms timeout takes about 16 or 17 checks, and a line
			// can wait up to 15 ms after it arrives.
			DateTime dEnd = DateTime.Now.AddMilliseconds(nTimeoutMs);
			while (DateTime.Now < dEnd)
			{
				Thread.Sleep(POLL_MS);
				if (_inbox.TryDequeue(out cLine))
				{
					return cLine;
				}
				// Close during a wait returns null without setting TimedOut, which is how a reader
				// tells a closed transport from an empty poll.
				if (!_open)
				{
					return null;
				}
			}

			_timedOut = true;
			return null;
		}

		// =========================================================================
		// Cerrar: desarmar el hilo, mandar el 'DELETE' y soltar la huella. Es lo
		// que cierra la sesion en el servidor (ver el resumen de arriba: sin esto,
		// un servidor de producto acumula sesiones hasta caerse en una tanda de
		// pruebas un poco mas larga), asi que se lo manda siempre que haya
		// numero de sesion.
		// =========================================================================
		public void Close()
		{
			// The flags drop before the DELETE, so StreamLoop stops after its current line and
			// ReadLine stops waiting.
			_streamRunning = false;
			_open = false;
			try
			{
				if (!string.IsNullOrEmpty(_sessionId))
				{
					// The DELETE goes out while the pin is still held, since ReleasePin only runs
					// at the end.
					Http.Delete(_url, BuildHeaders(), 5, _pin);
				}
			}
			catch (Exception) { }
			try
			{
				if (_streamTask != null)
				{
					// The wait is capped at 2 s because StreamLoop can be blocked inside ReadLine
					// until the server sends something.
					_streamTask.Wait(2000);
					_streamTask = null;
				}
			}
			catch (Exception) { }
			ReleasePin();
		}

		// =========================================================================
		// El flujo de vuelta de MCP: un GET a la misma URL y ahi se queda el
		// servidor mandando eventos cuando tiene algo que preguntarle al cliente.
		// Es opcional en la especificacion, y tenerlo cortado no impide llamar a
		// las herramientas: sirve para que el servidor pueda hacer sus pedidos
		// solo, sin necesidad de que el cliente le pruebe la puerta cada tanto.
		//
		// Arranca recien cuando hay sesion, porque sin sesion no hay con qué atar
		// el flujo. Si el servidor no tiene defecto para el GET contesta 405 y se
		// lo toma como que no tiene flujo de vuelta, que no es un error del lado
		// de aca.
		// =========================================================================
		public bool OpenReturnStream()
		{
			// This repeats no work while a stream runs. After StreamLoop ends, the flag is false
			// again and a later call opens a new GET.
			if (_streamRunning)
			{
				return true;
			}

			if (string.IsNullOrEmpty(_sessionId))
			{
				_lastError = "El flujo de vuelta necesita una sesion: saluda primero";
				return false;
			}

			_streamRunning = true;
			_streamTask = Task.Run(() => StreamLoop());
			return true;
		}

		private void StreamLoop()
		{
			try
			{
				Stream oStream = Http.OpenEventStream(_url, BuildHeaders(), _timeout, _pin);
				// A null stream covers the 405 case described above, so the flag resets quietly
				// and LastError stays as it was.
				if (oStream == null)
				{
					_streamRunning = false;
					return;
				}
				StreamReader oReader = new StreamReader(oStream, Encoding.UTF8);
				string cLine;
				StringBuilder cEvent = new StringBuilder();
				while (_streamRunning)
				{
					cLine = oReader.ReadLine();
					if (cLine == null)
					{
						break;
					}
					if (cLine.Length == 0)
					{
						// La linea en blanco cierra el evento, y solo entonces lo que se
						// acumulo es un mensaje entero.
						if (cEvent.Length > 0)
						{
							Ingest(cEvent.ToString());
							cEvent.Clear();
						}
						continue;
					}
					if (cLine.StartsWith(":"))
					{
						// Comentario del protocolo (': ping' y parecidos): no es lo que
						// le dijeron, y meterselo al cliente MCP como si lo fuera no
						// saldria bien.
						continue;
					}
					if (cLine.StartsWith("data:"))
					{
						// Several data: lines in one event are joined with \n, so "data: a" and
						// "data: b" become "a\nb".
						if (cEvent.Length > 0)
						{
							cEvent.Append("\n");
						}
						cEvent.Append(FieldValue(cLine, 5));
					}
					// Los demas campos del evento (event:, id:, retry:) no cargan nada
					// que el cliente MCP necesite: MCP no discrimina eventos, el tipo de
					// mensaje va adentro del mensaje.
				}
				// The reader is disposed only on a normal exit. If an exception is thrown, it is
				// left for collection.
				oReader.Dispose();
			}
			catch (Exception oEx)
			{
				_lastError = Http.Describe(oEx);
			}
			_streamRunning = false;
		}

		// =========================================================================
		// Recibir lo que trajo una respuesta, en cualquiera de sus dos formas. Quien
		// lee el buzon no se entera de cual de las dos fue: para eso estan los ids,
		// y eso se resuelve mas arriba.
		// =========================================================================
		private void Ingest(string cBody)
		{
			string t = cBody.Trim();
			if (t.Length == 0)
			{
				return;
			}
			// A batch array is queued as one line and is not split into its parts.
			if (t[0] == '{' || t[0] == '[')
			{
				// El cuerpo arranca como un objeto o un arreglo de JSON, y ninguna linea
				// de un evento SSE puede arrancar asi (toda empieza con 'data:'). Entrar
				// aca quiere decir que llego entero, y se mete tal cual.
				_inbox.Enqueue(t);
				return;
			}

			StringBuilder oEvent = new StringBuilder();
			// The data: lines of one event are joined into one message, and a blank line closes
			// the event, so each event of the body reaches the inbox on its own.
			foreach (string cRawLine in t.Split('\n'))
			{
				string cLine = cRawLine.TrimEnd('\r');
				if (cLine.Length == 0 && oEvent.Length > 0)
				{
					_inbox.Enqueue(oEvent.ToString());
					oEvent.Clear();
				}
				if (cLine.StartsWith("data:"))
				{
					if (oEvent.Length > 0)
					{
						oEvent.Append("\n");
					}
					oEvent.Append(FieldValue(cLine, 5));
				}
			}
			if (oEvent.Length > 0)
			{
				_inbox.Enqueue(oEvent.ToString());
			}
		}

		// =========================================================================
		// El numero de sesion viaja en un encabezado de todas las respuestas, y a
		// partir del que llega ahi mandamos ese mismo en cada pedido que sigue.
		// =========================================================================
		private void CaptureSession(HttpReply oReply)
		{
			if (oReply.Headers == null)
			{
				return;
			}
			string cSession = null;
			// A missing or blank header never clears a known session, so only a new non-empty id
			// replaces it.
			if (oReply.Headers.TryGetValue(SESSION_HEADER, out cSession) && !string.IsNullOrWhiteSpace(cSession))
			{
				_sessionId = cSession.Trim();
			}
		}

		private Dictionary<string, string> BuildHeaders()
		{
			Dictionary<string, string> oMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (KeyValuePair<string, string> para in _headers)
			{
				oMap[para.Key] = para.Value;
			}
			// Accept and the session id are set last, so they override any value with the same
			// name in the caller's headers.
			oMap["Accept"] = "application/json, text/event-stream";
			if (!string.IsNullOrEmpty(_sessionId))
			{
				oMap[SESSION_HEADER] = _sessionId;
			}
			return oMap;
		}

		private static string FieldValue(string cLine, int nPrefix)
		{
			// The prefix length is 5 for "data:". Only one leading space is removed, as SSE does,
			// so "data:  x" gives " x".
			string cValue = cLine.Substring(nPrefix);
			if (cValue.StartsWith(" "))
			{
				cValue = cValue.Substring(1);
			}
			return cValue;
		}
	}
}
