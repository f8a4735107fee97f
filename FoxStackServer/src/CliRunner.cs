// ============================================================================
// FoxStack.Server / CliRunner.cs
// ============================================================================
// Ejecuta un CLI con sus argumentos y separa stdout / stderr / código de salida.
//
// Si el CLI se pasa del plazo, se mata su árbol de procesos y el resultado
// queda marcado como TimedOut.
// ============================================================================

using System;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FoxStack.Server
{
  public class CliResult
  {
    public bool Success { get; set; }
    public int ExitCode { get; set; }
    public string Stdout { get; set; }
    public string Stderr { get; set; }
    public bool TimedOut { get; set; }

    /// <summary>El stdout parseado como json, si lo era.</summary>
    public JsonNode ParsedJson { get; set; }

    // El CLI y el plazo con que se ejecutó, para poder nombrarlos en el diagnóstico.
    public string Executable { get; set; }
    public int TimeoutSeconds { get; set; }

    public CliResult()
    {
      Success = false;
      ExitCode = -1;
      Stdout = ""; Stderr = "";
      TimedOut = false;
    }
  }

  public static class CliRunner
  {
    /// <summary>
    /// Ejecuta exe con los argumentos y espera como mucho <c>segundos</c>. Sin ventana
    /// ni shell; stdout y stderr se leen en UTF-8.
    /// </summary>
    public static CliResult Run(string exe, string argumentos, int segundos)
    {
      // Executable and timeout are set before any early return, so every result can name them in a
      // diagnostic.
      CliResult r = new CliResult();
      r.Executable = exe;
      r.TimeoutSeconds = segundos;
      if (string.IsNullOrWhiteSpace(exe))
      {
        r.Stderr = "There is no path for the executable.";
        return r;
      }

      try
      {
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = exe;
        psi.Arguments = argumentos ?? "";
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.StandardOutputEncoding = new UTF8Encoding(false);
        psi.StandardErrorEncoding = new UTF8Encoding(false);

        // Disposed when the try ends, so its handle and pipes do not wait for the finalizer; the
        // readers of a redirected stream are closed apart, as Process leaves them to their user.
        using Process proceso = new Process();
        proceso.StartInfo = psi;
        proceso.Start();
        using System.IO.StreamReader salida = proceso.StandardOutput, errores = proceso.StandardError;

        // Los dos flujos se leen a la vez: así ninguno llena su búfer y bloquea al CLI.
        Task<string> lecturaOut = proceso.StandardOutput.ReadToEndAsync();
        Task<string> lecturaErr = proceso.StandardError.ReadToEndAsync();

        // After a timeout ExitCode stays at -1 and Success at false.
        bool aTiempo = proceso.WaitForExit(segundos * 1000);
        if (!aTiempo)
        {
          r.TimedOut = true;
          // Kill(true) kills the whole process tree. That closes the pipes, so the reads below can
          // finish instead of waiting on a grandchild.
          try { proceso.Kill(true); }
          catch (Exception) { }
        }
        else
        {
          r.ExitCode = proceso.ExitCode;
          r.Success = proceso.ExitCode == 0;
        }

        // After a timeout this is whatever the CLI wrote before it was killed.
        r.Stdout = lecturaOut.GetAwaiter().GetResult() ?? "";
        r.Stderr = lecturaErr.GetAwaiter().GetResult() ?? "";
      }
      catch (Exception ex)
      {
        r.Stderr = "Could not run '" + exe + "': " + ex.Message;
      }

      // Parsing is tried even after a timeout or a failed exit. A caller must check TimedOut and
      // Success, not only ParsedJson.
      if (!string.IsNullOrWhiteSpace(r.Stdout))
        r.ParsedJson = Json.Parsear(r.Stdout);
      return r;
    }

    // Entre comillas para la línea de comandos: las comillas de dentro se doblan, y
    // las barras que van delante de una comilla o al final también, para que no la escapen.
    public static string Citar(string valor)
    {
      if (valor == null) return "\"\"";
      // Backslashes before a quote are doubled and the quote doubled: a\"b becomes a\\""b.
      string texto = Regex.Replace(valor, @"(\\*)""", "$1$1\"\"");
      // Trailing backslashes are doubled so they don't escape the closing quote: C:\dir\ becomes
      // "C:\dir\\".
      texto = Regex.Replace(texto, @"(\\+)$", "$1$1");
      return "\"" + texto + "\"";
    }
  }
}
