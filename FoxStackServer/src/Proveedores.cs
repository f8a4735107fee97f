// ============================================================================
// FoxStack.Server / Proveedores.cs
// ============================================================================
// Qué proveedores se publican y con qué nombre.
//
// Cada proveedor es una carpeta con un provider.json. FoxStack lee la carpeta
// y publica lo que encuentra; el prefijo lo manda el provider.json. Para que
// aparezca un CLI nuevo se crea su carpeta, sin recompilar el bridge.
//
// family: si no viene (Proveedores.Cargar sin familia) se publica todo lo que
// encuentra. Con familia:
//   - sólo se publican los proveedores de esa familia; los demás se marcan
//     FueraDeFamilia: es elección del dueño, no un fallo;
//   - los prefijos reservados de FoxStack (stack, class, form) siguen fuera:
//     nadie consigue por un provider.json tools que se llamen stack_*.
//
// Una carpeta que no vale es un proveedor inválido con su motivo, no un fallo
// del arranque: así el dueño se entera de qué le falta.
// ============================================================================

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Talvivio.Mcp.Server;

namespace FoxStack.Server
{
  public static class Proveedores
  {
    public const string FICHERO = "provider.json";
    public const string CARPETA = "providers";
    public const string VARIABLE = "FOXSTACK_PROVIDERS";

    // Estados de un proveedor.
    public const string OK = "ok";
    public const string INVALID = "invalid";
    public const string NO_EXE = "no_exe";
    public const string DESCRIBE_FAILED = "describe_failed";
    public const string DUPLICATE = "duplicate";
    public const string CHILD_DOWN = "child_down";
    public const string STARTING = "starting";

    // builtin desaparece. Un provider.json que lo siga pidiendo se para aquí, con
    // esta línea, en vez de publicarse sin herramientas.
    public const string BUILTIN_RETIRADO = "kind builtin has been retired: register the provider with kind cli. foxengine 2.0 is a FoxCli CLI and its tools come from its describe (foxengine_table_*, foxengine_project_*, foxengine_init, foxengine_build); use the 'exclude' key to drop the compatibility verbs (table, project, create)";

    // -----------------------------------------------------------------------
    // plazo: un número entero mayor que 0. Cualquier otra cosa (0, negativo,
    // no numérico o ausente) devuelve 0, "ninguno".
    // -----------------------------------------------------------------------
    public static int Segundos(JsonNode n)
    {
      // Only a JSON number is read. A numeric string such as "30" counts as not declared.
      if (n == null || n.GetValueKind() != System.Text.Json.JsonValueKind.Number) return 0;
      try
      {
        // GetValue<int> throws for fractions or values outside int range. The catch turns those
        // into 0 too.
        int v = n.GetValue<int>();
        return v > 0 ? v : 0; // un número negativo o un 0 cuentan como no declarado
      }
      catch (Exception) { return 0; }
    }

    // -----------------------------------------------------------------------
    // lista de nombres de comando: "exclude", "execution" y "executionOptions" del
    // provider.json. Devuelve null si el nodo no es una lista; los elementos nulos o
    // vacíos se saltan.
    // -----------------------------------------------------------------------
    public static List<string> ListaDeComandos(JsonNode n)
    {
      JsonArray a = Json.Lista(n);
      if (a == null) return null;
      List<string> lista = new List<string>();
      foreach (JsonNode item in a)
      {
        if (item == null) continue;
        // ToString of a non-string item gives its JSON text, so the number 5 becomes the name "5".
        string nombre = item.ToString().Trim();
        if (nombre.Length > 0) lista.Add(nombre);
      }
      return lista;
    }

    // -----------------------------------------------------------------------
    // Prefijos que no pueden usar los proveedores: son de las tools de FoxStack.
    // -----------------------------------------------------------------------
    public static string[] PrefijosReservados()
    {
      return new string[] { "stack", "class", "form" };
    }

    // -----------------------------------------------------------------------
    // Cargar: lee carpeta/*/provider.json y devuelve los proveedores.
    //
    // Si la carpeta no existe devuelve lista vacía.
    // -----------------------------------------------------------------------
    public static List<Proveedor> Cargar(string carpeta, string familia)
    {
      return Cargar(carpeta, familia, null);
    }

