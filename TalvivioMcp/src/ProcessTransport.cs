using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Talvivio.Mcp
{
	// =============================================================================
	// Transporte stdio: un proceso hijo que habla MCP por su entrada y su salida
	// estandar, una linea por mensaje. Lo que el hijo escribe en stderr va al
	// stderr de este proceso, que es el unico lado por donde puede hablar sin
	// pisar el protocolo.
	// =============================================================================
	public class ProcessTransport : ITransport
	{
		private string _command;
		private List<string> _args;
		private Dictionary<string, string> _env;
		private Process _process;
		private BlockingCollection<string> _inbox;
		private bool _open;
		private bool _timedOut;
		private string _lastError;

		public ProcessTransport(string cCommand, IEnumerable<string> oArgs, IDictionary<string, string> oEnv)
		{
			_command = Json.OrEmpty(cCommand);
			_args = new List<string>();
			_env = new Dictionary<string, string>();
			_open = false;
			_timedOut = false;
			_lastError = "";
			if (oArgs != null)
			{
				_args.AddRange(oArgs);
			}
			if (oEnv != null)
			{
				foreach (KeyValuePair<string, string> para in oEnv)
				{
					_env[para.Key] = para.Value;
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

		public bool Open()
		{
			try
			{
				ProcessStartInfo oInfo = new ProcessStartInfo(_command);
				foreach (string cArg in _args)
				{
					oInfo.ArgumentList.Add(cArg);
				}
				foreach (KeyValuePair<string, string> para in _env)
				{
					oInfo.Environment[para.Key] = para.Value;
				}
				oInfo.UseShellExecute = false;
				oInfo.RedirectStandardInput = true;
				oInfo.RedirectStandardOutput = true;
				oInfo.RedirectStandardError = false;
				oInfo.StandardInputEncoding = new UTF8Encoding(false);
				oInfo.StandardOutputEncoding = new UTF8Encoding(false);
				_process = Process.Start(oInfo);
			}
			catch (Exception oEx)
			{
				_lastError = "No se pudo arrancar '" + _command + "': " + oEx.Message;
				return false;
			}
			_inbox = new BlockingCollection<string>();
			_open = true;
			Process oProcess = _process;
			BlockingCollection<string> oInbox = _inbox;
			Task.Run(() => ReadLoop(oProcess, oInbox));
			return true;
		}

		// Lee la salida del hijo hasta que la cierra: entonces el canal queda
		// cerrado y LastError dice con que codigo termino.
		private void ReadLoop(Process oProcess, BlockingCollection<string> oInbox)
		{
			try
			{
				string cLine = oProcess.StandardOutput.ReadLine();
				while (cLine != null)
				{
					oInbox.Add(cLine);
					cLine = oProcess.StandardOutput.ReadLine();
				}
			}
			catch (Exception) { }
			string cMotivo = "El proceso cerro su salida";
			try
			{
				if (oProcess.WaitForExit(2000))
				{
					cMotivo = "El proceso termino con el codigo " + oProcess.ExitCode;
				}
			}
			catch (Exception) { }
			// Un Close previo ya dejo su motivo: este no lo pisa.
			if (_open)
			{
				_lastError = cMotivo;
			}
			_open = false;
			oInbox.CompleteAdding();
		}

		public bool Send(string cLine)
		{
			if (!_open)
			{
				_lastError = "El transporte no esta abierto";
				return false;
			}
			try
			{
				_process.StandardInput.WriteLine(cLine);
				_process.StandardInput.Flush();
				return true;
			}
			catch (Exception oEx)
			{
				_lastError = "No se pudo escribir al proceso: " + oEx.Message;
				return false;
			}
		}

		public string ReadLine(int nTimeoutMs)
		{
			_timedOut = false;
			if (_inbox == null)
			{
				return null;
			}
			string cLine;
			try
			{
				if (_inbox.TryTake(out cLine, Math.Max(nTimeoutMs, 0)))
				{
					return cLine;
				}
			}
			catch (InvalidOperationException)
			{
				return null;
			}
			// Sin linea: o se vencio la espera, o el hijo ya cerro su salida.
			if (_inbox.IsCompleted)
			{
				return null;
			}
			_timedOut = true;
			return null;
		}

		// Cierra la entrada del hijo, le da un momento para terminar solo y, si
		// no termina, lo mata con todo su arbol.
		public void Close()
		{
			_open = false;
			Process oProcess = _process;
			if (oProcess == null)
			{
				return;
			}
			try
			{
				oProcess.StandardInput.Close();
			}
			catch (Exception) { }
			try
			{
				if (!oProcess.WaitForExit(1000))
				{
					oProcess.Kill(true);
				}
			}
			catch (Exception) { }
		}
	}
}
