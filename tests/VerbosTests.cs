/*
 * Drives foxstack as a separate process through Foxstack.Correr, each test in its own temporary
 * Carpeta, and checks exit codes along with the text on stdout and stderr. The assertions pin down
 * the contract: 0 on success, 2 for usage and configuration errors caught before any server
 * starts, and 1 when a verb runs but fails, such as a duplicate registration or a broken provider.
 * Provider state lives only in the folder passed with --providers, so the tests read provider.json
 * files directly to see what the verbs wrote.
 */
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

// foxstack: the start-up surface and the verbs of foxstack, through the process.
public class VerbosTests
{
    [Fact]
    public void ElArranqueAtiendeVersionAyudaYOpcionesViejasAntesDelServidor()
    {
        using Carpeta c = new Carpeta();
        // --version prints only the version line and exits 0 without starting the server.
        var (codigo, salida, _) = Foxstack.Correr(c.Ruta, "--version");
        Assert.Equal(0, codigo);
        Assert.Equal("FoxStack 1.2.0", salida.Trim());

        (codigo, salida, _) = Foxstack.Correr(c.Ruta, "--help");
        Assert.Equal(0, codigo);
        Assert.Contains("register, unregister, list, doctor, setup, setup-claude", salida);

        string error;
        (codigo, _, error) = Foxstack.Correr(c.Ruta, "--port", "80");
        Assert.Equal(2, codigo);
        Assert.Contains("[USAGE] '--port' is no longer supported", error);

        (codigo, _, error) = Foxstack.Correr(c.Ruta, "--permitir-ejecucion");
        Assert.Equal(2, codigo);
        Assert.Contains("renamed to '--allow-execution'", error);

        // A config file that is not valid JSON is reported as a [CONFIG] error, also with exit 2.
        File.WriteAllText(Path.Combine(c.Ruta, "foxstack.json"), "{not json");
        (codigo, _, error) = Foxstack.Correr(c.Ruta, "--config", Path.Combine(c.Ruta, "foxstack.json"));
        Assert.Equal(2, codigo);
        Assert.Contains("[CONFIG]", error);

        (codigo, _, error) = Foxstack.Correr(c.Ruta, "--family", "cobol", "--providers", c.Proveedores);
        Assert.Equal(2, codigo);
        Assert.Contains("--family must be 'vfp' or 'stack'", error);
    }

    [Fact]
    public void RegisterListYUnregister()
    {
        using Carpeta c = new Carpeta();
        // register requires --family, and without it the verb stops with a usage error.
        var (codigo, _, error) = Foxstack.Correr(c.Ruta, "register", Carpeta.Democli, "--providers", c.Proveedores);
        Assert.Equal(2, codigo);
        Assert.Contains("[USAGE] --family", error);

        string salida;
        (codigo, salida, _) = Foxstack.Correr(c.Ruta, "register", Carpeta.Democli, "--family", "stack", "--providers", c.Proveedores);
        Assert.Equal(0, codigo);
        Assert.Contains("status: ok", salida);
        // The id is the "cli" its describe declares, and exe the full path.
        JsonNode ficha = JsonNode.Parse(File.ReadAllText(Path.Combine(c.Proveedores, "demo", "provider.json")));
        Assert.Equal("cli", (string)ficha["kind"]);
        Assert.Equal(Carpeta.Democli, (string)ficha["exe"]);

        (codigo, _, error) = Foxstack.Correr(c.Ruta, "register", Carpeta.Democli, "--family", "stack", "--providers", c.Proveedores);
        Assert.Equal(1, codigo);
        Assert.Contains("already registered", error);
        (codigo, _, error) = Foxstack.Correr(c.Ruta, "register", Carpeta.Democli, "--family", "stack", "--id", "Bad_Id", "--providers", c.Proveedores);
        Assert.Equal(1, codigo);

        (codigo, salida, _) = Foxstack.Correr(c.Ruta, "list", "--providers", c.Proveedores);
        Assert.Equal(0, codigo);
        Assert.Contains("demo  cli  stack  ok", salida);

        (codigo, _, error) = Foxstack.Correr(c.Ruta, "unregister", "nope", "--providers", c.Proveedores);
        Assert.Equal(1, codigo);
        Assert.Contains("there is no provider 'nope'", error);
        (codigo, _, _) = Foxstack.Correr(c.Ruta, "unregister", "demo", "--providers", c.Proveedores);
        Assert.Equal(0, codigo);
        Assert.False(Directory.Exists(Path.Combine(c.Proveedores, "demo")));
        (_, salida, _) = Foxstack.Correr(c.Ruta, "list", "--providers", c.Proveedores);
        Assert.Contains("There are no providers.", salida);
    }