    // cfg además marca, por opción del dueño, los proveedores que se quedan fuera
    // (--only, --exclude). Con cfg null no se marca nada.
    public static List<Proveedor> Cargar(string carpeta, string familia, Configuracion cfg)
    {
      List<Proveedor> todos = new List<Proveedor>();
      if (string.IsNullOrWhiteSpace(carpeta)) return todos;
      if (!Directory.Exists(carpeta)) return todos;

      string[] dirs = Directory.GetDirectories(carpeta);
      // Sorting before the loop makes the duplicate rule deterministic: of two folders with the
      // same id or prefix, the one that sorts first, ignoring case, always keeps it.
      Array.Sort(dirs, StringComparer.OrdinalIgnoreCase); // orden estable entre reinicios

      foreach (string d in dirs)
      {
        Proveedor p = Leer(d);
        // Invalid providers are left out of the family filter so they stay reported as invalid
        // with their reason, not hidden as belonging to another family.
        if (!string.IsNullOrWhiteSpace(familia) && p.Estado != INVALID
          && !string.Equals(p.Family, familia, StringComparison.OrdinalIgnoreCase))
          p.FueraDeFamilia = true; // de la otra familia: no se publica
        // The owner's exclusion is set before MarcaDuplicados runs, so a provider left out by
        // --only or --exclude never takes an id or prefix from one that is published.
        if (cfg != null) p.FueraPorOpcion = cfg.FueraPorOpcion(p.Id);
        todos.Add(p);
      }
      // This runs after every folder is read, because duplicates are judged over the whole sorted
      // list.
      MarcaDuplicados(todos);
      return todos;
    }

    // -----------------------------------------------------------------------
    // Marca como duplicado el proveedor cuyo id o prefijo ya tiene otro anterior.
    // Los prefijos reservados empiezan ocupados por FoxStack. Los inválidos y los
    // que quedan fuera no se marcan ni ocupan id.
    // -----------------------------------------------------------------------
    public static void MarcaDuplicados(List<Proveedor> lista)
    {
      Dictionary<string, string> porId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      Dictionary<string, string> porPrefijo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      // The null value marks a prefix held by FoxStack itself, so the message can tell that case
      // apart from a clash with another provider.
      foreach (string r in PrefijosReservados()) porPrefijo[r] = null; // null: lo tiene FoxStack
      foreach (Proveedor p in lista)
      {
        // Skipped entries do not claim anything. An invalid or excluded folder cannot block a
        // later valid one.
        if (p.Estado == Proveedores.INVALID || p.Fuera) continue;
        // The id check comes first, so a provider that repeats both the id and the prefix is
        // reported only for the id.
        if (porId.ContainsKey(p.Id)) { p.Marca(DUPLICATE, "the id '" + p.Id + "' was already taken by the folder '" + porId[p.Id] + "'"); continue; }
        if (porPrefijo.ContainsKey(p.Prefix))
        {
          if (porPrefijo[p.Prefix] == null) p.Marca(DUPLICATE, "the prefix '" + p.Prefix + "' belongs to FoxStack's own tools");
          else p.Marca(DUPLICATE, "the prefix '" + p.Prefix + "' was already taken by the provider '" + porPrefijo[p.Prefix] + "'");
          continue;
        }
        // The id map stores the folder name and the prefix map stores the id; each message names
        // what the earlier holder is known by.
        porId[p.Id] = Path.GetFileName(p.Carpeta);
        porPrefijo[p.Prefix] = p.Id;
      }
    }

    // -----------------------------------------------------------------------
    // Leer una carpeta: lee provider.json y lo evalúa.
    //
    // Devuelve siempre un proveedor. Si no se puede leer o no es válido, el estado
    // lo dice y el motivo va con Marca; así el aviso del arranque puede nombrarlo.
    // -----------------------------------------------------------------------
    public static Proveedor Leer(string carpeta)
    {
      string ficha = Path.Combine(carpeta, FICHERO);
      if (!File.Exists(ficha))
        return Vacio(carpeta).Marca(INVALID, "missing provider.json");

      string texto;
      try { texto = File.ReadAllText(ficha); }
      catch (Exception ex) { return Vacio(carpeta).Marca(INVALID, "could not read provider.json: " + ex.Message); }

      return Evaluar(texto, carpeta);
    }

    private static Proveedor Vacio(string carpeta)
    {
      // The folder name is a placeholder identity until Evaluar has checked the real id.
      return new Proveedor
      {
        Carpeta = carpeta,
        Id = Path.GetFileName(carpeta),
        Prefix = Path.GetFileName(carpeta)
      };
    }

