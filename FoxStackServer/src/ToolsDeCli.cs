/*
 * Turns the providers found in the providers folder into tools and resources on one MCP server. A
 * CLI provider's described commands become tools that run its executable with JSON output, and an
 * MCP provider is launched as a child process whose tools and resources are republished. Registrar
 * adds stack_info and stack_call, prepares every ready provider in parallel within MsDeArranque,
 * and publishes the slower ones later through PublicarTarde. Vigilar then turns bursts of folder
 * changes into one Recargar, which retires changed or removed providers and registers new ones.
 * Each of these paths holds _candado, rebuilds the server instructions and compares catalogs
 * before and after to decide which list_changed notifications to send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;

namespace FoxStack.Server
{
    /// <summary>
    /// The expected order of use is construct, Registrar, then optionally Vigilar, and finally
    /// Cerrar. Recargar and the folder events do nothing until Registrar has stored the server.
    /// </summary>
    public class ToolsDeCli
    {
        // Si se lanzan o no los hijos MCP de los proveedores.
        public Boolean LanzaHijos { get; set; } = true;

        // Cuánto espera el registro a que se preparen todos los proveedores. Todos
        // arrancan a la vez y la espera se comparte, así que no suma uno por uno. -1
        // espera sin límite.
        public Int32 MsDeArranque { get; set; } = -1;

        // Configuración con la que se arrancó.
        private Configuracion _cfg;

        // Qué hay: un elemento por provider.json de la carpeta, lo acepte o no.
        private List<Proveedor> _proveedores;

        // Los resources propios de FoxStack.
        private Recursos _recursos;

        // El servidor en el que se registra todo.
        private McpServer _servidor;

        // Hijos MCP, indexados por id.
        private Dictionary<String, McpChildren> _hijos;

        // Las URIs de las instrucciones enteras, para quitarlas si cambian. Son
        // resources propios del servidor, no los de algún hijo.
        private List<String> _urisDeInstrucciones = new List<String>();

        // Las instrucciones que traía el servidor, antes de añadirles las de los hijos.
        private String _instrucciones;

        // El tope de longitud de las instrucciones que se le ponen al servidor.
        public Int32 TopeDeInstrucciones { get; set; } = TOPE_INSTRUCCIONES;

        // Los bloques de la última puesta de instrucciones: uno por hijo, con su
        // longitud y si entró entero, recortado u omitido.
        private JsonArray _bloquesDeHijos;

        // Se añade a la línea de comandos de cada CLI para que devuelva JSON.
        public const String FORMATO_JSON = " --format json";

        // Cómo se permiten los comandos y las opciones de ejecución: se decide en el
        // servidor, y este tool lo dice para no tenerlo que averiguar llamando y
        // encontrándose con un command_not_permitted.
        public const String COMO_ACTIVAR = "--allow-execution in the args of the foxstack entry of .mcp.json, then restart the client; it is the user's decision";

        // Por qué los CLI que están y no publican no publican, explicado una vez para
        // todos en lugar de escribirlo en cada uno.
        public const String LISTAS = "In stack_info, a provider's excludedCommands are duplicate forms or aliases that are never published; its executionCommands and executionOptions are commands and options that run code of the caller, and exist only with --allow-execution.";

        // El id con el que figura lo propio de FoxStack, y el nombre de cliente con el
        // que se presenta a sus hijos.
        public const String PROPIAS = "foxstack";

        // El esquema de stack_call.
        private const String ESQUEMA_STACK_CALL = "{\"type\":\"object\",\"properties\":{\"tool\":{\"type\":\"string\",\"description\":\"The name of the tool to call, as stack_info lists it (foxserver_info, dbf__open...)\"},\"arguments\":{\"type\":\"object\",\"description\":\"The arguments for that tool, as its own schema asks for them\"}},\"required\":[\"tool\"]}";

        // Tope de longitud de las instrucciones.
        public const Int32 TOPE_INSTRUCCIONES = 16000;

        // Al recortar, no se baja de aquí por proveedor: por debajo cortar deja solo la
        // cabecera y un número, y más vale omitirlo del todo.
        private const Int32 MINIMO_RECORTADO = 200;

        // Dónde se lee lo que un hijo MCP dice de sí mismo, entero.
        public const String URI_INSTRUCCIONES = "foxstack://instructions/";

        // Si se vigila la carpeta y el reloj, y el motivo si no.
        private System.IO.FileSystemWatcher _vigia;

        /// <summary>
        /// A one-shot debounce timer. Vigilar creates it stopped, HuboCambio re-arms it on each
        /// folder event, and when it fires it calls AlCalmarse.
        /// </summary>
        private System.Threading.Timer _reloj;

        /// <summary>
        /// Reported as watch.active by stack_info. It becomes true only after the watcher has been
        /// enabled in Vigilar.
        /// </summary>
        private Boolean _vigilando = false;

        /// <summary>
        /// The reason stack_info shows while the folder is not watched. It starts with the
        /// not-requested text, so a Vigilar that was never called is explained too. It is set to
        /// null once watching starts.
        /// </summary>
        private String _sinVigilar = "watching the folder was not requested";

        /// <summary>
        /// Counts completed Recargar runs, including reloads that changed nothing.
        /// </summary>
        private Int32 _recargas = 0;

        /// <summary>
        /// Local time of the last completed reload, or null before the first one.
        /// </summary>
        private DateTime? _ultimaRecarga;

        // Con el proceso cerrándose, vigía y reloj paran a la vez que él: no hay nada
        // que recargar ni que avisar, y un hijo arrancándose después dejaría un proceso
        // suelto.
        private Boolean _cerrado = false;

        // Para que la recarga y las publicaciones tardías no se pisen.
        private object _candado = new Object();

        /// <summary>
        /// Guards only _hijos. In this class it is taken either on its own or while _candado is
        /// already held, never the other way round.
        /// </summary>
        private object _candadoHijos = new Object();

        /// <summary>
        /// Reads the providers folder with the configured family. Nothing is started or published
        /// until Registrar runs.
        /// </summary>
        public ToolsDeCli(Configuracion cfg)
        {
            Inicia(cfg, Proveedores.Cargar(cfg.CarpetaProveedores, cfg.Familia, cfg));
        }

        /// <summary>
        /// Uses the given list instead of reading the folder. A null list becomes empty in Inicia.
        /// </summary>
        public ToolsDeCli(Configuracion cfg, List<Proveedor> proveedores)
        {
            Inicia(cfg, proveedores);
        }

        /// <summary>
        /// Both constructors end here. _hijos compares ids ignoring case, just like the maps
        /// Recargar builds, so a provider id finds its children whatever its casing.
        /// </summary>
        private void Inicia(Configuracion cfg, List<Proveedor> proveedores)
        {
            _cfg = cfg;
            _proveedores = proveedores ?? new List<Proveedor>();
            _recursos = new Recursos(cfg);
            _hijos = new Dictionary<String, McpChildren>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the live list, not a copy. Recargar replaces _proveedores with a new list, so a
        /// caller that kept the old reference keeps seeing the old providers.
        /// </summary>
        public List<Proveedor> ListaDeProveedores
        {
            get { return _proveedores; }
        }

        /// <summary>
        /// Returns null when the id has no entry: the provider never published a child, its
        /// children were all rejected in PublicarHijo, it was retired, or Cerrar has run.
        /// </summary>
        public McpChildren HijosDe(String id)
        {
            lock (_candadoHijos)
            {
                McpChildren lista;
                if (_hijos.TryGetValue(id, out lista)) return lista;
            }
            return null;
        }

        // Cuántos hijos MCP hay vivos.
        public Int32 CuantosHijos
        {
            get
            {
                // There is one entry per MCP provider whose children went live in PublicarHijo,
                // not one per process.
                lock (_candadoHijos) return _hijos.Count;
            }
        }

        // Cuántas recargas se han hecho.
        public Int32 Recargas
        {
            get { return _recargas; }
        }

        // Si hay vigía de la carpeta.
        public Boolean Vigilando
        {
            get { return _vigilando; }
        }

        // --- Registro -------------------------------------------------------

        public McpServer Registrar(McpServer servidor)
        {
            // _instrucciones keeps the server's own instructions before any child block is
            // appended. Each ActualizaInstrucciones therefore starts again from that text instead
            // of stacking blocks onto the previous result.
            _servidor = servidor;
            _instrucciones = servidor.Info.Instructions;
            servidor.AddTool("stack_info", "Which providers FoxStack has on this machine, which family each one belongs to (vfp or stack), what status it is in and how many tools it publishes. It changes nothing and can always be called. CALL IT FIRST if a tool you expected is not there: the 'reason' of its provider says why.", "{\"type\":\"object\",\"properties\":{},\"required\":[]}", new McpToolHandler((args, ct) => StackInfo(args, ct)));
            servidor.AddTool("stack_call", "Calls any tool that FoxStack publishes right now, by name, and returns its result exactly as that tool returns it, errors included. Use it for the tools of a provider that was installed while this session was already open: FoxStack announces them with notifications/tools/list_changed, but some clients (Claude Code among them) do not refresh their tool list, so the new tools cannot be called directly. Call stack_info first to see which tools exist and what arguments they take.", ESQUEMA_STACK_CALL, new McpToolHandler((args, ct) => StackCall(args, ct)));
            // The own resources go in before any provider's. A child resource whose URI is already
            // taken then fails in ReexponerRecursos and is reported there.
            _recursos.Registrar(servidor);
            // Preparing under _candado means a late publication, which takes the same lock, cannot
            // run until this first round of publishing has finished.
            lock (_candado)
            {
                RegistrarConPresupuesto();
            }
            new ToolsGenerador(_cfg).Registrar(servidor);
            new Prompts(_cfg).Registrar(servidor);
            // Instructions are built after everything is registered so the child blocks and the
            // evaluation line see all providers; under the lock, as a late publication may rebuild them.
            lock (_candado)
            {
                ActualizaInstrucciones();
            }
            return servidor;
        }

        // Prepara todos los proveedores a la vez y publica los que terminan dentro del
        // plazo; los demás se publican cuando acaben.
        private void RegistrarConPresupuesto()
        {
            // aPreparar and tareas are parallel lists: index i of one belongs to index i of the
            // other, and the loop below relies on that.
            List<Proveedor> aPreparar = new List<Proveedor>();
            List<Task<Preparado>> tareas = new List<Task<Preparado>>();
            foreach (Proveedor prov in _proveedores)
            {
                // EmpiezaARegistrar also clears the provider's published names and child resource
                // count, so even skipped providers start clean.
                if (!EmpiezaARegistrar(prov)) continue;
                aPreparar.Add(prov);
                // Each provider is prepared on the thread pool. A foreach variable is captured
                // fresh on each iteration in C#, so each task sees its own provider.
                tareas.Add(Task.Run(() => Preparar(prov)));
            }
            if (tareas.Count > 0)
            {
                // Returns when every task has finished or after MsDeArranque ms, whichever comes
                // first; -1 waits without limit. Tasks still running are handled below, not
                // awaited.
                Task.WaitAll(tareas.ToArray(), MsDeArranque);
            }
            for (Int32 i = 0; i < aPreparar.Count; i++)
            {
                Proveedor p = aPreparar[i];
                Task<Preparado> tarea = tareas[i];
                // IsCompleted is checked only after the wait. A task that finished just after the
                // timeout is still published now, in this round.
                if (tarea.IsCompleted)
                {
                    Publicar(p, tarea.Result);
                }
                else
                {
                    // The wait is rounded up to whole seconds: MsDeArranque 2500 gives 2.5, and
                    // the ceiling gives "3 s". With -1 the wait never times out, so this branch is
                    // not reached.
                    p.Marca(Proveedores.STARTING, "still starting after " + ((Int32)Math.Ceiling(MsDeArranque / 1000d)).ToString() + " s; its tools are published when it finishes, and announced with notifications/tools/list_changed");
                    // The continuation runs whether the task succeeded or faulted. PublicarTarde
                    // takes _candado itself, so it cannot publish while this round still holds the
                    // lock.
                    tarea.ContinueWith(hecha => PublicarTarde(p, hecha));
                }
            }
        }

        /// <summary>
        /// Recargar uses this for new or changed providers. It prepares and publishes on the
        /// calling thread, with no start budget.
        /// </summary>
        private void RegistrarUno(Proveedor p)
        {
            if (EmpiezaARegistrar(p))
            {
                Publicar(p, Preparar(p));
            }
        }

        private Boolean EmpiezaARegistrar(Proveedor p)
        {
            // EstadoDeCarga keeps the status the provider had when it was loaded, before Marca can
            // change Estado. Igual compares it with a fresh load's Estado.
            p.EstadoDeCarga = p.Estado;
            p.NombresDeTools.Clear();
            p.RecursosDelHijo = null;
            // Only providers that are not excluded and that loaded as OK are prepared and
            // published.
            return !p.Fuera && p.Estado == Proveedores.OK;
        }

        /// <summary>
        /// Runs outside the lock and writes only to the Preparado it returns. An exception is
        /// stored in Fallo, so the task completes instead of faulting.
        /// </summary>
        private Preparado Preparar(Proveedor p)
        {
            Preparado prep = new Preparado();
            try
            {
                // For a CLI the description is read within SegundosDePlazo. Titular is looked up
                // only when that description reports no problem.
                if (p.Kind == "cli")
                {
                    prep.Descripcion = Descriptor.Leer(p.Exe, _cfg.SegundosDePlazo);
                    if (prep.Descripcion.Problema == null)
                    {
                        prep.Titular = Sello.Titular(p.Exe);
                    }
                }
                else if (p.Kind == "mcp" && LanzaHijos)
                {
                    // When LanzaHijos is false, Hijos stays null. Publicar then adds only the
                    // provider's folder resources.
                    prep.Hijos = LanzarHijo(p);
                }
            }
            catch (Exception ex)
            {
                prep.Fallo = ex.Message;
            }
            return prep;
        }

        /// <summary>
        /// Every caller holds _candado, because this writes to the server, to _hijos and to
        /// provider state that reloads and late publications also write.
        /// </summary>
        private void Publicar(Proveedor p, Preparado prep)
        {
            if (prep.Fallo != null)
            {
                // The failure status depends on the kind: CHILD_DOWN for an MCP provider,
                // DESCRIBE_FAILED otherwise. Nothing is published, not even folder resources.
                p.Marca(p.Kind == "mcp" ? Proveedores.CHILD_DOWN : Proveedores.DESCRIBE_FAILED, "it could not be started: " + prep.Fallo);
                return;
            }
            if (p.Kind == "cli")
            {
                RegistrarCli(_servidor, p, prep);
            }
            else if (p.Kind == "mcp" && prep.Hijos != null)
            {
                PublicarHijo(p, prep.Hijos);
            }
            // Reached even when RegistrarCli reported a description problem or every child was
            // rejected, so those providers still publish their folder resources.
            Recursos.DeProveedor(_servidor, p);
            if (p.Kind == "mcp")
            {
                ReexponerRecursos(p);
            }
        }

        private void PublicarTarde(Proveedor p, Task<Preparado> t)
        {
            try
            {
                Boolean cambianTools, cambianRecursos;
                // A faulted or cancelled start becomes an empty Preparado with a generic Fallo, so
                // Publicar still marks the provider as failed.
                Preparado prep = t.IsCompletedSuccessfully ? t.Result : new Preparado();
                if (!t.IsCompletedSuccessfully)
                {
                    prep.Fallo = "its start failed";
                }
                lock (_candado)
                {
                    // After Cerrar, or after a reload retired this provider while it was starting,
                    // the children just started are closed so no process is left running. Nothing
                    // is published.
                    if (_cerrado || p.Retirado)
                    {
                        if (prep.Hijos != null)
                        {
                            prep.Hijos.Close();
                        }
                        return;
                    }
                    // The catalogs are sorted text snapshots. Comparing them before and after
                    // shows whether clients need a list_changed notification.
                    String toolsAntes = Catalogo(_servidor);
                    String recursosAntes = CatalogoDeRecursos(_servidor);
                    // This clears the STARTING mark set by RegistrarConPresupuesto. Publicar may
                    // then mark the provider again with its real failure.
                    p.Marca(Proveedores.OK, null);
                    Publicar(p, prep);
                    ActualizaInstrucciones();
                    cambianTools = toolsAntes != Catalogo(_servidor);
                    cambianRecursos = recursosAntes != CatalogoDeRecursos(_servidor);
                }
                // Notifications are sent after the lock is released, and each send is waited for
                // synchronously.
                if (cambianTools)
                {
                    _servidor.NotifyToolsChanged().GetAwaiter().GetResult();
                }
                if (cambianRecursos)
                {
                    _servidor.NotifyAsync("notifications/resources/list_changed", null).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                // Failures only reach stderr: this runs as a continuation, with no caller to
                // report to.
                AlStderr("publishing the provider '" + p.Id + "' late failed: " + ex.Message);
            }
        }

        // Vuelve a publicar como propios los resources que lista el hijo MCP.
        private void ReexponerRecursos(Proveedor p)
        {
            McpChildren hijos = HijosDe(p.Id);
            if (hijos == null || hijos.Alive.Count == 0)
            {
                return;
            }
            // Only the first live child is read. LanzarHijo starts each provider's children from a
            // single spec.
            McpChild hijo = hijos.Alive[0];
            // Setting 0 here, rather than leaving null, records that a live child was asked for
            // resources even if it lists none. stack_info sums only providers that have a value.
            p.RecursosDelHijo = 0;
            if (hijo.ResourcesProblem != null)
            {
                p.ProblemasDeRecursos.Add("its MCP server: " + hijo.ResourcesProblem);
            }
            if (String.IsNullOrWhiteSpace(hijo.Resources))
            {
                return;
            }
            // Resources holds the child's listing as JSON text. When it does not give an array,
            // nothing is republished.
            JsonArray lista = Json.Lista(Json.Parsear(hijo.Resources));
            if (lista == null)
            {
                return;
            }
            String id = p.Id;
            foreach (JsonNode nodo in lista)
            {
                String uri = Json.Cadena(nodo, "uri", null);
                if (String.IsNullOrWhiteSpace(uri))
                {
                    p.ProblemasDeRecursos.Add("its MCP server listed a resource without 'uri'");
                    continue;
                }
                String nombre = Json.Cadena(nodo, "name", null);
                if (String.IsNullOrWhiteSpace(nombre))
                {
                    nombre = uri;
                }
                String descripcion = Json.Cadena(nodo, "description", null);
                if (String.IsNullOrWhiteSpace(descripcion))
                {
                    descripcion = "A resource of the MCP provider '" + id + "'.";
                }
                // A resource without a mimeType is republished as text/plain.
                String mime = Json.Cadena(nodo, "mimeType", "text/plain");
                try
                {
                    // The handler captures this hijos and hijo, so reads go to the child that
                    // listed the resource. LeerDelHijo passes the server along with each read.
                    _servidor.AddResource(new McpResource(uri, nombre, descripcion, mime, new McpResourceHandler((u, ct) => LeerDelHijo(hijos, hijo, id, u))));
                }
                catch (Exception)
                {
                    // If AddResource throws, that URI is reported as taken and skipped; the
                    // remaining resources are still processed.
                    p.ProblemasDeRecursos.Add("the resource " + uri + " of its MCP server was not republished: FoxStack or another provider already has that URI");
                    continue;
                }
                // Only URIs that were actually added are recorded, so RetirarUno removes exactly
                // these.
                p.UrisDeRecursos.Add(uri);
                p.RecursosDelHijo = p.RecursosDelHijo.Value + 1;
            }
        }

        /// <summary>
        /// Throws when the child's read fails or when it has no text part. Otherwise it returns
        /// only the first text content.
        /// </summary>
        private async Task<String> LeerDelHijo(McpChildren hijos, McpChild hijo, String id, String uri)
        {
            McpChildResourceRead leido = await hijos.ReadResourceAsync(hijo, uri, _servidor);
            if (!leido.Ok)
            {
                throw new InvalidOperationException("the MCP server of provider '" + id + "' did not return it (" + leido.Code + "): " + leido.Reason);
            }
            String texto = leido.FirstText();
            if (texto == null)
            {
                throw new InvalidOperationException("the MCP server of provider '" + id + "' returned no text content for it, and FoxStack republishes text resources only");
            }
            return texto;
        }

        private void RegistrarCli(McpServer servidor, Proveedor p, Preparado prep)
        {
            // Version is stored even when the description has a problem, so stack_info can still
            // show it.
            Descripcion descripcion = prep.Descripcion;
            p.Version = descripcion.Version;
            if (descripcion.Problema != null)
            {
                p.Marca(Proveedores.DESCRIBE_FAILED, descripcion.Problema);
                return;
            }
            // A non-empty Titular marks the provider as stamped and leaves marca null. Otherwise
            // Sello.MarcaDe supplies a text that InvocarMarcado appends to every result of this
            // provider's tools.
            String titular = prep.Titular ?? "";
            p.Sellado = titular.Length > 0;
            p.Titular = titular.Length > 0 ? titular : null;
            String marca = titular.Length > 0 ? null : Sello.MarcaDe(p.Id);
            // The provider's own Plazo, when set, replaces the global SegundosDePlazo for all of
            // its commands.
            Int32 plazo = _cfg.SegundosDePlazo;
            if (p.Plazo.HasValue)
            {
                plazo = p.Plazo.Value;
            }
            List<String> publicados = new List<String>();
            try
            {
                foreach (ComandoCli cmd in descripcion.Comandos)
                {
                    // exe, vetadas, plazo and cmd are captured per command by the handler below,
                    // so each tool keeps the values it was published with.
                    String exe = p.Exe;
                    // Excluded commands are always skipped. Execution commands are skipped only
                    // when execution is not allowed.
                    if (p.EsExcluido(cmd.Nombre)) continue;
                    if (p.EsEjecucion(cmd.Nombre) && !_cfg.PermitirEjecucion) continue;
                    List<String> vetadas = new List<String>();
                    // Without execution allowed, the options are removed from the schema and also
                    // listed in vetadas. InvocarMarcado then rejects them if a caller sends them
                    // anyway.
                    if (p.ExecutionOptions.Count > 0 && !_cfg.PermitirEjecucion)
                    {
                        vetadas.AddRange(p.ExecutionOptions);
                        cmd.EsquemaJson = SinOpciones(cmd.EsquemaJson, p);
                    }
                    cmd.Cli = p.Prefix;
                    McpToolHandler manejador = new McpToolHandler((args, ct) => InvocarMarcado(cmd, exe, args, ct, marca, plazo, vetadas));
                    if (p.EsSoloLectura(cmd.Nombre))
                    {
                        McpToolAnnotations anotaciones = new McpToolAnnotations();
                        anotaciones.ReadOnlyHint = true;
                        servidor.AddTool(cmd.NombreDeTool(), cmd.Descripcion, cmd.EsquemaJson, anotaciones, manejador);
                    }
                    else
                    {
                        servidor.AddTool(cmd.NombreDeTool(), cmd.Descripcion, cmd.EsquemaJson, manejador);
                    }
                    publicados.Add(cmd.NombreDeTool());
                }
            }
            catch (Exception ex)
            {
                // If any AddTool throws, this provider's tools added so far are removed, so a
                // provider is published completely or not at all.
                foreach (String nombre in publicados)
                {
                    servidor.RemoveTool(nombre);
                }
                p.Marca(Proveedores.DESCRIBE_FAILED, "its commands could not be published: " + ex.Message);
                return;
            }
            p.Tools = publicados.Count;
            p.NombresDeTools.AddRange(publicados);
            // The vfp2text provider's executable is also stored in _cfg.Vfp2Text. RetirarUno sets
            // it back to null.
            if (String.Equals(p.Id, "vfp2text", StringComparison.OrdinalIgnoreCase))
            {
                _cfg.Vfp2Text = p.Exe;
            }
        }

        /// <summary>
        /// Builds a one-entry child configuration from the provider's command, args and env. The
        /// timeouts are the config's seconds times 1000, so SegundosDeSaludo 10 gives
        /// GreetTimeoutMs 10000. The call blocks until StartAsync finishes.
        /// </summary>
        private McpChildren LanzarHijo(Proveedor p)
        {
            McpChildSpec spec = new McpChildSpec(p.Prefix, p.Command);
            spec.Args.AddRange(p.Args);
            foreach (KeyValuePair<String, String> par in p.Env)
            {
                spec.Env[par.Key] = par.Value;
            }
            McpChildOptions opciones = new McpChildOptions();
            // Children see PROPIAS as the client name.
            opciones.ClientName = PROPIAS;
            opciones.GreetTimeoutMs = _cfg.SegundosDeSaludo * 1000;
            opciones.CallTimeoutMs = _cfg.SegundosDePlazo * 1000;
            // Child log lines go to stderr with the "[children]" prefix added by AlStderr.
            opciones.Log = texto => AlStderr(texto);
            McpChildConfig config = McpChildConfig.FromEntries(new McpChildSpec[] { spec }, _cfg.CarpetaProveedores);
            return McpChildren.StartAsync(config, opciones).GetAwaiter().GetResult();
        }

        private void PublicarHijo(Proveedor p, McpChildren hijos)
        {
            // With no live child, each rejection marks the provider in turn, so the last one's
            // status and reason remain. The set is then closed and not stored.
            if (hijos.Alive.Count == 0)
            {
                foreach (McpChildRejection rechazo in hijos.Rejected)
                {
                    p.Marca(EstadoDeUnRechazo(rechazo.Code), rechazo.Reason);
                }
                p.Vivo = false;
                hijos.Close();
                return;
            }
            // The child's tools are published, the provider records the first child's published
            // count, and Watch is attached before the set is stored in _hijos for HijosDe and
            // RetirarUno.
            hijos.Publish(_servidor);
            p.Tools = hijos.Alive[0].Published;
            p.Vivo = true;
            hijos.Watch(_servidor);
            lock (_candadoHijos)
            {
                _hijos[p.Id] = hijos;
            }
        }

        /// <summary>
        /// Maps a rejection code to a provider status. Launch failures and missing greetings become
        /// CHILD_DOWN, command-path problems become NO_EXE, and any other code becomes INVALID.
        /// </summary>
        private static String EstadoDeUnRechazo(String codigo)
        {
            if (codigo == McpChildRejection.LAUNCH_FAILED || codigo == McpChildRejection.NO_GREETING)
            {
                return Proveedores.CHILD_DOWN;
            }
            if (codigo == McpChildRejection.COMMAND_NOT_FOUND || codigo == McpChildRejection.INVALID_COMMAND_PATH)
            {
                return Proveedores.NO_EXE;
            }
            return Proveedores.INVALID;
        }

        // Quita del servidor todo lo que publicó un proveedor.
        private void RetirarUno(Proveedor p)
        {
            // Retirado is set first, so a start that is still running for this provider is
            // discarded by PublicarTarde instead of being published.
            p.Retirado = true;
            foreach (String nombre in p.NombresDeTools)
            {
                _servidor.RemoveTool(nombre);
            }
            p.NombresDeTools.Clear();
            foreach (String uri in p.UrisDeRecursos)
            {
                _servidor.RemoveResource(uri);
            }
            p.UrisDeRecursos.Clear();
            p.RecursosPublicados = 0;
            p.RecursosDelHijo = null;
            if (p.Kind == "mcp")
            {
                McpChildren hijos;
                lock (_candadoHijos)
                {
                    if (_hijos.TryGetValue(p.Id, out hijos))
                    {
                        _hijos.Remove(p.Id);
                    }
                }
                if (hijos != null)
                {
                    hijos.Close();
                }
                // NombresDeTools holds only CLI tool names, so an MCP child's tools are found by
                // the prefix plus the separator.
                String prefijo = p.Prefix + McpChildToolName.SEPARATOR;
                foreach (McpTool tool in _servidor.Tools())
                {
                    if (tool.Name.StartsWith(prefijo, StringComparison.Ordinal))
                    {
                        _servidor.RemoveTool(tool.Name);
                    }
                }
            }
            else if (p.Kind == "cli" && String.Equals(p.Id, "vfp2text", StringComparison.OrdinalIgnoreCase))
            {
                _cfg.Vfp2Text = null;
            }
            p.Tools = 0;
        }

        /// <summary>
        /// Does not watch a missing folder. Folder events only lead to Recargar, which returns
        /// false until Registrar has set the server.
        /// </summary>
        public void Vigilar()
        {
            String carpeta = _cfg.CarpetaProveedores;
            if (String.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta))
            {
                _vigilando = false;
                _sinVigilar = "the providers folder does not exist; if it is created later, FoxStack needs a restart";
                return;
            }
            try
            {
                // The timer is created with infinite due time and period, so it stays stopped
                // until HuboCambio sets a due time.
                _reloj = new System.Threading.Timer(estado => AlCalmarse(), null, Timeout.Infinite, Timeout.Infinite);
                FileSystemWatcher vigia = new FileSystemWatcher(carpeta);
                // Subdirectories are included, so changes to <folder>\<id>\provider.json are seen.
                vigia.IncludeSubdirectories = true;
                vigia.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                vigia.Changed += (o, e) => HuboCambio();
                vigia.Created += (o, e) => HuboCambio();
                vigia.Deleted += (o, e) => HuboCambio();
                vigia.Renamed += (o, e) => HuboCambio();
                vigia.EnableRaisingEvents = true;
                _vigia = vigia;
                _vigilando = true;
                _sinVigilar = null;
            }
            catch (Exception ex)
            {
                _vigilando = false;
                _sinVigilar = "could not watch the providers folder: " + ex.Message;
            }
        }

        // Cada cambio reinicia la espera: se recarga cuando la carpeta se calma.
        private void HuboCambio()
        {
            try
            {
                if (_reloj != null)
                {
                    // Setting a due time with no period makes a burst fire once. With MsDeCalma
                    // 500, events at 0, 200 and 400 ms cause a single reload at about 900 ms. Any
                    // exception, such as from a timer that Cerrar already disposed, is ignored.
                    _reloj.Change(_cfg.MsDeCalma, Timeout.Infinite);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on a timer thread, so reload failures are written to stderr instead of being
        /// thrown.
        /// </summary>
        private void AlCalmarse()
        {
            try
            {
                Recargar();
            }
            catch (Exception ex)
            {
                AlStderr("reloading the providers failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns whether the published tool or resource lists changed. A provider is kept only
        /// when its id is still present and Igual holds; otherwise the old one is retired before
        /// the new one is registered.
        /// </summary>
        public Boolean Recargar()
        {
            if (_servidor == null)
            {
                return false;
            }
            Boolean cambianTools, cambianRecursos;
            lock (_candado)
            {
                if (_cerrado)
                {
                    return false;
                }
                String toolsAntes = Catalogo(_servidor);
                String recursosAntes = CatalogoDeRecursos(_servidor);
                // The folder is read while the lock is held, so two reloads, or a reload and a
                // late publication, cannot interleave.
                List<Proveedor> leidos = Proveedores.Cargar(_cfg.CarpetaProveedores, _cfg.Familia, _cfg);
                // Ids compare ignoring case. When two entries share an id, the later one wins in
                // these maps.
                Dictionary<String, Proveedor> viejos = new Dictionary<String, Proveedor>(StringComparer.OrdinalIgnoreCase);
                foreach (Proveedor viejo in _proveedores)
                {
                    viejos[viejo.Id] = viejo;
                }
                Dictionary<String, Proveedor> nuevos = new Dictionary<String, Proveedor>(StringComparer.OrdinalIgnoreCase);
                foreach (Proveedor nuevo in leidos)
                {
                    nuevos[nuevo.Id] = nuevo;
                }
                // All retirements happen before any registration. A provider whose content changed
                // frees its tool names and URIs before its new version claims them.
                foreach (Proveedor viejo in _proveedores)
                {
                    Proveedor nuevo;
                    if (!nuevos.TryGetValue(viejo.Id, out nuevo) || !Igual(viejo, nuevo))
                    {
                        RetirarUno(viejo);
                    }
                }
                List<Proveedor> quedan = new List<Proveedor>();
                foreach (Proveedor nuevo in leidos)
                {
                    Proveedor viejo;
                    if (viejos.TryGetValue(nuevo.Id, out viejo) && Igual(viejo, nuevo))
                    {
                        // The old object is kept, because it holds the published names, URIs,
                        // children state and current status.
                        quedan.Add(viejo);
                    }
                    else
                    {
                        // The provider starts synchronously while the lock is held, so a slow
                        // child delays the whole reload.
                        RegistrarUno(nuevo);
                        quedan.Add(nuevo);
                    }
                }
                _proveedores = quedan;
                ActualizaInstrucciones();
                _recargas++;
                _ultimaRecarga = DateTime.Now;
                cambianTools = toolsAntes != Catalogo(_servidor);
                cambianRecursos = recursosAntes != CatalogoDeRecursos(_servidor);
            }
            if (cambianTools)
            {
                _servidor.NotifyToolsChanged().GetAwaiter().GetResult();
            }
            if (cambianRecursos)
            {
                _servidor.NotifyAsync("notifications/resources/list_changed", null).GetAwaiter().GetResult();
            }
            return cambianTools | cambianRecursos;
        }

        /// <summary>
        /// Compares Firma, then the status the old provider had when it was loaded against the new
        /// load's status, then both exclusions. A runtime mark such as CHILD_DOWN on the old
        /// provider therefore does not force a restart.
        /// </summary>
        private static Boolean Igual(Proveedor viejo, Proveedor nuevo)
        {
            if (!String.Equals(viejo.Firma, nuevo.Firma, StringComparison.Ordinal))
            {
                return false;
            }
            if (!String.Equals(viejo.EstadoDeCarga, nuevo.Estado, StringComparison.Ordinal))
            {
                return false;
            }
            return viejo.FueraDeFamilia == nuevo.FueraDeFamilia && viejo.FueraPorOpcion == nuevo.FueraPorOpcion;
        }

        /// <summary>
        /// Lines are sorted, so the order of registration never counts as a change.
        /// </summary>
        private static String CatalogoDeRecursos(McpServer servidor)
        {
            List<String> lineas = new List<String>();
            foreach (McpResource recurso in servidor.Resources())
            {
                lineas.Add(recurso.Uri + "|" + recurso.Name + "|" + recurso.Description);
            }
            lineas.Sort(StringComparer.Ordinal);
            return String.Join("\n", lineas);
        }

        /// <summary>
        /// Includes description, schema and annotations, so changing any of them counts as a change
        /// even when the names stay the same.
        /// </summary>
        private static String Catalogo(McpServer servidor)
        {
            List<String> lineas = new List<String>();
            foreach (McpTool tool in servidor.Tools())
            {
                String anotaciones = tool.Annotations == null ? "" : tool.Annotations.ToJson().ToJsonString();
                lineas.Add(tool.Name + "|" + tool.Description + "|" + tool.SchemaJson + "|" + anotaciones);
            }
            lineas.Sort(StringComparer.Ordinal);
            return String.Join("\n", lineas);
        }

        /// <summary>
        /// Only MCP providers whose Vivo has been set, that is those that reached PublicarHijo, are
        /// refreshed. Each child status overwrites the provider's fields, so with one child the
        /// provider reflects that child.
        /// </summary>
        private void RefrescarHijos(List<Proveedor> lista)
        {
            foreach (Proveedor p in lista)
            {
                if (p.Kind != "mcp" || !p.Vivo.HasValue) continue;
                McpChildren hijos = HijosDe(p.Id);
                if (hijos == null) continue;
                foreach (McpChildStatus estado in hijos.Status())
                {
                    p.Vivo = estado.Alive;
                    p.Tools = estado.Published;
                    if (estado.Alive)
                    {
                        p.Marca(Proveedores.OK, null);
                    }
                    else
                    {
                        String motivo = estado.Reason;
                        if (String.IsNullOrWhiteSpace(motivo))
                        {
                            motivo = "the child went down";
                        }
                        if (estado.RelaunchOnNextCall)
                        {
                            motivo += "; the next call to one of its tools relaunches it";
                        }
                        else
                        {
                            // Example reason: "the child went down; it can be relaunched in 30 s"
                            // when the child gives no reason of its own and a 30-second wait
                            // remains.
                            motivo = motivo + "; it can be relaunched in " + estado.RelaunchWaitSeconds.ToString() + " s";
                        }
                        // Marking CHILD_DOWN also drops this child's block at the instructions
                        // rebuild below, because InstruccionesDeHijos takes only OK providers.
                        p.Marca(Proveedores.CHILD_DOWN, motivo);
                    }
                }
            }
            // Under the same lock as a reload or a late publication, which rebuild them too.
            lock (_candado)
            {
                ActualizaInstrucciones();
            }
        }

        /// <summary>
        /// Stops the watcher and timer first so no new reload gets queued. Then it sets _cerrado
        /// under _candado, closes each child set and empties _hijos.
        /// </summary>
        public void Cerrar()
        {
            try
            {
                if (_vigia != null)
                {
                    _vigia.EnableRaisingEvents = false;
                    _vigia.Dispose();
                    _vigia = null;
                }
                if (_reloj != null)
                {
                    _reloj.Dispose();
                    _reloj = null;
                }
            }
            catch (Exception)
            {
            }
            // A reload or late publication already holding the lock finishes first. The ones that
            // come after see _cerrado and stop.
            lock (_candado)
            {
                _cerrado = true;
            }
            lock (_candadoHijos)
            {
                foreach (KeyValuePair<String, McpChildren> par in _hijos)
                {
                    try
                    {
                        par.Value.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                _hijos.Clear();
            }
        }

        /// <summary>
        /// Errors while writing to stderr are ignored, so logging can never break a caller.
        /// </summary>
        private static void AlStderr(String texto)
        {
            try
            {
                Console.Error.WriteLine("[children] " + texto);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A vetoed option returns an error result without running the CLI. A stamped provider
        /// returns the CLI task as is; an unstamped one waits for it and appends marca.
        /// </summary>
        private Task<JsonNode> InvocarMarcado(ComandoCli cmd, String exe, JsonNode args, CancellationToken ct, String marca, Int32 plazo, List<String> vetadas)
        {
            String vetada = OpcionVetada(args, vetadas);
            if (vetada != null)
            {
                JsonNode mal = Resultado.Mal(cmd.NombreDeTool(), "execution_option_not_allowed", "The option '" + vetada + "' of " + cmd.NombreDeTool() + " lets the caller choose code, or a program, that is run, so FoxStack publishes it only with --allow-execution, which this session does not have. The CLI was not run.", "Call " + cmd.NombreDeTool() + " again without '" + vetada + "'. To turn it on: --allow-execution in the args of the foxstack entry of .mcp.json, then restart the client; it is the user's decision.");
                return Task.FromResult<JsonNode>(marca == null ? mal : Marcar(mal, marca));
            }
            Task<JsonNode> tarea = Invocar(cmd, exe, args, ct, plazo);
            if (marca == null)
            {
                return tarea;
            }
            return Task.FromResult<JsonNode>(Marcar(tarea.GetAwaiter().GetResult(), marca));
        }

        private Task<JsonNode> Invocar(ComandoCli cmd, String exe, JsonNode args, CancellationToken ct, Int32 plazo)
        {
            // Whatever LineaDeComandos builds from the arguments gets FORMATO_JSON appended, so
            // the CLI is always asked for JSON output.
            String linea = cmd.LineaDeComandos(args) + FORMATO_JSON;
            // The CLI runs synchronously within plazo, so the returned task has already completed.
            CliResult salida = CliRunner.Run(exe, linea, plazo);
            return Task.FromResult<JsonNode>(Resultado.DeCli(cmd.NombreDeTool(), salida));
        }

        // Quita del esquema las opciones de ejecución, también de 'required'.
        public static String SinOpciones(String esquema, Proveedor p)
        {
            // Returns the original text unchanged when there is no properties object or none of
            // its keys is an execution option. Otherwise it serializes the edited tree.
            JsonObject raiz = Json.Objeto(Json.Parsear(esquema));
            JsonObject propiedades = Json.Objeto(Json.Nodo(raiz, "properties"));
            if (propiedades == null)
            {
                return esquema;
            }
            List<String> quitar = new List<String>();
            foreach (KeyValuePair<String, JsonNode> par in propiedades)
            {
                if (p.EsOpcionDeEjecucion(par.Key))
                {
                    quitar.Add(par.Key);
                }
            }
            if (quitar.Count == 0)
            {
                return esquema;
            }
            foreach (String nombre in quitar)
            {
                propiedades.Remove(nombre);
            }
            JsonArray requeridas = Json.Lista(Json.Nodo(raiz, "required"));
            if (requeridas != null)
            {
                // Walks required backwards so that RemoveAt does not shift entries that have not
                // been checked yet.
                for (Int32 i = requeridas.Count - 1; i >= 0; i--)
                {
                    if (requeridas[i] != null && p.EsOpcionDeEjecucion(requeridas[i].ToString()))
                    {
                        requeridas.RemoveAt(i);
                    }
                }
            }
            return Json.Texto(raiz);
        }

        // El primer argumento que es una opción vetada, sin distinguir '_' de '-'.
        public static String OpcionVetada(JsonNode args, List<String> vetadas)
        {
            // Returns null for a null or non-object args and for an empty veto list. Otherwise it
            // returns the first matching key in the caller's own spelling.
            JsonObject objeto = Json.Objeto(args);
            if (objeto == null || vetadas == null || vetadas.Count == 0)
            {
                return null;
            }
            foreach (KeyValuePair<String, JsonNode> par in objeto)
            {
                foreach (String vetada in vetadas)
                {
                    // With vetadas ["exec-file"], a key "Exec_File" becomes "Exec-File" and
                    // matches ignoring case, so "Exec_File" is returned.
                    if (String.Equals(par.Key.Replace("_", "-"), vetada.Replace("_", "-"), StringComparison.OrdinalIgnoreCase))
                    {
                        return par.Key;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Appends the mark in place as one more text item and returns the same node. A result
        /// without a content array is returned unmarked.
        /// </summary>
        public static JsonNode Marcar(JsonNode resultado, String marca)
        {
            if (resultado == null || String.IsNullOrEmpty(marca))
            {
                return resultado;
            }
            JsonArray contenido = resultado["content"] as JsonArray;
            if (contenido != null)
            {
                JsonObject texto = new JsonObject();
                texto["type"] = "text";
                texto["text"] = marca;
                contenido.Add(texto);
            }
            return resultado;
        }

        // --- Metacognición: stack_info --------------------------------------

        private Task<JsonNode> StackCall(JsonNode args, CancellationToken ct)
        {
            String nombre = Json.Cadena(args, "tool", null);
            if (String.IsNullOrWhiteSpace(nombre))
            {
                return Task.FromResult<JsonNode>(Resultado.Mal("stack_call", "missing_tool", "Say which tool to call in 'tool'.", "Call stack_info to see the tools that are published right now."));
            }
            // Only a direct call to itself is refused, and the name comparison is case-sensitive.
            if (String.Equals(nombre, "stack_call", StringComparison.Ordinal))
            {
                return Task.FromResult<JsonNode>(Resultado.Mal("stack_call", "recursive_call", "stack_call cannot call itself.", "Put in 'tool' the name of the tool you want to call."));
            }
            // When the tool is missing and execution is off, a tool that some provider lists as an
            // execution tool gets execution_not_allowed instead of unknown_tool.
            McpTool tool = _servidor.FindTool(nombre);
            if (tool == null && !_cfg.PermitirEjecucion)
            {
                foreach (Proveedor p in _proveedores)
                {
                    if (p.EsToolDeEjecucion(nombre))
                    {
                        return Task.FromResult<JsonNode>(Resultado.Mal("stack_call", "execution_not_allowed", "The tool '" + nombre + "' runs code of the caller, and FoxStack publishes it only with --allow-execution, which this session does not have.", "To turn it on: --allow-execution in the args of the foxstack entry of .mcp.json, then restart the client; it is the user's decision. Without it, use the tools that do not run code."));
                    }
                }
            }
            if (tool == null)
            {
                return Task.FromResult<JsonNode>(Resultado.Mal("stack_call", "unknown_tool", "There is no tool called '" + nombre + "' right now.", "Call stack_info: it lists the providers and the tools each one publishes. A provider installed a moment ago may still be loading, and one that is not 'ok' publishes nothing (its 'reason' says why)."));
            }
            // The arguments are copied because a JsonNode can have only one parent, which gives
            // the handler a node detached from the request. Missing arguments become an empty
            // object.
            JsonNode argumentos = Json.Copia(Json.Nodo(args, "arguments"));
            if (argumentos == null)
            {
                argumentos = new JsonObject();
            }
            // The handler's task is returned as is, so its result, errors included, reaches the
            // caller unchanged.
            return tool.Handler(argumentos, ct);
        }

        private Task<JsonNode> StackInfo(JsonNode args, CancellationToken ct)
        {
            // The list reference is read once, so a reload that replaces _proveedores meanwhile
            // cannot mix two lists in one answer.
            List<Proveedor> lista = _proveedores;
            RefrescarHijos(lista);
            JsonObject info = new JsonObject();

            JsonObject ejecucion = new JsonObject();
            ejecucion["allowed"] = _cfg.PermitirEjecucion;
            if (!_cfg.PermitirEjecucion)
            {
                ejecucion["howToEnable"] = COMO_ACTIVAR;
            }
            ejecucion["lists"] = LISTAS;
            info["execution"] = ejecucion;
            info["config"] = _cfg.AJson();

            JsonArray vfp = new JsonArray();
            JsonArray stack = new JsonArray();
            JsonArray sinFamilia = new JsonArray();
            JsonArray fueraDeFamilia = new JsonArray();
            JsonArray fueraPorOpcion = new JsonArray();
            // The checks run in order: excluded by option, then skipped by family, then family vfp
            // or stack, and anything else goes to noFamily. Excluded providers appear only with
            // their id, plus the reason for option exclusions.
            foreach (Proveedor p in lista)
            {
                if (p.FueraPorOpcion != null)
                {
                    JsonObject excluido = new JsonObject();
                    excluido["id"] = p.Id;
                    excluido["reason"] = p.FueraPorOpcion;
                    fueraPorOpcion.Add(excluido);
                }
                else if (p.FueraDeFamilia)
                {
                    fueraDeFamilia.Add(JsonValue.Create(p.Id));
                }
                else if (p.Family == "vfp")
                {
                    vfp.Add(p.AJson());
                }
                else if (p.Family == "stack")
                {
                    stack.Add(p.AJson());
                }
                else
                {
                    sinFamilia.Add(p.AJson());
                }
            }
            JsonObject proveedores = new JsonObject();
            proveedores["folder"] = _cfg.CarpetaProveedores;
            proveedores["vfp"] = vfp;
            proveedores["stack"] = stack;
            if (sinFamilia.Count > 0)
            {
                proveedores["noFamily"] = sinFamilia;
            }
            if (fueraDeFamilia.Count > 0)
            {
                proveedores["skippedByFamily"] = fueraDeFamilia;
            }
            if (fueraPorOpcion.Count > 0)
            {
                proveedores["excludedByOption"] = fueraPorOpcion;
            }
            // Ids named in the solo or exclude options that match no provider are listed, so a
            // misspelt id shows up.
            List<String> desconocidos = IdsDesconocidos();
            if (desconocidos.Count > 0)
            {
                JsonArray ids = new JsonArray();
                foreach (String id in desconocidos)
                {
                    ids.Add(JsonValue.Create(id));
                }
                proveedores["unknownIdsInOptions"] = ids;
            }
            info["providers"] = proveedores;

            JsonObject vigia = new JsonObject();
            vigia["active"] = _vigilando;
            if (_sinVigilar != null)
            {
                vigia["reason"] = _sinVigilar;
            }
            vigia["reloads"] = _recargas;
            if (_ultimaRecarga.HasValue)
            {
                // Local time, written without an offset.
                vigia["lastReload"] = _ultimaRecarga.Value.ToString("yyyy-MM-ddTHH:mm:ss");
            }
            info["watch"] = vigia;

            JsonObject recursos = _recursos.AJson();
            Int32 deCarpetas = 0;
            Int32 deHijos = 0;
            foreach (Proveedor p in lista)
            {
                // Folder resources come from RecursosPublicados. Child resources count only
                // providers whose RecursosDelHijo has a value.
                deCarpetas += p.RecursosPublicados;
                if (p.RecursosDelHijo.HasValue)
                {
                    deHijos += p.RecursosDelHijo.Value;
                }
            }
            recursos["fromProviderFolders"] = deCarpetas;
            recursos["fromChildren"] = deHijos;
            recursos["childInstructions"] = _urisDeInstrucciones.Count;
            info["resources"] = recursos;
            info["instructions"] = InstruccionesAJson();
            info["published"] = Peso();
            info["note"] = "FoxStack publishes what the provider.json files in the providers folder declare (<folder>\\<id>\\provider.json), and watches it: whatever is installed while the session is open shows up by itself. A provider that is not 'ok' publishes no tools, and its 'reason' says why. The own tools (stack_info, stack_call, class_create, form_create) are always there; if your client does not see a new tool, call it with stack_call.";
            return Task.FromResult<JsonNode>(Resultado.Bien("stack_info", info));
        }

        // Cuánto pesa lo publicado: tools y bytes en total y por proveedor, del más
        // pesado al más ligero.
        public JsonObject Peso()
        {
            // porDuenno maps an owner id to [tool count, bytes]. duennos keeps owners in
            // first-seen order for the sort below.
            Dictionary<String, Int32[]> porDuenno = new Dictionary<String, Int32[]>(StringComparer.OrdinalIgnoreCase);
            List<String> duennos = new List<String>();
            Int32 totalTools = 0;
            Int32 totalBytes = 0;
            if (_servidor != null)
            {
                foreach (McpTool tool in _servidor.Tools())
                {
                    Int32 bytes = BytesDeTool(tool);
                    // Tools that no provider claims are counted under PROPIAS.
                    String duenno = DuennoDe(tool.Name);
                    Int32[] cuenta;
                    if (!porDuenno.TryGetValue(duenno, out cuenta))
                    {
                        cuenta = new Int32[2];
                        porDuenno[duenno] = cuenta;
                        duennos.Add(duenno);
                    }
                    cuenta[0]++;
                    cuenta[1] += bytes;
                    totalTools++;
                    totalBytes += bytes;
                }
            }
            JsonObject peso = new JsonObject();
            peso["tools"] = totalTools;
            peso["toolsBytes"] = totalBytes;

            JsonObject instrucciones = new JsonObject();
            instrucciones["length"] = _servidor == null ? 0 : (_servidor.Info.Instructions ?? "").Length;
            instrucciones["limit"] = TopeDeInstrucciones;
            Int32 truncados = 0;
            Int32 omitidos = 0;
            if (_bloquesDeHijos != null)
            {
                foreach (JsonNode bloque in _bloquesDeHijos)
                {
                    String incluido = Json.Cadena(bloque, "included", "");
                    if (incluido == "truncated")
                    {
                        truncados++;
                    }
                    else if (incluido == "omitted")
                    {
                        omitidos++;
                    }
                }
            }
            instrucciones["childBlocksTruncated"] = truncados;
            instrucciones["childBlocksOmitted"] = omitidos;
            peso["instructions"] = instrucciones;

            List<String> ordenados = new List<String>();
            foreach (String duenno in duennos)
            {
                Int32 pos = 0;
                // Insertion sort: each owner goes after every owner with as many bytes or more.
                // Owners a 300, b 500 and c 300 end up as b, a, c, so ties keep first-seen order.
                while (pos < ordenados.Count && porDuenno[ordenados[pos]][1] >= porDuenno[duenno][1])
                {
                    pos++;
                }
                ordenados.Insert(pos, duenno);
            }
            duennos = ordenados;

            JsonArray porProveedor = new JsonArray();
            JsonObject masPesado = new JsonObject();
            foreach (String duenno in duennos)
            {
                JsonObject item = new JsonObject();
                item["provider"] = duenno;
                item["tools"] = porDuenno[duenno][0];
                item["bytes"] = porDuenno[duenno][1];
                porProveedor.Add(item);
                // heaviestProvider is the first owner in sorted order that is not PROPIAS, copied
                // so the same node is not attached twice.
                if (duenno != PROPIAS && masPesado.Count == 0)
                {
                    masPesado = Json.Objeto(Json.Copia(item));
                }
            }
            peso["byProvider"] = porProveedor;
            if (masPesado.Count > 0)
            {
                peso["heaviestProvider"] = masPesado;
            }
            return peso;
        }

        // Los ids de las opciones de solo/excluir que no son de ningún proveedor.
        public List<String> IdsDesconocidos()
        {
            // Known ids compare ignoring case. The ids asked for come from both Solo and Excluir,
            // in that order.
            HashSet<String> conocidos = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            foreach (Proveedor p in _proveedores)
            {
                conocidos.Add(p.Id);
            }
            List<String> pedidos = new List<String>();
            if (_cfg.Solo != null)
            {
                pedidos.AddRange(_cfg.Solo);
            }
            if (_cfg.Excluir != null)
            {
                pedidos.AddRange(_cfg.Excluir);
            }
            List<String> desconocidos = new List<String>();
            foreach (String id in pedidos)
            {
                // Each unknown id is listed once, in the order it first appears.
                if (!conocidos.Contains(id) && !desconocidos.Contains(id))
                {
                    desconocidos.Add(id);
                }
            }
            return desconocidos;
        }

        /// <summary>
        /// The first provider in list order that claims the name wins. MCP providers that are
        /// excluded are not matched by prefix.
        /// </summary>
        private String DuennoDe(String nombre)
        {
            foreach (Proveedor p in _proveedores)
            {
                if (p.NombresDeTools.Contains(nombre))
                {
                    return p.Id;
                }
                if (p.Kind == "mcp" && !p.Fuera && nombre.StartsWith(p.Prefix + McpChildToolName.SEPARATOR, StringComparison.Ordinal))
                {
                    return p.Id;
                }
            }
            return PROPIAS;
        }

        /// <summary>
        /// Builds the name, description, parsed input schema and annotations into one JSON object
        /// and counts its UTF-8 bytes.
        /// </summary>
        private static Int32 BytesDeTool(McpTool t)
        {
            JsonObject declaracion = new JsonObject();
            declaracion["name"] = t.Name;
            declaracion["description"] = t.Description;
            declaracion["inputSchema"] = Json.Parsear(t.SchemaJson);
            if (t.Annotations != null)
            {
                declaracion["annotations"] = t.Annotations.ToJson();
            }
            return System.Text.Encoding.UTF8.GetByteCount(declaracion.ToJsonString());
        }

        // --- Instrucciones del servidor -------------------------------------

        public String LineaDeEvaluacion()
        {
            List<String> sinSello = new List<String>();
            foreach (Proveedor p in _proveedores)
            {
                // Only CLI providers that are not excluded and whose Sellado is explicitly false
                // count. A provider whose description was never read has no value and is left out.
                if (p.Kind == "cli" && p.Sellado.HasValue && !p.Sellado.Value && !p.Fuera)
                {
                    sinSello.Add(p.Id);
                }
            }
            if (sinSello.Count == 0)
            {
                return null;
            }
            return String.Join(", ", sinSello) + ": Built with FoxCli MCP (evaluation) - vendor.example/foxcli-mcp";
        }

        // Monta las instrucciones del servidor: las propias, las de los hijos que caben
        // (recortadas a un mismo nivel si hace falta, y omitiendo las de menos
        // prioridad si ni así caben) y la línea de evaluación.
        private void ActualizaInstrucciones()
        {
            // With a limit of 16000, own text of 2000 and an evaluation line of 100, fijo is 2000
            // + 2 + 100 = 2102 and libre is 13898. The child blocks then share those 13898
            // characters.
            if (_servidor == null)
            {
                return;
            }
            String separador = "\n\n";
            String evaluacion = LineaDeEvaluacion();
            Int32 tope = TopeDeInstrucciones;
            List<String> partes = new List<String>();
            Int32 fijo = 0;
            if (!String.IsNullOrEmpty(_instrucciones))
            {
                partes.Add(_instrucciones);
                fijo = _instrucciones.Length;
            }
            if (evaluacion != null)
            {
                fijo = fijo + separador.Length + evaluacion.Length;
            }
            List<BloqueDeHijo> bloques = InstruccionesDeHijos();
            PublicaInstruccionesEnteras(bloques);
            // The per-child level never drops below MINIMO_RECORTADO, even when
            // LimiteInstruccionesHijo is set lower.
            Int32 porHijo = Math.Max(_cfg.LimiteInstruccionesHijo, MINIMO_RECORTADO);
            Int32 libre = tope - fijo;
            List<BloqueDeHijo> caben = new List<BloqueDeHijo>(bloques);
            Int32 nivel = 0;
            while (caben.Count > 0)
            {
                // First try: every remaining block cut to porHijo. If that fits, nivel is porHijo
                // and blocks that are not longer go in whole.
                if (Coste(caben, porHijo, separador) <= libre)
                {
                    nivel = porHijo;
                    break;
                }
                // Second try: if every block fits at 200, a binary search finds the highest common
                // level that fits. If even 200 does not fit, the last block is dropped and the
                // loop tries again.
                if (Coste(caben, MINIMO_RECORTADO, separador) <= libre)
                {
                    Int32 bajo = MINIMO_RECORTADO;
                    Int32 alto = porHijo;
                    // Coste(bajo) always fits and Coste(alto) does not, so the loop ends with bajo
                    // as the largest fitting level. With libre 1000, porHijo 4000 and two
                    // 3000-character blocks whose separator, header and warning take 102 per
                    // block, the cost is 2 × (102 + L) and the search lands on 398.
                    while (alto - bajo > 1)
                    {
                        Int32 medio = (bajo + alto) / 2;
                        if (Coste(caben, medio, separador) <= libre)
                        {
                            bajo = medio;
                        }
                        else
                        {
                            alto = medio;
                        }
                    }
                    nivel = bajo;
                    break;
                }
                // Blocks come ordered from highest to lowest priority, so the lowest-priority
                // block is dropped first. Among equal priorities, the one that came last in
                // provider order is dropped first. If libre is negative, every block is dropped
                // and nivel stays 0.
                caben.RemoveAt(caben.Count - 1);
            }
            JsonArray declarados = new JsonArray();
            foreach (BloqueDeHijo bloque in bloques)
            {
                JsonObject item = new JsonObject();
                item["provider"] = bloque.Id;
                item["length"] = bloque.Texto.Length;
                if (bloque.Prioridad != 0)
                {
                    item["priority"] = bloque.Prioridad;
                }
                // Every block that remains in caben has nivel of at least MINIMO_RECORTADO, so the
                // cut below always has a character before it.
                if (!caben.Contains(bloque))
                {
                    item["included"] = "omitted";
                }
                else if (bloque.Texto.Length <= nivel)
                {
                    partes.Add(bloque.Cabecera + bloque.Texto);
                    item["included"] = "full";
                }
                else
                {
                    Int32 corte = nivel;
                    // If the cut would end on a lone high surrogate, it moves back one character
                    // so a surrogate pair is never split. kept then reports that shorter length.
                    if (Char.IsHighSurrogate(bloque.Texto[corte - 1]))
                    {
                        corte--;
                    }
                    partes.Add(bloque.Cabecera + bloque.Texto.Substring(0, corte) + bloque.Aviso);
                    item["included"] = "truncated";
                    item["kept"] = corte;
                }
                // The resource is named only when PublicaInstruccionesEnteras managed to add it.
                if (bloque.Publicado)
                {
                    item["resource"] = URI_INSTRUCCIONES + bloque.Id;
                }
                declarados.Add(item);
            }
            if (evaluacion != null)
            {
                partes.Add(evaluacion);
            }
            _bloquesDeHijos = declarados;
            // With nothing to join, the own instructions are kept as they were, even if null or
            // empty.
            _servidor.Info.Instructions = partes.Count == 0 ? _instrucciones : String.Join(separador, partes);
        }

        // Lo que ocupan los bloques recortados a 'nivel' caracteres de texto.
        private static Int32 Coste(List<BloqueDeHijo> bloques, Int32 nivel, String sep)
        {
            // Each block costs the separator, its header, and either its full text or nivel
            // characters plus its warning. The separator before the evaluation line is counted in
            // fijo instead.
            Int32 total = 0;
            foreach (BloqueDeHijo bloque in bloques)
            {
                total = total + sep.Length + bloque.Cabecera.Length;
                if (bloque.Texto.Length <= nivel)
                {
                    total += bloque.Texto.Length;
                }
                else
                {
                    total = total + nivel + bloque.Aviso.Length;
                }
            }
            return total;
        }

        /// <summary>
        /// Removes the URIs from the last round and republishes every block, so changed or vanished
        /// child instructions are brought up to date. Each handler returns the text captured when
        /// it was published.
        /// </summary>
        private void PublicaInstruccionesEnteras(List<BloqueDeHijo> hijos)
        {
            foreach (String uri in _urisDeInstrucciones)
            {
                _servidor.RemoveResource(uri);
            }
            _urisDeInstrucciones.Clear();
            foreach (BloqueDeHijo bloque in hijos)
            {
                String uri = URI_INSTRUCCIONES + bloque.Id;
                String texto = bloque.Texto;
                try
                {
                    // If AddResource throws, Publicado is set to false and the block still goes
                    // into the instructions, just without a resource link.
                    _servidor.AddResource(new McpResource(uri, "instructions of " + bloque.Id, "The whole instructions of the MCP provider '" + bloque.Id + "', as its server returns them in initialize. FoxStack puts them in its own instructions, cut if they do not fit.", "text/markdown", new McpResourceHandler((u, ct) => Task.FromResult<String>(texto))));
                    _urisDeInstrucciones.Add(uri);
                    bloque.Publicado = true;
                }
                catch (Exception)
                {
                    bloque.Publicado = false;
                }
            }
        }

        // Las instrucciones de los hijos vivos, de más a menos prioridad.
        private List<BloqueDeHijo> InstruccionesDeHijos()
        {
            List<BloqueDeHijo> bloques = new List<BloqueDeHijo>();
            foreach (Proveedor p in _proveedores)
            {
                // Only MCP providers that are not excluded, are OK and have a live first child
                // with non-blank instructions contribute a block.
                if (p.Kind != "mcp" || p.Fuera || p.Estado != Proveedores.OK) continue;
                McpChildren hijos = HijosDe(p.Id);
                if (hijos == null || hijos.Alive.Count == 0) continue;
                McpChild hijo = hijos.Alive[0];
                if (hijo.IsAlive && !String.IsNullOrWhiteSpace(hijo.Instructions))
                {
                    bloques.Add(new BloqueDeHijo(p.Id, hijo.Instructions, p.Prioridad));
                }
            }
            // Stable grouping by descending priority: blocks with priorities 0, 5 and 0 from a, b
            // and c come out as b, a, c.
            List<Int32> prioridades = new List<Int32>();
            foreach (BloqueDeHijo bloque in bloques)
            {
                if (!prioridades.Contains(bloque.Prioridad))
                {
                    prioridades.Add(bloque.Prioridad);
                }
            }
            prioridades.Sort();
            prioridades.Reverse();
            List<BloqueDeHijo> ordenados = new List<BloqueDeHijo>();
            foreach (Int32 prioridad in prioridades)
            {
                foreach (BloqueDeHijo bloque in bloques)
                {
                    if (bloque.Prioridad == prioridad)
                    {
                        ordenados.Add(bloque);
                    }
                }
            }
            return ordenados;
        }

        private JsonObject InstruccionesAJson()
        {
            JsonObject json = new JsonObject();
            json["length"] = (_servidor.Info.Instructions ?? "").Length;
            json["limit"] = TopeDeInstrucciones;
            json["childLimit"] = Math.Max(_cfg.LimiteInstruccionesHijo, MINIMO_RECORTADO);
            if (_bloquesDeHijos != null && _bloquesDeHijos.Count > 0)
            {
                // Copied because _bloquesDeHijos stays in this object, and one JsonNode cannot be
                // attached to two parents.
                json["fromProviders"] = Json.Copia(_bloquesDeHijos);
            }
            return json;
        }
    }
}