    [Fact]
    public void DoctorDiceLoQueEstaMal()
    {
        using Carpeta c = new Carpeta();
        // doctor on a providers folder that was never created reports that it is missing and exits
        // 1.
        var (codigo, salida, _) = Foxstack.Correr(c.Ruta, "doctor", "--providers", c.Proveedores);
        Assert.Equal(1, codigo);
        Assert.Contains("does not exist", salida);

        c.Demo();
        (codigo, salida, _) = Foxstack.Correr(c.Ruta, "doctor", "--providers", c.Proveedores);
        Assert.Equal(0, codigo);
        // With the demo provider in place, doctor runs the CLI's describe and reports how many
        // commands it has.
        Assert.Contains("describe answers: 9 commands", salida);

        // A provider whose exe path does not exist gets the status no_exe, and one bad provider is
        // enough to make doctor exit 1.
        c.Proveedor("roto", "{\"id\":\"roto\",\"kind\":\"cli\",\"family\":\"stack\",\"exe\":\"/no/such/cli\"}");
        (codigo, salida, _) = Foxstack.Correr(c.Ruta, "doctor", "--providers", c.Proveedores);
        Assert.Equal(1, codigo);
        Assert.Contains("roto  cli  stack  no_exe", salida);
    }

    [Fact]
    public void SetupYSetupClaude()
    {
        using Carpeta c = new Carpeta();
        // setup creates the providers folder and prints a next step that mentions foxstack
        // register; an extra positional argument is a usage error.
        var (codigo, salida, _) = Foxstack.Correr(c.Ruta, "setup", "--providers", c.Proveedores);
        Assert.Equal(0, codigo);
        Assert.True(Directory.Exists(c.Proveedores));
        Assert.Contains("foxstack register", salida);
        (codigo, _, _) = Foxstack.Correr(c.Ruta, "setup", "extra");
        Assert.Equal(2, codigo);

        string mcp = Path.Combine(c.Ruta, ".mcp.json");
        // A .mcp.json that already lists another server checks that setup-claude merges into the
        // file instead of overwriting it.
        File.WriteAllText(mcp, "{\"mcpServers\":{\"other\":{\"command\":\"x\"}}}");
        (codigo, _, _) = Foxstack.Correr(c.Ruta, "setup-claude", "--allow-execution");
        Assert.Equal(0, codigo);
        JsonNode raiz = JsonNode.Parse(File.ReadAllText(mcp));
        Assert.Equal("x", (string)raiz["mcpServers"]["other"]["command"]);
        // foxstack adds itself by its full path and forwards --allow-execution as its first
        // argument.
        Assert.Equal(Programa.Ruta("foxstack"), (string)raiz["mcpServers"]["foxstack"]["command"]);
        Assert.Equal("--allow-execution", (string)raiz["mcpServers"]["foxstack"]["args"][0]);

        string error;
        (codigo, _, error) = Foxstack.Correr(c.Ruta, "setup-claude", "--recursos", "x");
        Assert.Equal(2, codigo);
        Assert.Contains("[USAGE]", error);
    }
}
