using System;
using System.Text;
using System.Threading;
using Talvivio.Mcp.Server;
using FoxStack.Server;

public static class Functions
{
public static int Main(string[] args) => Start(args);

public static int Start(string[] args)
{
    // Los verbos que no son el servidor MCP se despachan antes de todo lo demás.
    if (args != null && args.Length > 0 && Verbos.EsVerbo(args[0]))
    {
        Verbos verbo = new Verbos(Console.Out, Console.Error, Ayuda.RutaDelExe());
        return verbo.Ejecutar(args);
    }

    // `--version` solo responde con el número.
    if (args != null && args.Length == 1 && args[0].ToLowerInvariant() == "--version")
    {
        Console.WriteLine("FoxStack " + Ayuda.Version());
        return 0;
    }

    // La pantalla de ayuda: solo la escribe y sale, sin levantar el servidor.
    if (Ayuda.LaPide(args))
    {
        Ayuda.Mostrar();
        return 0;
    }

    // Las opciones retiradas se atienden antes de leer ninguna configuración: salen con un mensaje y el código 2.
    string retirada = Ayuda.OpcionHttpRetirada(args);
    if (retirada != null)
    {
        Console.Error.WriteLine(Ayuda.MensajeHttpRetirado(retirada));
        return 2;
    }
    string rutaRetirada = Ayuda.OpcionRutaRetirada(args);
    if (rutaRetirada != null)
    {
        Console.Error.WriteLine(Ayuda.MensajeRutaRetirada(rutaRetirada));
        return 2;
    }
    // Las opciones renombradas tampoco se admiten.
    string renombrada = Ayuda.OpcionRenombrada(args);
    if (renombrada != null)
    {
        Console.Error.WriteLine(renombrada);
        return 2;
    }

    // Registers the code-page provider so non-UTF encodings become available; it runs only once
    // the early exits are past and before any configuration is read.
    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    // La configuración se lee y se acaba de leer en esta ráfaga: si está mal, mejor salir con un error claro que arrancar medio roto.
    Configuracion cfg;
    try
    {
        // The file is read first, then command-line arguments override it, then providers are
        // resolved; any throw among these three exits with code 2 before the server exists.
        cfg = Configuracion.DesdeFichero(Ayuda.RutaDeConfig(args));
        cfg.AplicaArgumentos(args);
        cfg.ResuelveProveedores();
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine("[CONFIG] " + ex.Message);
        return 2;
    }
    // A non-null problem means the configuration parsed but is unusable: the help screen follows
    // the message, and the exit code is again 2.
    string malo = cfg.Problema();
    if (malo != null)
    {
        Console.Error.WriteLine("[CONFIG] " + malo);
        Console.Error.WriteLine("");
        Ayuda.Mostrar();
        return 2;
    }

    // Las líneas del arranque van a stderr, que es el único lado por el que un proceso de stdio puede hablar con su cliente.
    var loggerFactory = new StderrLoggerProvider();
    var logger = loggerFactory.CreateLogger("foxstack");

    McpServerInfo info = new McpServerInfo("foxstack", Ayuda.Instrucciones());
    info.Version = Ayuda.Version();
    info.AnnounceToolsListChanged = true;
    McpServer sv = new McpServer(info, logger);
    ToolsDeCli instancias = new ToolsDeCli(cfg);
    // SegundosDeArranque is in seconds and the tools take milliseconds, so 30 s becomes 30000.
    instancias.MsDeArranque = cfg.SegundosDeArranque * 1000;
    // Tools are registered on the server before the transport starts, so the first tool listing
    // already includes them.
    instancias.Registrar(sv);
    string cabecera = instancias.LineaDeEvaluacion();
    if (cabecera != null) Console.Error.WriteLine(cabecera);
    instancias.Vigilar();
    var cts = new CancellationTokenSource();
    Console.CancelKeyPress += (object emisor, ConsoleCancelEventArgs ev) => Cancelar(cts, ev);
    int codigo = 0;
    try
    {
        StdioTransport transport = new StdioTransport(sv, logger);
        // Blocks until the transport ends; a cancelled token surfaces as
        // OperationCanceledException and exits with code 0.
        transport.RunAsync(cts.Token).GetAwaiter().GetResult();
    }
    catch (OperationCanceledException)
    {
        // Apagado limpio: viene de la señal de interrupción de arriba.
        Console.Error.WriteLine("[FOXSTACK] orderly shutdown");
    }
    catch (Exception ex)
    {
        // No se ha conseguido arrancar, o el servidor se ha parado: se comunica y se sale con código distinto de cero para que quien lo arranca se entere.
        Console.Error.WriteLine("[FOXSTACK] the server stopped: " + ex.Message);
        codigo = 4;
    }
    finally
    {
        // Runs on every exit path of the transport, clean, cancelled or failed.
        instancias.Cerrar();
    }
    return codigo;
}

    public static void Cancelar(CancellationTokenSource cts, ConsoleCancelEventArgs ev)
    {
        // Without this the runtime would end the process at once, and the finally block and Cerrar
        // would never run.
        ev.Cancel = true; // que el apagado lo haga el servidor, por un transporte ordenado
        cts.Cancel();
    }
}