    // -----------------------------------------------------------------------
    // Evaluar: el criterio del provider.json, separado de leerlo del disco.
    //
    // Comprueba:
    //   - identidad: id válido e igual a la carpeta, prefijo válido;
    //   - kind y family, con lo que admite cada uno;
    //   - las claves opcionales (resources, readonly, timeoutSeconds, priority,
    //     exclude, execution, executionOptions);
    //   - en un mcp, command, args y env; en un cli, exe, que tiene que existir.
    // -----------------------------------------------------------------------
    public static Proveedor Evaluar(string texto, string carpeta)
    {
      Proveedor p = Vacio(carpeta);
      // La firma del proveedor: el texto del provider.json, y más abajo la fecha y el
      // tamaño de los ficheros de los que depende. Cambia cuando cambia cualquiera.
      p.Firma = texto;
      JsonObject obj = Json.Objeto(Json.Parsear(texto));
      if (obj == null) return p.Marca(INVALID, "provider.json is not a valid JSON object");

      string id = Json.Cadena(obj, "id", null);
      if (string.IsNullOrWhiteSpace(id)) return p.Marca(INVALID, "the key 'id' is missing");
      if (!NombreValido(id)) return p.Marca(INVALID, "'id' only takes lowercase letters, digits and '-': '" + id + "'");
      // This check ignores case, but NombreValido above already requires lowercase. The folder
      // name may differ only in case, for example the folder "Hora" with the id "hora".
      if (!string.Equals(id, Path.GetFileName(carpeta), StringComparison.OrdinalIgnoreCase))
        return p.Marca(INVALID, "'id' is '" + id + "' and the folder is called '" + Path.GetFileName(carpeta) + "': they must be the same");
      p.Id = id;
      p.Prefix = id;

      string kind = Json.Cadena(obj, "kind", null);
      p.Kind = kind;
      if (string.IsNullOrWhiteSpace(kind)) return p.Marca(INVALID, "the key 'kind' is missing");
      // "builtin" is accepted here only so it can be rejected below with the retirement message
      // instead of a generic error. Esta compares ordinally, so "CLI" is invalid.
      if (!Esta(kind, new string[] { "cli", "mcp", "builtin" }))
        return p.Marca(INVALID, "'kind' must be cli or mcp, not '" + kind + "'");

      string family = Json.Cadena(obj, "family", null);
      p.Family = family;
      if (string.IsNullOrWhiteSpace(family)) return p.Marca(INVALID, "the key 'family' is missing");
      // Family is checked before the builtin rejection, so a retired builtin with a bad family
      // reports the family first.
      if (!Esta(family, new string[] { "vfp", "stack" }))
        return p.Marca(INVALID, "'family' must be vfp or stack, not '" + family + "'");

      // builtin queda fuera. No se valida nada más porque no va a valer nunca.
      if (string.Equals(kind, "builtin", StringComparison.OrdinalIgnoreCase))
        return p.Marca(INVALID, BUILTIN_RETIRADO);

      string prefijo = Json.Cadena(obj, "prefix", null);
      // Without "prefix" the prefix stays equal to the id.
      if (!string.IsNullOrWhiteSpace(prefijo))
      {
        if (!NombreValido(prefijo)) return p.Marca(INVALID, "'prefix' only takes lowercase letters, digits and '-': '" + prefijo + "'");
        p.Prefix = prefijo;
      }

      string descripcion = Json.Cadena(obj, "description", null);
      if (!string.IsNullOrWhiteSpace(descripcion)) p.Description = UnaLinea(descripcion);

      // resources: la carpeta del contexto curado del proveedor, resuelta contra la
      // carpeta del provider.json. La fecha y el tamaño de su index.json entran en la firma.
      if (Json.Nodo(obj, "resources") != null)
      {
        string rec = Json.Cadena(obj, "resources", null);
        // A present but empty or non-string "resources" is an error, not the same as leaving the
        // key out.
        if (string.IsNullOrWhiteSpace(rec)) return p.Marca(INVALID, "'resources' must be the path of a folder");
        try
        {
          if (Path.IsPathRooted(rec)) p.Recursos = Path.GetFullPath(rec);
          else p.Recursos = Path.GetFullPath(Path.Combine(carpeta, rec));
        }
        catch (Exception ex) { return p.Marca(INVALID, "'resources' is not a valid path: " + ex.Message); }
        try
        {
          FileInfo ix = new FileInfo(Path.Combine(p.Recursos, "index.json"));
          // A missing index.json adds nothing to the signature. Any error reading it is ignored,
          // because the signature is only used to notice changes.
          if (ix.Exists) p.Firma += "\n|resources|" + ix.LastWriteTimeUtc.Ticks + "|" + ix.Length;
        }
        catch (Exception) { }
      }

      // readonly: qué comandos no cambian nada. Se acepta en cualquier kind.
      if (Json.Nodo(obj, "readonly") != null)
      {
        JsonArray ro = Json.Lista(Json.Nodo(obj, "readonly"));
        if (ro == null) return p.Marca(INVALID, "'readonly' must be a list of commands");
        foreach (JsonNode n in ro)
          if (n != null) p.Readonly.Add(n.ToString());
      }

      // timeoutSeconds: el plazo de los comandos de este proveedor. Sólo vale en un
      // kind cli y tiene que ser un número entero mayor que 0.
      if (Json.Nodo(obj, "timeoutSeconds") != null)
      {
        // Segundos returns 0 for 1.5, "30", -5 or a value outside int range, so all of these give
        // the invalid message.
        int plazo = Segundos(Json.Nodo(obj, "timeoutSeconds"));
        if (plazo <= 0)
          return p.Marca(INVALID, "'timeoutSeconds' must be a whole number of seconds greater than 0");
        // Kind is compared ordinally to "cli"; this matches because Esta has already forced the
        // exact lowercase spelling.
        if (p.Kind != "cli")
          return p.Marca(INVALID, "'timeoutSeconds' is for the tools of a cli provider, not of a " + p.Kind);
        p.Plazo = plazo;
      }

      // priority: el orden de las instrucciones de los mcp. Se acepta cualquier número
      // entero, incluido 0 o negativo; en un proveedor que no es mcp es inválido.
      if (Json.Nodo(obj, "priority") != null)
      {
        JsonNode val = Json.Nodo(obj, "priority");
        int prio;
        // The value must be a JSON number that also parses as an int. So 2 passes, -3 passes, 2.5
        // fails and "2" fails.
        if (val.GetValueKind() != System.Text.Json.JsonValueKind.Number || !int.TryParse(val.ToString(), out prio))
          return p.Marca(INVALID, "'priority' must be a whole number");
        if (p.Kind != "mcp")
          return p.Marca(INVALID, "'priority' orders the instructions of mcp providers, and this one is " + p.Kind);
        p.Prioridad = prio;
      }

      // exclude: los comandos de una CLI que NO se publican aunque describe los ofrezca.
      // Sólo en un cli.
      if (Json.Nodo(obj, "exclude") != null)
      {
        if (p.Kind != "cli")
          return p.Marca(INVALID, "'exclude' is for the commands of a cli provider, not of a " + p.Kind);
        List<string> excluidos = ListaDeComandos(Json.Nodo(obj, "exclude"));
        if (excluidos == null) return p.Marca(INVALID, "'exclude' must be a list of command names");
        p.Exclude = excluidos;
      }

      // execution: los comandos de esta CLI que se ejecutan por el trato de ejecución.
      // Sólo en un cli.
      if (Json.Nodo(obj, "execution") != null)
      {
        if (p.Kind != "cli")
          return p.Marca(INVALID, "'execution' is for the commands of a cli provider, not of a " + p.Kind);
        List<string> ejec = ListaDeComandos(Json.Nodo(obj, "execution"));
        if (ejec == null) return p.Marca(INVALID, "'execution' must be a list of command names");
        p.Execution = ejec;
      }

      // executionOptions: las opciones de esta CLI que viajan así, aparte de los
      // comandos de execution. Sólo en un cli.
      if (Json.Nodo(obj, "executionOptions") != null)
      {
        if (p.Kind != "cli")
          return p.Marca(INVALID, "'executionOptions' is for the options of a cli provider, not of a " + p.Kind);
        List<string> ejec = ListaDeComandos(Json.Nodo(obj, "executionOptions"));
        if (ejec == null) return p.Marca(INVALID, "'executionOptions' must be a list of option names");
        p.ExecutionOptions = ejec;
      }

      // kind mcp: el hijo se levanta con command, args y env de su provider.json.
      if (kind == "mcp") return LeerMcp(p, obj, carpeta);

      string exe = Json.Cadena(obj, "exe", null);
      if (string.IsNullOrWhiteSpace(exe)) return p.Marca(INVALID, "the key 'exe' is missing (required in kind " + kind + ")");

      // exe: absoluto o relativo a la carpeta del provider.json; tiene que existir.
      try
      {
        if (Path.IsPathRooted(exe)) p.Exe = Path.GetFullPath(exe);
        else p.Exe = Path.GetFullPath(Path.Combine(carpeta, exe));
      }
      catch (Exception ex) { return p.Marca(INVALID, "'exe' is not a valid path: " + ex.Message); }
      if (!File.Exists(p.Exe))
        return p.Marca(NO_EXE, "does not exist: " + p.Exe);

      // La firma suma la fecha y el tamaño del exe y, si existe, los de su manifiesto
      // de comandos: la fecha sola no basta para notar un exe recompilado.
      try
      {
        // Size and write time are both added, so a rebuild that keeps the timestamp but changes
        // the length still changes the signature.
        FileInfo fexe = new FileInfo(p.Exe);
        p.Firma += "\n|exe|" + fexe.LastWriteTimeUtc.Ticks + "|" + fexe.Length;
        FileInfo manifiesto = new FileInfo(Sello.Manifiesto(p.Exe));
        if (manifiesto.Exists) p.Firma += "\n|commands|" + manifiesto.LastWriteTimeUtc.Ticks + "|" + manifiesto.Length;
      }
      catch (Exception) { }

      return p;
    }

