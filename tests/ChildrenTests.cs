/*
 * Tests for starting child MCP servers through McpChildren, publishing their tools on a parent
 * McpServer, reading their resources and relaunching them after they die. Each test starts its
 * children with Arranca and closes them in a finally block, so no child outlives the test. Calls
 * go through the parent as raw JSON-RPC lines, the same path a client would take. MataPorNombre
 * and Espera are shared with ServidorTests, which kills a child inside a running server the same
 * way.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;
using Xunit;

// Talvivio.Mcp.Server: child MCP servers through McpChildren, published on a parent McpServer.
public class ChildrenTests
{
    /// <summary>
    /// Blocks on StartAsync, so every child has greeted or been rejected before the test looks at
    /// Alive and Rejected. The greet timeout of 5000 ms bounds how long a silent child such as
    /// /bin/sleep holds up the start.
    /// </summary>
    private static McpChildren Arranca(params McpChildSpec[] specs)
    {
        McpChildOptions opciones = new McpChildOptions();
        opciones.GreetTimeoutMs = 5000;
        opciones.CallTimeoutMs = 10000;
        // Specs are resolved against the test output folder, which is how the bare command
        // "ChildMcpServer" can be found.
        return McpChildren.StartAsync(McpChildConfig.FromEntries(specs, AppContext.BaseDirectory), opciones).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The name is passed as an argument so that it appears in the child's command line, where
    /// MataPorNombre looks for it. Callers make it unique with a Guid so only this test's child is
    /// killed.
    /// </summary>
    private static McpChildSpec Hijo(string alias, string nombre)
    {
        McpChildSpec spec = new McpChildSpec(alias, "ChildMcpServer");
        spec.Args.AddRange(new[] { "--name", nombre, "--instructions", "Use echo." });
        return spec;
    }

    /// <summary>
    /// Tool and arguments are spliced in unescaped, so argumentos must already be JSON text and the
    /// tool name must hold no quote. A reply that carries "error" instead of "result" yields null
    /// here.
    /// </summary>
    private static JsonNode Llama(McpServer padre, string tool, string argumentos)
    {
        string linea = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\",\"arguments\":" + argumentos + "}}";
        return JsonNode.Parse(padre.ProcessLineAsync(linea, CancellationToken.None).GetAwaiter().GetResult())["result"];
    }

    [Fact]
    public void UnHijoSePublicaSeLlamaYSeLeenSusRecursos()
    {
        McpChildren hijos = Arranca(Hijo("uno", "hijo-" + Guid.NewGuid().ToString("N")));
        try
        {
            Assert.Empty(hijos.Rejected);
            // Exactly one child is alive and nothing is rejected, so the spec started cleanly.
            McpChild hijo = Assert.Single(hijos.Alive);
            Assert.Equal("Use echo.", hijo.Instructions);
            Assert.Contains("stub://notes", hijo.Resources);
            Assert.Null(hijo.ResourcesProblem);

            McpServer padre = new McpServer(new McpServerInfo("padre"));
            hijos.Publish(padre);
            Assert.Equal(1, hijo.Published);
            Assert.NotNull(padre.FindTool("uno__echo"));

            JsonNode r = Llama(padre, "uno__echo", "{\"text\":\"hola\"}");
            Assert.Contains("says: hola", r["content"][0]["text"].ToString());

            // The read goes through McpChildren with the parent passed in, and the result reports
            // Ok together with a Reason used as the failure message.
            McpChildResourceRead leido = hijos.ReadResourceAsync(hijo, "stub://notes", padre).GetAwaiter().GetResult();
            Assert.True(leido.Ok, leido.Reason);
            Assert.Contains("These are the notes", leido.FirstText());
        }
        finally { hijos.Close(); }
    }

    [Fact]
    public void LosHijosQueNoArrancanSeRechazanConSuCodigo()
    {
        // This command runs but never speaks MCP, so it can only be rejected once the 5000 ms
        // greet timeout passes.
        McpChildSpec callado = new McpChildSpec("callado", "/bin/sleep");
        callado.Args.Add("30");
        // Three children fail in three different ways: a command that cannot be found, an alias
        // with an uppercase letter and an underscore, and a process that never greets.
        McpChildren hijos = Arranca(new McpChildSpec("falta", "no-existe-este-programa"), new McpChildSpec("Mal_Alias", "ChildMcpServer"), callado);
        try
        {
            Assert.Empty(hijos.Alive);
            Assert.Equal(McpChildRejection.COMMAND_NOT_FOUND, hijos.Rejected.Single(r => r.Alias == "falta").Code);
            Assert.Equal(McpChildRejection.INVALID_SPEC, hijos.Rejected.Single(r => r.Alias == "Mal_Alias").Code);
            Assert.Equal(McpChildRejection.NO_GREETING, hijos.Rejected.Single(r => r.Alias == "callado").Code);
        }
        finally { hijos.Close(); }
        // Alias rules as shown: a hyphen and digits after a letter are accepted, a leading digit
        // is rejected, and so are 17 letters.
        Assert.True(McpChildToolName.AliasIsValid("a-1"));
        Assert.False(McpChildToolName.AliasIsValid("1a"));
        Assert.False(McpChildToolName.AliasIsValid("abcdefghijklmnopq"));
    }

    [Fact]
    public void UnHijoMuertoSeRelanzaEnLaSiguienteLlamada()
    {
        string nombre = "hijo-" + Guid.NewGuid().ToString("N");
        McpChildren hijos = Arranca(Hijo("dos", nombre));
        try
        {
            McpServer padre = new McpServer(new McpServerInfo("padre"));
            hijos.Publish(padre);
            // Watch is what lets the parent notice the child's death, so the status below can turn
            // to not alive without a call being made.
            hijos.Watch(padre);
            Assert.Contains("says: antes", Llama(padre, "dos__echo", "{\"text\":\"antes\"}").ToJsonString());

            // From here on the parent must treat the child as down but still keep its tool
            // published.
            MataPorNombre(nombre);
            // Polls for up to 10 s, because the death is seen asynchronously after the kill.
            McpChildStatus caido = Espera(() => hijos.Status().Single(), e => !e.Alive);
            Assert.True(caido.RelaunchOnNextCall);
            Assert.False(string.IsNullOrEmpty(caido.Reason));
            Assert.NotNull(padre.FindTool("dos__echo"));

            // This call finds the child dead and relaunches it first, so it returns the echo and
            // not an error, and the status is alive again.
            JsonNode r = Llama(padre, "dos__echo", "{\"text\":\"despues\"}");
            Assert.False((bool)r["isError"]);
            Assert.Contains("says: despues", r.ToJsonString());
            Assert.True(hijos.Status().Single().Alive);
        }
        finally { hijos.Close(); }
    }

    // Kills the stand-in child whose command line carries this name.
    internal static void MataPorNombre(string nombre)
    {
        // Only works where /proc exists: every numeric directory is a process id, and its cmdline
        // file holds that process's arguments.
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
            try
            {
                // Processes can exit, or be unreadable, between listing /proc and reading or
                // killing them; those errors are swallowed so the scan goes on.
                if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(nombre))
                    System.Diagnostics.Process.GetProcessById(pid).Kill();
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Reads a value every 100 ms until listo accepts it or 10 s pass. It returns the last value
    /// even when time ran out, so the caller's assertion shows what was actually seen.
    /// </summary>
    internal static T Espera<T>(Func<T> leer, Func<T, bool> listo)
    {
        DateTime fin = DateTime.UtcNow.AddSeconds(10);
        T valor = leer();
        while (!listo(valor) && DateTime.UtcNow < fin)
        {
            Thread.Sleep(100);
            valor = leer();
        }
        return valor;
    }
}
