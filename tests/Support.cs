/*
 * Helpers that start built programs from the test output folder and tear them down. Programa
 * launches any program with its stderr drained and offers port helpers. Foxstack either keeps one
 * foxstack process alive and exchanges JSON-RPC lines over stdin and stdout, or, through Correr,
 * runs it once to completion. Carpeta makes a throwaway folder and writes the provider.json files
 * that foxstack loads. Every type is IDisposable, so tests wrap them in using, and processes are
 * killed and folders deleted even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// A program of this build (a stand-in, or foxstack itself) run as a process from the test output folder.
public sealed class Programa : IDisposable
{
    /// <summary>
    /// Set once by the constructor; Dispose kills and disposes it, so it must not be used
    /// afterwards.
    /// </summary>
    public Process Proceso { get; private set; }

    public Programa(string nombre, params string[] args)
    {
        // Ruta resolves the name against the test output folder, not the current directory.
        ProcessStartInfo psi = new ProcessStartInfo(Ruta(nombre));
        // ArgumentList passes each argument separately, so an argument with spaces needs no
        // quoting.
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.UseShellExecute = false;
        psi.RedirectStandardError = true;
        psi.RedirectStandardOutput = true;
        Proceso = Process.Start(psi);
        // Stderr is read and thrown away so the child never blocks writing to it.
        Proceso.ErrorDataReceived += (o, e) => { };
        Proceso.BeginErrorReadLine();
    }

    public static string Ruta(string nombre)
    {
        return Path.Combine(AppContext.BaseDirectory, nombre);
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free loopback port; the listener is then released and
    /// only the number is returned for the caller to hand to a program.
    /// </summary>
    public static int PuertoLibre()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    // Waits until something accepts connections on the port.
    public static void EsperaPuerto(int puerto)
    {
        // Polls for up to 20 seconds, every 100 ms, treating a refused connection as not ready
        // yet; a connection that succeeds is closed at once by the using.
        DateTime fin = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < fin)
        {
            try { using (TcpClient c = new TcpClient("127.0.0.1", puerto)) return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("nothing listens on " + puerto);
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree; errors, such as the process exiting between the
        // check and the kill, are swallowed so disposal never throws.
        try { if (!Proceso.HasExited) Proceso.Kill(true); } catch (Exception) { }
        Proceso.Dispose();
    }
}

// foxstack started as the README says, spoken to over its stdin and stdout.
public sealed class Foxstack : IDisposable
{
    private Process _proceso;
    /// <summary>
    /// Filled by the stdout event handler on another thread and drained by Linea;
    /// BlockingCollection lets Linea wait with a timeout.
    /// </summary>
    private System.Collections.Concurrent.BlockingCollection<string> _lineas = new System.Collections.Concurrent.BlockingCollection<string>();
    /// <summary>
    /// Collects stderr for the Stderr property, under a lock because the event is raised on another
    /// thread.
    /// </summary>
    private System.Text.StringBuilder _errores = new System.Text.StringBuilder();
    /// <summary>
    /// Last request id sent; Pide increments it before use, so ids start at 1.
    /// </summary>
    private int _id;
    /// <summary>
    /// Stdout lines that carry no id, kept in arrival order.
    /// </summary>
    public System.Collections.Generic.List<string> Avisos = new System.Collections.Generic.List<string>();

    public Foxstack(params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(Programa.Ruta("foxstack"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        _proceso = Process.Start(psi);
        // Null Data marks the end of the stream and is not queued.
        _proceso.OutputDataReceived += (o, e) => { if (e.Data != null) _lineas.Add(e.Data); };
        _proceso.ErrorDataReceived += (o, e) => { lock (_errores) _errores.AppendLine(e.Data); };
        _proceso.BeginOutputReadLine();
        _proceso.BeginErrorReadLine();
    }

    public string Stderr { get { lock (_errores) return _errores.ToString(); } }

    // Writes a line and returns the reply with the next id; other lines are kept in Avisos.
    public System.Text.Json.Nodes.JsonNode Linea(string linea)
    {
        _proceso.StandardInput.WriteLine(linea);
        while (true)
        {
            string l;
            // Each wait for a line gets 60 seconds, and a stdout line that is not JSON makes Parse
            // throw.
            if (!_lineas.TryTake(out l, 60000)) throw new TimeoutException("foxstack did not answer " + linea);
            System.Text.Json.Nodes.JsonNode r = System.Text.Json.Nodes.JsonNode.Parse(l);
            // Lines without an id are set aside and the loop keeps waiting; the first line
            // carrying any id is returned without comparing it to the id that was sent.
            if (!r.AsObject().ContainsKey("id")) { lock (Avisos) Avisos.Add(l); continue; }
            return r;
        }
    }

    public System.Text.Json.Nodes.JsonNode Pide(string metodo, string parametros = null)
    {
        _id++;
        // The parameters are inserted verbatim and must already be JSON text; for example, a first
        // call Pide("tools/list") sends {"jsonrpc":"2.0","id":1,"method":"tools/list"}.
        return Linea("{\"jsonrpc\":\"2.0\",\"id\":" + _id + ",\"method\":\"" + metodo + "\"" + (parametros == null ? "" : ",\"params\":" + parametros) + "}");
    }

    // The result of a tools/call.
    public System.Text.Json.Nodes.JsonNode Llama(string tool, string argumentos = "{}")
    {
        // The tool name goes in unescaped; argumentos is raw JSON and defaults to an empty object.
        return Pide("tools/call", "{\"name\":\"" + tool + "\",\"arguments\":" + argumentos + "}")["result"];
    }

    // The envelope of a foxstack tool (the first text content, parsed).
    public System.Text.Json.Nodes.JsonNode Sobre(string tool, string argumentos = "{}")
    {
        // The tool's first text content is itself JSON, so it is parsed a second time to reach the
        // envelope.
        return System.Text.Json.Nodes.JsonNode.Parse((string)Llama(tool, argumentos)["content"][0]["text"]);
    }

    public System.Collections.Generic.List<string> Tools()
    {
        System.Collections.Generic.List<string> nombres = new System.Collections.Generic.List<string>();
        // Keeps only the names from the tools/list result, in the order they are returned.
        foreach (System.Text.Json.Nodes.JsonNode t in Pide("tools/list")["result"]["tools"].AsArray()) nombres.Add((string)t["name"]);
        return nombres;
    }

    public void Dispose()
    {
        // Closing stdin ends foxstack's input so it can exit by itself; only if it is still
        // running after 10 seconds is its tree killed.
        try { _proceso.StandardInput.Close(); if (!_proceso.WaitForExit(10000)) _proceso.Kill(true); } catch (Exception) { }
        _proceso.Dispose();
    }

    // foxstack run once with these arguments, from a folder: its exit code, stdout and stderr.
    public static (int, string, string) Correr(string carpeta, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(Programa.Ruta("foxstack"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        // The working directory matters to verbs that read or write files relative to it, such as
        // the .mcp.json of setup-claude.
        psi.WorkingDirectory = carpeta;
        using Process p = Process.Start(psi);
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and stall the child.
        var err = p.StandardError.ReadToEndAsync();
        string salida = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, salida, err.Result);
    }
}

// A temporary folder with providers written by the test.
public sealed class Carpeta : IDisposable
{
    /// <summary>
    /// Each instance creates a new folder under the temp directory, named with a GUID written as 32
    /// hex digits.
    /// </summary>
    public string Ruta { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "foxstack-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Only a path: the folder is created by Proveedor, or by foxstack verbs such as setup.
    /// </summary>
    public string Proveedores { get { return Path.Combine(Ruta, "providers"); } }

    // The CLI of the tests, which follows the describe contract.
    public static string Democli
    {
        get
        {
            // Walks up from the test output folder to the directory holding FoxStack.slnx, then
            // points into tests/data.
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "FoxStack.slnx"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "tests", "data", "democli");
        }
    }

    // Writes <providers>/<id>/provider.json.
    public string Proveedor(string id, string json)
    {
        // CreateDirectory also creates the providers folder on first use and does nothing if the
        // folder exists; an existing provider.json is overwritten.
        string dir = Path.Combine(Proveedores, id);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "provider.json"), json);
        return dir;
    }

    public string Demo(string extra = "")
    {
        // Serialize quotes and escapes the path, while extra is spliced in raw before the closing
        // brace, so it must be JSON members that begin with a comma.
        return Proveedor("demo", "{\"id\":\"demo\",\"kind\":\"cli\",\"family\":\"stack\",\"exe\":" + System.Text.Json.JsonSerializer.Serialize(Democli) + extra + "}");
    }

    public string Hijo(string id, string instrucciones)
    {
        // Writes an mcp provider that runs ChildMcpServer; the GUID suffix gives each child a
        // distinct --name even when ids repeat.
        return Proveedor(id, "{\"id\":\"" + id + "\",\"kind\":\"mcp\",\"family\":\"stack\",\"command\":" + System.Text.Json.JsonSerializer.Serialize(Programa.Ruta("ChildMcpServer"))
            + ",\"args\":[\"--name\",\"" + id + "-" + Guid.NewGuid().ToString("N") + "\",\"--instructions\"," + System.Text.Json.JsonSerializer.Serialize(instrucciones) + "]}");
    }

    public void Dispose()
    {
        // Cleanup errors, such as a file still held open, are swallowed so disposal never throws.
        try { Directory.Delete(Ruta, true); } catch (Exception) { }
    }
}