    // -----------------------------------------------------------------------
    // LeerMcp: un provider.json kind "mcp".
    //
    // El hijo se levanta con lo que pide el propio provider.json (command, args, env).
    // -----------------------------------------------------------------------
    private static Proveedor LeerMcp(Proveedor p, JsonObject o, string carpeta)
    {
      string comando = Json.Cadena(o, "command", null);
      if (string.IsNullOrWhiteSpace(comando)) return p.Marca(INVALID, "the key 'command' is missing (required in kind mcp)");

      // el prefijo es el alias de sus tools (<prefix>__<tool>): uno que no vale no se
      // publica, se dice aquí.
      if (!McpChildToolName.AliasIsValid(p.Prefix))
        return p.Marca(INVALID, "the prefix of an mcp is the alias of its tools (<prefix>__<tool>): lowercase letters, digits and '-', starting with a letter and 16 at most, not '" + p.Prefix + "'");

      if (Json.Nodo(o, "args") != null)
      {
        JsonArray args = Json.Lista(Json.Nodo(o, "args"));
        if (args == null) return p.Marca(INVALID, "'args' must be a list");
        foreach (JsonNode n in args) if (n != null) p.Args.Add(n.ToString());
      }

      if (Json.Nodo(o, "env") != null)
      {
        JsonObject env = Json.Objeto(Json.Nodo(o, "env"));
        if (env == null) return p.Marca(INVALID, "'env' must be an object");
        foreach (KeyValuePair<string, JsonNode> par in env)
          p.Env[par.Key] = par.Value == null ? "" : par.Value.ToString();
      }

      // command se resuelve contra la carpeta del proveedor, como exe, y tiene que existir.
      try
      {
        if (Path.IsPathRooted(comando)) p.Command = Path.GetFullPath(comando);
        else p.Command = Path.GetFullPath(Path.Combine(carpeta, comando));
      }
      catch (Exception ex) { return p.Marca(INVALID, "'command' is not a valid path: " + ex.Message); }
      // Like exe, a command path that does not exist is NO_EXE, not INVALID.
      if (!File.Exists(p.Command)) return p.Marca(NO_EXE, "does not exist: " + p.Command);

      return p;
    }

    // -----------------------------------------------------------------------
    // Validación del nombre: minúsculas, dígitos y guiones, empezando por
    // letra o dígito.
    // -----------------------------------------------------------------------
    public static bool NombreValido(string nombre)
    {
      if (string.IsNullOrEmpty(nombre)) return false;
      // The pattern accepts a leading digit and trailing or repeated hyphens, for example "9--a-".
      return Regex.IsMatch(nombre, "^[a-z0-9][a-z0-9-]*$");
    }

    private static bool Esta(string valor, string[] lista)
    {
      // The comparison is ordinal and case-sensitive, so kind and family must be lowercase in
      // provider.json.
      foreach (string s in lista) if (string.Equals(s, valor, StringComparison.Ordinal)) return true;
      return false;
    }

    // Una sola línea: CRLF, LF y CR sueltos pasan a espacio, y se recorta.
    public static string UnaLinea(string texto)
    {
      if (texto == null) return null;
      return texto.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim();
    }
  }
}
