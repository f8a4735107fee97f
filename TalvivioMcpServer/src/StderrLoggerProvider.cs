/*
 * Logging provider whose loggers write each entry as one line, tagged with a four-letter level and
 * the category, to standard error rather than standard output.
 */
namespace Talvivio.Mcp.Server;
using System;
using Microsoft.Extensions.Logging;

public class StderrLoggerProvider : ILoggerProvider, IDisposable {
	public ILogger CreateLogger(string categoria) => new StderrLogger(categoria);
	public void Dispose() {
	}
}

public class StderrLogger : ILogger {
	private string _categoria;
	public StderrLogger(string categoria) {
		_categoria = categoria;
	}
	/// <summary>
	/// Every level passes, so no filtering happens here.
	/// </summary>
	public bool IsEnabled(LogLevel nivel) => true;
	public IDisposable? BeginScope<TState>(TState estado) where TState : notnull => null;
	public void Log<TState>(LogLevel nivel, EventId eventId, TState estado, Exception? excepcion, Func<TState, Exception?, string>? formateador) {
		// Without a formatter there is no text to build, so the whole entry, exception included,
		// is dropped.
		if (formateador == null) {
			return;
		}
		string texto = formateador(estado, excepcion);
		string etiqueta = NombreNivel(nivel);
		Console.Error.WriteLine($"[{etiqueta}] {_categoria}: {texto}");
		if (excepcion != null) {
			Console.Error.WriteLine(excepcion.ToString());
		}
	}
	private string NombreNivel(LogLevel nivel) {
		switch (nivel) {
			case LogLevel.Trace: {
				return "TRCE";
			}
			case LogLevel.Debug: {
				return "DBUG";
			}
			case LogLevel.Information: {
				return "INFO";
			}
			case LogLevel.Warning: {
				return "WARN";
			}
			case LogLevel.Error: {
				return "ERRO";
			}
			case LogLevel.Critical: {
				return "CRIT";
			}
			// LogLevel.None and any value outside the enum both get NONE.
			default: {
				return "NONE";
			}
		}
	}
}
