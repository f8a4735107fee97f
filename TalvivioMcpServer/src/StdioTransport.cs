/*
 * Runs the server over line-delimited text, reading from stdin and writing to stdout unless a
 * reader and writer are both supplied. Each input line goes to McpServer.ProcessLineAsync in its
 * own task, and each non-empty reply is written as one line. The server can also push messages
 * through an outbound delegate that is attached only for the run. A one-slot semaphore serializes
 * all writes and the final flush. When input ends or is cancelled, shutdown waits up to
 * SEGUNDOS_DE_CIERRE seconds for tracked tasks, then flushes and marks the output closed so later
 * writes are dropped.
 */
namespace Talvivio.Mcp.Server;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

public class StdioTransport {
	public const int SEGUNDOS_DE_CIERRE = 30;
	private McpServer _server;
	private ILogger _log;
	/// <summary>
	/// One-slot gate held by every write and by the final flush, so lines from concurrent tasks
	/// never interleave.
	/// </summary>
	private SemaphoreSlim _escritura;
	/// <summary>
	/// Reply and push tasks, guarded by _candado and drained at shutdown.
	/// </summary>
	private List<Task> _enVuelo;
	private object _candado;
	private System.IO.TextReader _entradaFija;
	private System.IO.TextWriter _salidaFija;
	private bool _cerrado;
	private McpOutbound _salida;
	public StdioTransport(McpServer servidor) : this(servidor, null) {
	}
	public StdioTransport(McpServer servidor, ILogger log) : this(servidor, log, null, null) {
	}
	/// <summary>
	/// The given reader and writer are used only if both are non-null; otherwise RunAsync opens the
	/// console streams.
	/// </summary>
	public StdioTransport(McpServer servidor, ILogger log, System.IO.TextReader entrada, System.IO.TextWriter salida) {
		if (servidor == null) {
			throw new ArgumentNullException("servidor");
		}
		_server = servidor;
		_log = log ?? NullLogger.Instance;
		_escritura = new SemaphoreSlim(1, 1);
		_enVuelo = new List<Task>();
		_candado = new object();
		_entradaFija = entrada;
		_salidaFija = salida;
		_cerrado = false;
	}
	public async Task RunAsync(CancellationToken ct) {
		_log.LogInformation("MCP server '{0}' starting (stdio transport)", _server.Info.Name);
		System.IO.TextReader entrada;
		System.IO.TextWriter salida;
		if (_entradaFija != null && _salidaFija != null) {
			entrada = _entradaFija;
			salida = _salidaFija;
		} else {
			// UTF-8 without a byte-order mark, so no BOM precedes the first message; AutoFlush
			// sends each line as soon as it is written.
			Encoding utf8SinBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
			entrada = new System.IO.StreamReader(System.Console.OpenStandardInput(), utf8SinBom);
			System.IO.StreamWriter enConsola = new System.IO.StreamWriter(System.Console.OpenStandardOutput(), utf8SinBom);
			enConsola.AutoFlush = true;
			salida = enConsola;
		}
		_salida = mensaje => EmitirAsync(mensaje, salida);
		_server.AttachOutbound(_salida);
		try {
			// WaitAsync(ct) makes cancellation end the wait for a line; the resulting exception
			// leaves RunAsync after the finally block has run.
			string linea = await entrada.ReadLineAsync().WaitAsync(ct);
			while (linea != null) {
				if (ct.IsCancellationRequested) {
					break;
				}
				// The line is not awaited, so later lines are read while earlier replies are still
				// running, and replies may go out in a different order from requests.
				Task tarea = ProcesarAsync(linea, salida, ct);
				if (tarea == null) {
					_log.LogError("ProcesarAsync returned NULL");
				} else {
					Anotar(tarea);
				}
				linea = await entrada.ReadLineAsync().WaitAsync(ct);
			}
		} finally {
			_server.DetachOutbound(_salida);
			await CerrarAsync(salida);
		}
		_log.LogInformation("Stdio transport finished");
	}
	private void Anotar(Task tarea) {
		lock (_candado) {
			_enVuelo.Add(tarea);
			// Pruning starts only above 16 entries: the 17th add removes the finished tasks, but
			// unfinished ones stay, so the list can still grow.
			if (_enVuelo.Count > 16) {
				_enVuelo.RemoveAll(t => t.IsCompleted);
			}
		}
	}
	private async Task CerrarAsync(System.IO.TextWriter salida) {
		Task[] pendientes;
		lock (_candado) {
			// Snapshot taken under the lock; tasks added after it are not waited for.
			pendientes = _enVuelo.ToArray();
			_enVuelo.Clear();
		}
		if (pendientes.Length != 0) {
			try {
				Task todas = Task.WhenAll(pendientes);
				// Waits at most SEGUNDOS_DE_CIERRE seconds; replies still running after that are
				// abandoned, not cancelled.
				Task temporizador = Task.Delay(TimeSpan.FromSeconds(SEGUNDOS_DE_CIERRE));
				Task quien = await Task.WhenAny(todas, temporizador);
				if (quien != todas) {
					_log.LogWarning("Shutting down with {0} response(s) still in flight after {1} s", pendientes.Length, SEGUNDOS_DE_CIERRE);
				}
			} catch (Exception e) {
				_log.LogError("Failed waiting for the in-flight responses: {0}", e.Message);
			}
		}
		try {
			// Holding the gate means no write is half done when the output is flushed and marked
			// closed.
			await _escritura.WaitAsync();
			try {
				await salida.FlushAsync();
				_cerrado = true;
			} finally {
				_escritura.Release();
			}
		} catch (Exception e) {
			_log.LogError("Failed closing the output: {0}", e.Message);
		}
	}
	private async Task ProcesarAsync(string linea, System.IO.TextWriter salida, CancellationToken ct) {
		// Returns control to the read loop at once, so the server's work runs off the reader's
		// path.
		await Task.Yield();
		string respuesta = null;
		try {
			respuesta = await _server.ProcessLineAsync(linea, ct);
		} catch (OperationCanceledException) {
			respuesta = null;
		} catch (Exception e) {
			_log.LogError("Unhandled exception processing a line: {0}", e.Message);
			respuesta = null;
		}
		if (string.IsNullOrEmpty(respuesta)) {
			return;
		}
		// Unlike pushed messages, this wait honours ct, so a cancelled run can drop a finished
		// reply.
		await _escritura.WaitAsync(ct);
		try {
			// Checked under the gate so that nothing is written after the final flush.
			if (_cerrado) {
				return;
			}
			await salida.WriteLineAsync(respuesta);
		} finally {
			_escritura.Release();
		}
	}
	/// <summary>
	/// Pushed messages are tracked like replies, so shutdown waits for them too.
	/// </summary>
	private Task EmitirAsync(string mensaje, System.IO.TextWriter salida) {
		Task tarea = EscribirSueltoAsync(mensaje, salida);
		Anotar(tarea);
		return tarea;
	}
	private async Task EscribirSueltoAsync(string mensaje, System.IO.TextWriter salida) {
		if (string.IsNullOrEmpty(mensaje)) {
			return;
		}
		try {
			await _escritura.WaitAsync();
			try {
				if (_cerrado) {
					_log.LogDebug("Message dropped: the transport is already closed");
					return;
				}
				await salida.WriteLineAsync(mensaje);
			} finally {
				_escritura.Release();
			}
		} catch (Exception e) {
			_log.LogWarning("Failed sending a server message: {0}", e.Message);
		}
	}
}
