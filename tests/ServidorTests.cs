/*
 * Tests for the foxstack server as a separate process driven over stdio by the Foxstack helper,
 * with a temporary Carpeta holding the provider definitions it loads. They cover the protocol
 * basics and its error codes, stack_info and stack_call, CLI providers with their envelopes and
 * options, gated execution, the evaluation mark, MCP child providers including a nested foxstack,
 * resources, prompts, form and class creation through vfp2text, reloading of the watched folder,
 * and the --family, --only and --exclude filters. Most assertions read the envelope that fx.Sobre
 * returns for a tool call.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;
using Xunit;

// foxstack: every job of the server, foxstack started as a process and spoken to over stdio.
public class ServidorTests
{
    private const string INIT = "{\"protocolVersion\":\"2025-06-18\",\"capabilities\":{},\"clientInfo\":{\"name\":\"tests\",\"version\":\"1\"}}";

    /// <summary>
    /// JSON-encodes a string so paths with backslashes or quotes stay valid inside the hand-built
    /// JSON.
    /// </summary>
    private static string Q(string texto) { return JsonSerializer.Serialize(texto); }

    /// <summary>
    /// Searches the "stack" and "vfp" lists and "noFamily" when present; First throws when no
    /// provider has the id, which fails the test.
    /// </summary>
    private static JsonNode Proveedor(Foxstack fx, string id)
    {
        JsonNode info = fx.Sobre("stack_info")["data"]["providers"];
        return info["stack"].AsArray().Concat(info["vfp"].AsArray()).Concat(info["noFamily"]?.AsArray() ?? new JsonArray()).First(p => (string)p["id"] == id);
    }

    [Fact]
    public void ElSaludoPingYLosErroresDelProtocolo()
    {
        using Carpeta c = new Carpeta();
        c.Demo();
        using Foxstack fx = new Foxstack("--providers", c.Proveedores);
        JsonNode r = fx.Pide("initialize", INIT)["result"];
        Assert.Equal("foxstack", (string)r["serverInfo"]["name"]);
        Assert.Equal("1.2.0", (string)r["serverInfo"]["version"]);
        Assert.True((bool)r["capabilities"]["tools"]["listChanged"]);
        Assert.NotNull(r["capabilities"]["prompts"]);
        Assert.Contains("stack_info", (string)r["instructions"]);
        Assert.NotNull(fx.Pide("ping")["result"]);
        // An unhandled method gives -32601, a line that is not JSON gives -32700, and a JSON array
        // gives -32600 with a null id because no request id could be read.
        Assert.Equal(-32601, (int)fx.Pide("resources/subscribe")["error"]["code"]);
        Assert.Equal(-32700, (int)fx.Linea("this is not json")["error"]["code"]);
        JsonNode arreglo = fx.Linea("[1,2]");
        Assert.Equal(-32600, (int)arreglo["error"]["code"]);
        Assert.Null(arreglo["id"]);
    }

    // Ctrl+C cancels the token foxstack hands to its stdio transport: it ends even while no line comes.
    [Fact]
    public async Task ElTransporteTerminaAlCancelarAunqueNoLleguenLineas()
    {
        // The writer end is kept open but never written to, so the reader blocks instead of seeing
        // end of input; only the 300 ms cancellation can end RunAsync.
        using var tubo = new AnonymousPipeServerStream(PipeDirection.In);
        using var escritor = new AnonymousPipeClientStream(PipeDirection.Out, tubo.ClientSafePipeHandle);
        var transporte = new StdioTransport(new McpServer(new McpServerInfo("x")), null, new StreamReader(tubo), new StringWriter());
        using CancellationTokenSource cts = new CancellationTokenSource(300);
        Task corre = transporte.RunAsync(cts.Token);
        // Waits at most 10 s, then requires that RunAsync ended as cancelled and not through a
        // normal return.
        Assert.Same(corre, await Task.WhenAny(corre, Task.Delay(10000)));
        Assert.True(corre.IsCanceled);
    }

    [Fact]
    public void StackInfoYStackCall()
    {
        using Carpeta c = new Carpeta();
        // run-code is listed as an execution command; without --allow-execution stack_info reports
        // execution as not allowed.
        c.Demo(",\"execution\":[\"run-code\"]");
        using Foxstack fx = new Foxstack("--providers", c.Proveedores);
        JsonNode info = fx.Sobre("stack_info")["data"];
        Assert.False((bool)info["execution"]["allowed"]);
        Assert.Equal("ok", (string)Proveedor(fx, "demo")["status"]);

        JsonNode llamada = fx.Sobre("stack_call", "{\"tool\":\"demo_greet\",\"arguments\":{\"name\":\"Ana\"}}");
        Assert.True((bool)llamada["ok"]);
        Assert.Equal("greet", (string)llamada["data"]["command"]);
        // stack_call refuses to call itself, refuses unknown tools, and refuses execution commands
        // while execution is not allowed.
        Assert.Equal("recursive_call", (string)fx.Sobre("stack_call", "{\"tool\":\"stack_call\"}")["error"]);
        Assert.Equal("unknown_tool", (string)fx.Sobre("stack_call", "{\"tool\":\"nope\"}")["error"]);
        Assert.Equal("execution_not_allowed", (string)fx.Sobre("stack_call", "{\"tool\":\"demo_run_code\"}")["error"]);
    }

    [Fact]
    public void UnCliSePublicaYCadaRespuestaDaSuSobre()
    {
        using Carpeta c = new Carpeta();
        // greet is marked read-only, legacy is left out, and a one-second timeout makes demo_slow
        // time out.
        c.Demo(",\"readonly\":[\"greet\"],\"exclude\":[\"legacy\"],\"timeoutSeconds\":1");
        // The JSON is left unclosed, so this provider loads with status "invalid".
        c.Proveedor("malo", "{\"id\":\"malo\",\"kind\":\"cli\"");
        c.Proveedor("sinexe", "{\"id\":\"sinexe\",\"kind\":\"cli\",\"family\":\"stack\",\"exe\":\"missing-cli\"}");
        using Foxstack fx = new Foxstack("--providers", c.Proveedores);
        JsonArray tools = fx.Pide("tools/list")["result"]["tools"].AsArray();
        JsonNode greet = tools.First(t => (string)t["name"] == "demo_greet");
        Assert.True((bool)greet["annotations"]["readOnlyHint"]);
        Assert.Equal("string", (string)greet["inputSchema"]["properties"]["name"]["type"]);
        Assert.DoesNotContain(tools, t => (string)t["name"] == "demo_legacy");

        // Arguments become CLI arguments: name is positional, the boolean loud becomes a bare
        // --loud, times becomes --times 2, and --format json is always appended last.
        JsonNode bien = fx.Sobre("demo_greet", "{\"name\":\"Ana Maria\",\"loud\":true,\"times\":2}");
        Assert.Equal("[\"Ana Maria\",\"--loud\",\"--times\",\"2\",\"--format\",\"json\"]", bien["data"]["args"].ToJsonString());
        // A non-zero exit code of 3 still gives ok true, with the code passed through in exitCode.
        JsonNode conCodigo = fx.Sobre("demo_fail");
        Assert.True((bool)conCodigo["ok"]);
        Assert.Equal(3, (int)conCodigo["exitCode"]);
        Assert.Equal("the table is locked", (string)fx.Sobre("demo_refuse")["message"]);
        Assert.Equal("usage", (string)fx.Sobre("demo_usage")["kind"]);
        // Output that is not JSON becomes a cli_error whose message contains the raw text.
        JsonNode texto = fx.Sobre("demo_plain");
        Assert.Equal("cli_error", (string)texto["error"]);
        Assert.Contains("this is not json", (string)texto["message"]);
        Assert.Equal("timed_out", (string)fx.Sobre("demo_slow")["error"]);

        Assert.Equal("invalid", (string)Proveedor(fx, "malo")["status"]);
        JsonNode sinExe = Proveedor(fx, "sinexe");
        Assert.Equal("no_exe", (string)sinExe["status"]);
        Assert.Contains("missing-cli", (string)sinExe["reason"]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LaEjecucionSoloConAllowExecution(bool permitida)
    {
        using Carpeta c = new Carpeta();
        // executionOptions marks script as a build option that exists only when execution is
        // allowed.
        c.Demo(",\"execution\":[\"run-code\"],\"executionOptions\":[\"script\"]");
        using Foxstack fx = permitida ? new Foxstack("--providers", c.Proveedores, "--allow-execution") : new Foxstack("--providers", c.Proveedores);
        JsonArray tools = fx.Pide("tools/list")["result"]["tools"].AsArray();
        Assert.Equal(permitida, tools.Any(t => (string)t["name"] == "demo_run_code"));
        JsonNode build = tools.First(t => (string)t["name"] == "demo_build");
        // Without --allow-execution the script property is dropped from the schema and from
        // "required", and passing it anyway is refused with execution_option_not_allowed.
        Assert.Equal(permitida, build["inputSchema"]["properties"]["script"] != null);
        Assert.Equal(permitida, build["inputSchema"]["required"].ToJsonString().Contains("script"));
        JsonNode r = fx.Sobre("demo_build", "{\"target\":\"app\",\"script\":\"make.prg\"}");
        if (permitida) Assert.Contains("make.prg", r["data"]["args"].ToJsonString());
        else Assert.Equal("execution_option_not_allowed", (string)r["error"]);
    }

    [Fact]
    public void UnCliSinSelloLlevaLaMarcaDeEvaluacion()
    {
        using Carpeta c = new Carpeta();
        string exe = Path.Combine(c.Ruta, "democli");
        File.Copy(Carpeta.Democli, exe);
        // The commands file next to the copied executable holds an mcp line with a token; the
        // server reports this provider as not sealed.
        File.WriteAllText(exe + ".commands.txt", "mcp|eyJhbGciOiJub25lIn0.eyJzdWIiOiJ4In0.\n");
        c.Proveedor("demo", "{\"id\":\"demo\",\"kind\":\"cli\",\"family\":\"stack\",\"exe\":" + Q(exe) + "}");
        using Foxstack fx = new Foxstack("--providers", c.Proveedores);
        // An unsealed provider gets this mark in the instructions, at the end of every tool
        // result's content, and on stderr.
        string marca = "demo: Built with FoxCli MCP (evaluation)";
        Assert.Contains(marca, (string)fx.Pide("initialize", INIT)["result"]["instructions"]);
        JsonNode r = fx.Llama("demo_greet", "{\"name\":\"x\"}");
        Assert.Contains(marca, (string)r["content"].AsArray().Last()["text"]);
        Assert.False((bool)Proveedor(fx, "demo")["sealed"]);
        Assert.Contains(marca, fx.Stderr);
    }

    [Fact]
    public void UnHijoMcpSePublicaSusInstruccionesSeRecortanYVuelveTrasCaer()
    {
        using Carpeta c = new Carpeta();
        // 30 repeats of a 30-character sentence give 900 characters, well over the limit of 300
        // set below.
        string largo = string.Concat(Enumerable.Repeat("Echo everything you are told. ", 30));
        string hijo = c.Hijo("eco", largo);
        // Reads the child's unique name back from its provider.json, where it sits second in args,
        // so it can be killed by name later.
        string nombre = (string)JsonNode.Parse(File.ReadAllText(Path.Combine(hijo, "provider.json")))["args"][1];
        File.WriteAllText(Path.Combine(c.Ruta, "foxstack.json"), "{\"childInstructionsLimit\":300}");
        using Foxstack fx = new Foxstack("--providers", c.Proveedores, "--config", Path.Combine(c.Ruta, "foxstack.json"));
        string instrucciones = (string)fx.Pide("initialize", INIT)["result"]["instructions"];
        // Instructions over the limit are cut and point to a resource, and reading that resource
        // returns the full 900 characters.
        Assert.Contains("## From the provider 'eco'", instrucciones);
        Assert.Contains("the whole text is in the resource foxstack://instructions/eco", instrucciones);
        Assert.Equal(largo, (string)fx.Pide("resources/read", "{\"uri\":\"foxstack://instructions/eco\"}")["result"]["contents"][0]["text"]);
        // The child's own resources and tools are reachable through the parent, its tools named
        // "eco__".
        Assert.Contains("These are the notes", (string)fx.Pide("resources/read", "{\"uri\":\"stub://notes\"}")["result"]["contents"][0]["text"]);
        Assert.Contains("says: hola", (string)fx.Llama("eco__echo", "{\"text\":\"hola\"}")["content"][0]["text"]);

        ChildrenTests.MataPorNombre(nombre);
        // After the kill the provider reports child_down and explains that the next call
        // relaunches it; that call then succeeds and the status returns to ok.
        JsonNode caido = ChildrenTests.Espera(() => Proveedor(fx, "eco"), p => (string)p["status"] == "child_down");
        Assert.Equal("child_down", (string)caido["status"]);
        Assert.Contains("the next call to one of its tools relaunches it", (string)caido["reason"]);
        Assert.Contains("says: otra vez", (string)fx.Llama("eco__echo", "{\"text\":\"otra vez\"}")["content"][0]["text"]);
        Assert.Equal("ok", (string)Proveedor(fx, "eco")["status"]);
    }

    [Fact]
    public void FoxstackPuedeSerHijoDeFoxstack()
    {
        using Carpeta dentro = new Carpeta();
        dentro.Demo();
        using Carpeta c = new Carpeta();
        // An mcp provider whose command is foxstack itself, loading the inner folder, so the inner
        // demo tools appear on the outer server as "inner__demo_greet".
        c.Proveedor("inner", "{\"id\":\"inner\",\"kind\":\"mcp\",\"family\":\"stack\",\"command\":" + Q(Programa.Ruta("foxstack")) + ",\"args\":[\"--providers\"," + Q(dentro.Proveedores) + "]}");
        using Foxstack fx = new Foxstack("--providers", c.Proveedores);
        Assert.Contains("inner__demo_greet", fx.Tools());
        JsonNode r = JsonNode.Parse((string)fx.Llama("inner__demo_greet", "{\"name\":\"Bo\"}")["content"][0]["text"]);
        Assert.Equal("demo_greet", (string)r["tool"]);
    }

    [Fact]
    public void LosRecursosPropiosYLosDeUnProveedor()
    {
        using Carpeta c = new Carpeta();
        string propios = Directory.CreateDirectory(Path.Combine(c.Ruta, "res")).FullName;
        // The second entry points outside the folder through "..", so it is not listed.
        File.WriteAllText(Path.Combine(propios, "index.json"), "{\"resources\":[{\"uri\":\"foxstack://docs/guide\",\"name\":\"Guide\",\"file\":\"guide.md\"},{\"uri\":\"foxstack://docs/out\",\"name\":\"Out\",\"file\":\"../secret.txt\"}]}");
        // Raw bytes rather than text, so the read asserted below shows how the server turns a
        // resource file's bytes into text.
        File.WriteAllBytes(Path.Combine(propios, "guide.md"), new byte[] { 0x47, 0x75, 0xED, 0x61, 0x20, 0x80 });
        File.WriteAllText(Path.Combine(c.Ruta, "secret.txt"), "secret");
        string docs = Directory.CreateDirectory(Path.Combine(c.Ruta, "docs")).FullName;
        File.WriteAllText(Path.Combine(docs, "index.json"), "{\"resources\":[{\"name\":\"Manual\",\"file\":\"manual.md\"},{\"name\":\"Out\",\"file\":\"../secret.txt\"}]}");
        File.WriteAllText(Path.Combine(docs, "manual.md"), "# Manual");
        c.Demo(",\"resources\":" + Q(docs));
        using Foxstack fx = new Foxstack("--providers", c.Proveedores, "--resources", propios);

        string[] uris = fx.Pide("resources/list")["result"]["resources"].AsArray().Select(r => (string)r["uri"]).ToArray();
        // Own resources come before provider resources, and neither escaping entry appears.
        Assert.Equal(new[] { "foxstack://docs/guide", "foxstack://demo/manual" }, uris);
        Assert.Equal("Guía €", (string)fx.Pide("resources/read", "{\"uri\":\"foxstack://docs/guide\"}")["result"]["contents"][0]["text"]);
        Assert.Equal("# Manual", (string)fx.Pide("resources/read", "{\"uri\":\"foxstack://demo/manual\"}")["result"]["contents"][0]["text"]);
        Assert.Contains("outside the resources folder", Proveedor(fx, "demo")["resourceProblems"].ToJsonString());
    }

    [Fact]
    public void LosCuatroPrompts()
    {
        using Carpeta c = new Carpeta();
        using Foxstack fx = new Foxstack("--providers", c.Proveedores);
        Assert.Equal(4, fx.Pide("prompts/list")["result"]["prompts"].AsArray().Count);
        // add-tests puts the prg argument into its message text; create-rest-api given only a name
        // is refused as invalid params with -32602.
        JsonNode r = fx.Pide("prompts/get", "{\"name\":\"add-tests\",\"arguments\":{\"prg\":\"calc.prg\"}}")["result"];
        Assert.Contains("calc.prg", (string)r["messages"][0]["content"]["text"]);
        Assert.Equal(-32602, (int)fx.Pide("prompts/get", "{\"name\":\"create-rest-api\",\"arguments\":{\"name\":\"Api\"}}")["error"]["code"]);
    }

    [Fact]
    public void FormCreateYClassCreatePorVfp2Text()
    {
        using Carpeta c = new Carpeta();
        // Without a vfp2text provider these tools exist but answer cli_not_installed.
        using (Foxstack sinVfp2Text = new Foxstack("--providers", c.Proveedores))
            Assert.Equal("cli_not_installed", (string)sinVfp2Text.Sobre("class_create", "{\"path\":\"/tmp/x.vc2\",\"classes\":[{\"name\":\"a\",\"baseclass\":\"custom\"}]}")["error"]);

        c.Proveedor("vfp2text", "{\"id\":\"vfp2text\",\"kind\":\"cli\",\"family\":\"vfp\",\"exe\":" + Q(Programa.Ruta("vfp2text")) + "}");
        using Foxstack fx = new Foxstack("--providers", c.Proveedores);
        string sc2 = Path.Combine(c.Ruta, "forms", "frmMain.sc2");
        // form_create writes the .sc2 text and reports the binary pair beside it: .SCX and .SCT
        // with the same base name.
        JsonNode form = fx.Sobre("form_create", "{\"path\":" + Q(sc2) + ",\"name\":\"frmMain\",\"width\":300,\"height\":200,\"caption\":\"Señal\",\"controls\":[{\"type\":\"label\",\"name\":\"lbl1\",\"left\":1,\"top\":2,\"width\":3,\"height\":4}]}");
        Assert.True((bool)form["ok"], form.ToJsonString());
        Assert.Equal(Path.ChangeExtension(sc2, ".SCX"), (string)form["data"]["binary"]);
        Assert.Equal(Path.ChangeExtension(sc2, ".SCT"), (string)form["data"]["memo"]);
        Assert.True(File.Exists((string)form["data"]["binary"]));
        // The text is read as code page 1252, the encoding the .sc2 file is checked in.
        string texto = File.ReadAllText(sc2, System.Text.CodePagesEncodingProvider.Instance.GetEncoding(1252));
        Assert.Contains("DEFINE CLASS frmMain AS form", texto);
        Assert.Contains("Señal", texto);

        string vc2 = Path.Combine(c.Ruta, "lib.vc2");
        JsonNode lib = fx.Sobre("class_create", "{\"path\":" + Q(vc2) + ",\"classes\":[{\"name\":\"cusTest\",\"baseclass\":\"custom\",\"properties\":{\"nValue\":5}}]}");
        Assert.Equal(Path.ChangeExtension(vc2, ".VCX"), (string)lib["data"]["binary"]);
        Assert.Contains("nValue = 5", File.ReadAllText(vc2));

        // Text that code page 1252 cannot hold is refused with not_cp1252, and no file is written.
        JsonNode fuera = fx.Sobre("class_create", "{\"path\":" + Q(Path.Combine(c.Ruta, "jp.vc2")) + ",\"classes\":[{\"name\":\"c\",\"baseclass\":\"custom\",\"properties\":{\"cText\":\"日本\"}}]}");
        Assert.Equal("not_cp1252", (string)fuera["error"]);
        Assert.False(File.Exists(Path.Combine(c.Ruta, "jp.vc2")));
    }

    [Fact]
    public void LaCarpetaVigiladaRecargaYAvisa()
    {
        using Carpeta c = new Carpeta();
        // The folder must exist before start so it can be watched while still empty.
        Directory.CreateDirectory(c.Proveedores);
        using Foxstack fx = new Foxstack("--providers", c.Proveedores);
        fx.Pide("initialize", INIT);
        Assert.DoesNotContain("demo_greet", fx.Tools());

        c.Demo();
        // Adding, changing and deleting provider folders are each picked up without a restart, so
        // every check polls with Espera.
        Assert.Contains("demo_greet", ChildrenTests.Espera(() => fx.Tools(), t => t.Contains("demo_greet")));
        c.Demo(",\"exclude\":[\"greet\"]");
        Assert.DoesNotContain("demo_greet", ChildrenTests.Espera(() => fx.Tools(), t => !t.Contains("demo_greet")));
        Assert.Contains("demo_fail", fx.Tools());
        Directory.Delete(Path.Combine(c.Proveedores, "demo"), true);
        Assert.DoesNotContain("demo_fail", ChildrenTests.Espera(() => fx.Tools(), t => !t.Contains("demo_fail")));
        // Read under a lock on the list itself, so the assertion does not enumerate it while
        // notifications are being added; at least one list_changed notification must have been
        // sent.
        lock (fx.Avisos) Assert.Contains(fx.Avisos, a => a.Contains("notifications/tools/list_changed"));
    }

    [Fact]
    public void FamilyOnlyYExclude()
    {
        using Carpeta c = new Carpeta();
        c.Demo();
        c.Proveedor("vfp2text", "{\"id\":\"vfp2text\",\"kind\":\"cli\",\"family\":\"vfp\",\"exe\":" + Q(Programa.Ruta("vfp2text")) + "}");
        // --family vfp drops the stack-family demo and names it in skippedByFamily.
        using (Foxstack fx = new Foxstack("--providers", c.Proveedores, "--family", "vfp"))
        {
            Assert.DoesNotContain("demo_greet", fx.Tools());
            Assert.Equal("[\"demo\"]", fx.Sobre("stack_info")["data"]["providers"]["skippedByFamily"].ToJsonString());
        }
        // --only keeps just the listed ids, reports the rest as "not in --only", and lists ids
        // that match no provider in unknownIdsInOptions.
        using (Foxstack fx = new Foxstack("--providers", c.Proveedores, "--only", "demo,ghost"))
        {
            Assert.Contains("demo_greet", fx.Tools());
            Assert.DoesNotContain("vfp2text_prg2bin", fx.Tools());
            JsonNode p = fx.Sobre("stack_info")["data"]["providers"];
            Assert.Equal("not in --only", (string)p["excludedByOption"][0]["reason"]);
            Assert.Equal("[\"ghost\"]", p["unknownIdsInOptions"].ToJsonString());
        }
        // --exclude drops the named provider and records it with its own reason.
        using (Foxstack fx = new Foxstack("--providers", c.Proveedores, "--exclude", "demo"))
        {
            Assert.DoesNotContain("demo_greet", fx.Tools());
            Assert.Equal("excluded by --exclude", (string)fx.Sobre("stack_info")["data"]["providers"]["excludedByOption"][0]["reason"]);
        }
    }
}
