/*
 * Runs the command-line verbs that work on provider folders without starting the MCP server.
 * register writes a provider file for a CLI or an MCP server, and unregister deletes a provider's
 * folder. list and doctor report what Proveedores loads, setup creates the folder, and
 * setup-claude merges a foxstack entry into .mcp.json. Ejecutar picks the verb from the first
 * argument and answers help requests. Each verb declares its accepted options with Opciones,
 * splits them with Separar and resolves the providers folder through Configuracion. Mistakes in
 * the command line travel as ErrorDeUso exceptions back up to Ejecutar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FoxStack.Server
{
    // Los verbos de foxstack.exe que no son el servidor MCP: alojar proveedores sin
    // instalador. Un error de uso escribe una línea [USAGE] y sale con 2; un fallo
    // del verbo sale con 1.
    public class Verbos
    {
        /// <summary>
        /// The accepted verb names, all lowercase, which EsVerbo matches against; a name added here
        /// also needs a case in Ejecutar and Uso, whose default branches otherwise send it to
        /// setup-claude.
        /// </summary>
        public static readonly string[] NOMBRES = { "register", "unregister", "list", "doctor", "setup", "setup-claude" };

        /// <summary>
        /// Timeout handed to Descriptor.Leer when register asks a CLI to describe itself; doctor
        /// uses the configured SegundosDePlazo instead.
        /// </summary>
        private const int SEGUNDOS_DE_DESCRIBE = 30;

        private TextWriter _salida;
        private TextWriter _errores;
        /// <summary>
        /// Written as the command of the foxstack entry by setup-claude; the other verbs do not use
        /// it.
        /// </summary>
        private string _exe;

        public Verbos(TextWriter salida, TextWriter errores, string exe)
        {
            _salida = salida;
            _errores = errores;
            _exe = exe;
        }

        /// <summary>
        /// The match ignores case, and null is treated as an empty string, which is not in NOMBRES,
        /// so null is never a verb.
        /// </summary>
        public static bool EsVerbo(string arg)
        {
            return Array.IndexOf(NOMBRES, (arg ?? "").ToLowerInvariant()) >= 0;
        }

        /// <summary>
        /// Expects args[0] to be a name accepted by EsVerbo; any other name falls through to the
        /// default case and runs setup-claude. Only ErrorDeUso is caught here, so I/O or JSON
        /// exceptions thrown by a verb reach the caller.
        /// </summary>
        public int Ejecutar(string[] args)
        {
            string verbo = args[0].ToLowerInvariant();
            List<string> resto = new List<string>(args);
            resto.RemoveAt(0);
            // Help is checked before the verb runs, so a help request prints the usage to standard
            // output with exit 0 even when the other arguments are wrong.
            if (Ayuda.LaPide(resto.ToArray()))
            {
                _salida.WriteLine(Uso(verbo));
                return 0;
            }
            try
            {
                switch (verbo)
                {
                    case "register": return Registrar(resto);
                    case "unregister": return Desregistrar(resto);
                    case "list": return Listar(resto);
                    case "doctor": return Doctor(resto);
                    case "setup": return Preparar(resto);
                    default: return PrepararClaude(resto);
                }
            }
            catch (ErrorDeUso ex)
            {
                // Both lines go to the error writer; for example, 'foxstack list x' prints
                // "[USAGE] unexpected argument 'x'" followed by the list usage text.
                _errores.WriteLine("[USAGE] " + ex.Message);
                _errores.WriteLine("Usage: " + Uso(verbo));
                return 2;
            }
        }

        /// <summary>
        /// Usage text per verb; the default branch belongs to setup-claude, matching the default
        /// case in Ejecutar.
        /// </summary>
        private static string Uso(string verbo)
        {
            switch (verbo)
            {
                case "register": return "foxstack register <path> --family vfp|stack [--id <id>] [--kind cli|mcp] [--providers <folder>]\n  writes <providers>/<id>/provider.json for a CLI (kind cli, the default) or an MCP server over stdio (kind mcp).";
                case "unregister": return "foxstack unregister <id> [--providers <folder>]\n  removes the folder of that provider.";
                case "list": return "foxstack list [--providers <folder>]\n  one line per provider: id, kind, family, status and reason.";
                case "doctor": return "foxstack doctor [--config <file>] [--providers <folder>]\n  checks the configuration, the providers folder and each provider (exit 0 when nothing is wrong).";
                case "setup": return "foxstack setup [--providers <folder>]\n  creates the providers folder when it is missing, and tells the next steps.";
                default: return "foxstack setup-claude [server options, e.g. --allow-execution]\n  writes mcpServers.foxstack into .mcp.json in the current folder, keeping every other entry.";
            }
        }

        /// <summary>
        /// Marks a mistake in the command line, as opposed to a failure while the verb runs; only
        /// this type makes Ejecutar print the usage.
        /// </summary>
        private class ErrorDeUso : Exception
        {
            public ErrorDeUso(string mensaje) : base(mensaje) { }
        }

        // Separa las opciones con valor que admite el verbo de los argumentos sueltos;
        // cualquier otra opción es un error de uso.
        private static List<string> Separar(List<string> args, Dictionary<string, string> opciones)
        {
            List<string> sueltos = new List<string>();
            for (int i = 0; i < args.Count; i++)
            {
                string a = args[i];
                // Anything that does not start with '--' counts as a loose argument, including
                // single-dash words.
                if (!a.StartsWith("--"))
                {
                    sueltos.Add(a);
                    continue;
                }
                // Option names are matched without regard to case, but the value after a name is
                // taken verbatim, even when it also starts with '--'. A repeated option keeps its
                // last value. Example: ['tool.exe', '--Family', 'vfp'] leaves 'tool.exe' loose and
                // sets op['--family'] to 'vfp'.
                string nombre = a.ToLowerInvariant();
                if (!opciones.ContainsKey(nombre)) throw new ErrorDeUso("unknown option '" + a + "'");
                if (i + 1 >= args.Count) throw new ErrorDeUso("'" + a + "' needs a value");
                opciones[nombre] = args[++i];
            }
            return sueltos;
        }

        /// <summary>
        /// Builds the option table for Separar; each allowed name starts as null, so a verb reads
        /// null for an option that was not given.
        /// </summary>
        private static Dictionary<string, string> Opciones(params string[] nombres)
        {
            Dictionary<string, string> opciones = new Dictionary<string, string>();
            foreach (string n in nombres) opciones[n] = null;
            return opciones;
        }

        // La carpeta de proveedores, resuelta como la resuelve el servidor.
        private static string Carpeta(Dictionary<string, string> opciones)
        {
            Configuracion cfg = new Configuracion();
            // A null --providers is passed through so that ResuelveProveedores applies its own
            // rule, and the folder is read from the configuration it returns.
            cfg.CarpetaProveedores = opciones["--providers"];
            return cfg.ResuelveProveedores().CarpetaProveedores;
        }

        /// <summary>
        /// Called after Separar by verbs that take no positional arguments; the error names the
        /// first loose argument.
        /// </summary>
        private static void SinSueltos(List<string> sueltos)
        {
            if (sueltos.Count > 0) throw new ErrorDeUso("unexpected argument '" + sueltos[0] + "'");
        }

        // --- register ----------------------------------------------------------

        private int Registrar(List<string> args)
        {
            // Exactly one path is required and --family is mandatory; --kind defaults to cli.
            Dictionary<string, string> op = Opciones("--providers", "--family", "--id", "--kind");
            List<string> sueltos = Separar(args, op);
            if (sueltos.Count == 0) throw new ErrorDeUso("say the path of the CLI or MCP server to register");
            if (sueltos.Count > 1) throw new ErrorDeUso("unexpected argument '" + sueltos[1] + "'");
            string familia = op["--family"];
            if (familia != "vfp" && familia != "stack") throw new ErrorDeUso("--family vfp or --family stack is required");
            string kind = op["--kind"] ?? "cli";
            if (kind != "cli" && kind != "mcp") throw new ErrorDeUso("--kind must be cli or mcp, not '" + kind + "'");

            // The path is made absolute against the current folder, so the stored provider file
            // does not depend on where foxstack later runs.
            string ruta = Path.GetFullPath(sueltos[0]);
            if (!File.Exists(ruta))
            {
                _errores.WriteLine("[ERROR] does not exist: " + ruta);
                return 1;
            }
            string id = op["--id"];
            // Only a CLI is asked to describe itself for an id. When describe fails or gives a
            // blank name, the file name is used: C:\tools\MyTool.exe with no --id and a failing
            // describe gets the id 'mytool'.
            if (id == null && kind == "cli")
            {
                Descripcion d = Descriptor.Leer(ruta, SEGUNDOS_DE_DESCRIBE);
                if (d.Problema == null) id = d.Cli;
            }
            if (string.IsNullOrWhiteSpace(id)) id = Path.GetFileNameWithoutExtension(ruta).ToLowerInvariant();
            // An id taken from describe or from the file name must still pass NombreValido; when
            // it does not, the user has to pass one with --id.
            if (!Proveedores.NombreValido(id))
            {
                _errores.WriteLine("[ERROR] '" + id + "' is not a valid provider id (lowercase letters, digits and '-'): give one with --id");
                return 1;
            }
            string carpeta = Path.Combine(Carpeta(op), id);
            // An existing folder for that id is never overwritten; the user must unregister first.
            if (Directory.Exists(carpeta))
            {
                _errores.WriteLine("[ERROR] the provider '" + id + "' is already registered in " + carpeta + " (foxstack unregister " + id + " first)");
                return 1;
            }

            JsonObject ficha = new JsonObject();
            ficha["id"] = id;
            ficha["kind"] = kind;
            ficha["family"] = familia;
            // The path of a CLI is stored under 'exe' and the path of an MCP server under
            // 'command'.
            ficha[kind == "cli" ? "exe" : "command"] = ruta;
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(Path.Combine(carpeta, Proveedores.FICHERO), ficha.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            _salida.WriteLine("Registered '" + id + "': " + Path.Combine(carpeta, Proveedores.FICHERO));

            // The new file is read back through Proveedores.Leer so that the printed status is the
            // one list and doctor would show. A status other than OK still leaves the file written
            // but exits 1.
            Proveedor p = Proveedores.Leer(carpeta);
            _salida.WriteLine("status: " + p.Estado + (p.Motivo == null ? "" : " (" + p.Motivo + ")"));
            return p.Estado == Proveedores.OK ? 0 : 1;
        }

        // --- unregister --------------------------------------------------------

        private int Desregistrar(List<string> args)
        {
            Dictionary<string, string> op = Opciones("--providers");
            List<string> sueltos = Separar(args, op);
            // Takes exactly one id; any option other than --providers is a usage error.
            if (sueltos.Count != 1) throw new ErrorDeUso("say the id of one provider");
            string carpeta = Path.Combine(Carpeta(op), sueltos[0]);
            // The folder is deleted only when the id passes NombreValido and the folder holds a
            // provider file. An invalid id or a folder without that file leaves the disk untouched
            // and exits 1.
            if (!Proveedores.NombreValido(sueltos[0]) || !File.Exists(Path.Combine(carpeta, Proveedores.FICHERO)))
            {
                _errores.WriteLine("[ERROR] there is no provider '" + sueltos[0] + "' in " + Carpeta(op) + " (foxstack list shows them)");
                return 1;
            }
            // Recursive: everything in the provider's folder is removed, not only the provider
            // file.
            Directory.Delete(carpeta, true);
            _salida.WriteLine("Unregistered '" + sueltos[0] + "': removed " + carpeta);
            return 0;
        }

        // --- list --------------------------------------------------------------

        private int Listar(List<string> args)
        {
            Dictionary<string, string> op = Opciones("--providers");
            SinSueltos(Separar(args, op));
            string carpeta = Carpeta(op);
            // An empty result is told apart afterwards by whether the folder exists, so a missing
            // folder is reported as such and still exits 0.
            List<Proveedor> lista = Proveedores.Cargar(carpeta, null);
            _salida.WriteLine("Providers folder: " + carpeta);
            if (lista.Count == 0)
            {
                _salida.WriteLine(Directory.Exists(carpeta) ? "There are no providers." : "The folder does not exist (foxstack setup creates it).");
                return 0;
            }
            foreach (Proveedor p in lista) _salida.WriteLine(Linea(p));
            return 0;
        }

        /// <summary>
        /// Shared by list and doctor. A missing kind or family shows as '?', and the reason is
        /// appended only when there is one.
        /// </summary>
        private static string Linea(Proveedor p)
        {
            return p.Id + "  " + (p.Kind ?? "?") + "  " + (p.Family ?? "?") + "  " + p.Estado + (p.Motivo == null ? "" : "  " + p.Motivo);
        }

        // --- doctor ------------------------------------------------------------

        private int Doctor(List<string> args)
        {
            Dictionary<string, string> op = Opciones("--providers", "--config");
            SinSueltos(Separar(args, op));
            // Counts every problem found; the exit code is 0 only when this stays at 0.
            int mal = 0;
            // Separar only validates the arguments here; the path of the config file comes from
            // Ayuda.RutaDeConfig over the same raw arguments.
            string ruta = Ayuda.RutaDeConfig(args.ToArray());
            Configuracion cfg;
            try
            {
                cfg = Configuracion.DesdeFichero(ruta);
                // A missing file is reported but not counted as a problem, since DesdeFichero
                // returned without throwing.
                _salida.WriteLine("config: " + ruta + (File.Exists(ruta) ? "" : " (not there: the defaults apply)"));
            }
            catch (Exception ex)
            {
                // A config that cannot be read counts as one problem, and the checks go on with a
                // default Configuracion.
                _salida.WriteLine("config: [PROBLEM] " + ex.Message);
                cfg = new Configuracion();
                mal++;
            }
            // The folder is then resolved from the --providers value, as Carpeta does for the
            // other verbs.
            cfg.CarpetaProveedores = op["--providers"];
            cfg.ResuelveProveedores();
            string problema = cfg.Problema();
            if (problema != null)
            {
                _salida.WriteLine("config: [PROBLEM] " + problema);
                mal++;
            }
            string carpeta = cfg.CarpetaProveedores;
            // Without the folder nothing else can be checked, so doctor stops here with exit 1 and
            // prints no summary line.
            if (!Directory.Exists(carpeta))
            {
                _salida.WriteLine("providers: [PROBLEM] " + carpeta + " does not exist (foxstack setup creates it)");
                return 1;
            }
            List<Proveedor> lista = Proveedores.Cargar(carpeta, null);
            _salida.WriteLine("providers: " + carpeta + " (" + lista.Count + ")");
            foreach (Proveedor p in lista)
            {
                string linea = "  " + Linea(p);
                // A provider whose status is not OK counts as one problem. An OK CLI is also asked
                // to describe itself within the configured timeout, and a failing describe counts
                // as another problem. An OK provider of kind mcp gets no live check.
                if (p.Estado != Proveedores.OK) mal++;
                else if (p.Kind == "cli")
                {
                    Descripcion d = Descriptor.Leer(p.Exe, cfg.SegundosDePlazo);
                    if (d.Problema == null) linea += "  describe answers: " + d.Comandos.Count + " commands";
                    else
                    {
                        linea += "  [PROBLEM] describe: " + d.Problema;
                        mal++;
                    }
                }
                _salida.WriteLine(linea);
            }
            _salida.WriteLine(mal == 0 ? "Nothing is wrong." : mal + " problem(s).");
            return mal == 0 ? 0 : 1;
        }

        // --- setup -------------------------------------------------------------

        private int Preparar(List<string> args)
        {
            Dictionary<string, string> op = Opciones("--providers");
            SinSueltos(Separar(args, op));
            string carpeta = Carpeta(op);
            // Whether the folder existed is read before CreateDirectory, so a repeated run keeps
            // the folder and only prints 'already there'.
            bool estaba = Directory.Exists(carpeta);
            Directory.CreateDirectory(carpeta);
            _salida.WriteLine("Providers folder: " + carpeta + (estaba ? " (already there)" : " (created)"));
            _salida.WriteLine("Next steps:");
            _salida.WriteLine("  foxstack register <path to a CLI> --family vfp|stack      publish a CLI's commands");
            _salida.WriteLine("  foxstack setup-claude [--allow-execution]                 add foxstack to .mcp.json here");
            return 0;
        }

        // --- setup-claude ------------------------------------------------------

        private int PrepararClaude(List<string> args)
        {
            // These arguments are not parsed by Separar. They are copied into the entry as server
            // options once retired and renamed options have been rejected.
            string[] opciones = args.ToArray();
            string vieja = Ayuda.OpcionHttpRetirada(opciones) ?? Ayuda.OpcionRutaRetirada(opciones);
            if (vieja != null) throw new ErrorDeUso("'" + vieja + "' is no longer a server option");
            string renombrada = Ayuda.OpcionRenombrada(opciones);
            // The message for a renamed option carries its own [USAGE] prefix, which is removed
            // here because Ejecutar adds one.
            if (renombrada != null) throw new ErrorDeUso(renombrada.Replace("[USAGE] ", ""));

            string ruta = Path.Combine(Directory.GetCurrentDirectory(), ".mcp.json");
            JsonObject raiz = new JsonObject();
            // An existing .mcp.json is edited in place, and a missing one starts as an empty
            // object. When the parsed content is not a JSON object, the verb stops with 1 and
            // leaves the file untouched.
            if (File.Exists(ruta))
            {
                raiz = Json.Objeto(Json.Parsear(File.ReadAllText(ruta)));
                if (raiz == null)
                {
                    _errores.WriteLine("[ERROR] " + ruta + " is not a JSON object: fix it or remove it");
                    return 1;
                }
            }
            // A missing or non-object mcpServers is replaced by a new object; every other server
            // entry and every other top-level key is written back as read.
            JsonObject servidores = Json.Objeto(Json.Nodo(raiz, "mcpServers"));
            if (servidores == null)
            {
                servidores = new JsonObject();
                raiz["mcpServers"] = servidores;
            }
            JsonArray argumentos = new JsonArray();
            for (int i = 0; i < opciones.Length; i++)
            {
                // La carpeta va entera: el cliente arranca foxstack desde otra.
                bool esCarpeta = i > 0 && opciones[i - 1].ToLowerInvariant() == "--providers";
                // Example: '--providers ./prov' run in C:\work is stored as '--providers',
                // 'C:\work\prov'; every other argument is stored as given.
                argumentos.Add(esCarpeta ? Path.GetFullPath(opciones[i]) : opciones[i]);
            }
            JsonObject foxstack = new JsonObject();
            foxstack["command"] = _exe;
            foxstack["args"] = argumentos;
            // Any earlier foxstack entry is overwritten as a whole, so running setup-claude again
            // replaces its command and args.
            servidores["foxstack"] = foxstack;
            File.WriteAllText(ruta, raiz.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            _salida.WriteLine("Wrote mcpServers.foxstack in " + ruta);
            return 0;
        }
    }
}
