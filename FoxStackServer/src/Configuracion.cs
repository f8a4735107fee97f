// ============================================================================
// FoxStack.Server / Configuracion.cs
// ============================================================================
// Las opciones que el usuario mueve sin recompilar.
//
// Hay dos sitios y gana el segundo:
//   1. foxstack.json,
//   2. argumentos de línea de comandos.
//
// El exe de cada CLI NO entra aquí: cada provider.json declara el suyo. Las
// claves de modos retirados ("clis", las del modo HTTP) y las renombradas se
// ignoran y se avisan.
// ============================================================================

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace FoxStack.Server
{
  /// <summary>
  /// Built in three steps: DesdeFichero, then AplicaArgumentos, then ResuelveProveedores. Problema
  /// then rejects bad values instead of correcting them.
  /// </summary>
  public class Configuracion
  {
    public const string NOMBRE_FICHERO = "foxstack.json";

    // El saludo (instructions) de un hijo mcp: cuántos caracteres se pasan como
    // mucho, y el mínimo que se admite configurar.
    public const int LIMITE_INSTRUCCIONES_HIJO = 3000;
    public const int MINIMO_INSTRUCCIONES_HIJO = 200;

    // Las claves del modo HTTP, que se quitó: si aparecen en foxstack.json se avisan
    // como ignoradas (ClavesHttpIgnoradas).
    public static string[] ClavesHttp()
    {
      return new string[] { "http", "host", "puerto", "token" };
    }

    // Las claves que se han traducido: par alternado clave vieja, nombre nuevo. Las
    // viejas se ignoran y se avisan como "viejo -> nuevo".
    public static string[] ClavesRenombradas()
    {
      return new string[]
      {
        "segundosDePlazo", "timeoutSeconds",
        "permitirEjecucion", "allowExecution",
        "recursos", "resources"
      };
    }

    public string Vfp2Text { get; set; }

    public string CarpetaProveedores { get; set; }

    /// <summary>Familia a publicar: "vfp" o "stack". Vacío o null: todos.</summary>
    public string Familia { get; set; }

    /// <summary>Lo único que se publica (--only). null: nada acotado.</summary>
    public List<string> Solo { get; set; }

    /// <summary>Lo que no se publica (--exclude). Gana sobre "only".</summary>
    public List<string> Excluir { get; set; }

    /// <summary>Cuánto del saludo (instructions) de un hijo de mcp se pasa.</summary>
    public int LimiteInstruccionesHijo { get; set; }

    // Lo que en el JSON sobraba: se avisa en AJson.
    public List<string> ClavesHttpIgnoradas { get; set; }
    public bool ClisIgnoradas { get; set; }

    // Las claves traducidas que se encontraron, como "viejo -> nuevo".
    public List<string> ClavesViejasIgnoradas { get; set; }

    public int SegundosDePlazo { get; set; }

    /// <summary>
    /// Lo que se espera a que cada hijo mcp salude.
    /// </summary>
    public int SegundosDeSaludo { get; set; }

    public int SegundosDeArranque { get; set; }

    public int MsDeCalma { get; set; }

    public string Recursos { get; set; }

    // Permitir la ejecución (--allow-execution o "allowExecution"). Por defecto no.
    public bool PermitirEjecucion { get; set; }

    public Configuracion()
    {
      // Los valores que quedan cuando ni el json ni los argumentos aportan nada.
      SegundosDePlazo = 120;
      SegundosDeSaludo = 30;
      SegundosDeArranque = 15;
      MsDeCalma = 500;
      PermitirEjecucion = false;
      LimiteInstruccionesHijo = LIMITE_INSTRUCCIONES_HIJO;
      ClavesHttpIgnoradas = new List<string>();
      ClisIgnoradas = false;
      ClavesViejasIgnoradas = new List<string>();
    }

    // -----------------------------------------------------------------------
    // La carpeta de proveedores, en el orden en que gana quien la declara:
    //   --providers, FOXSTACK_PROVIDERS, "providers" al lado del ejecutable.
    // -----------------------------------------------------------------------
    public static string CarpetaDeProveedores(string opcion, string variable, string porDefecto)
    {
      // A relative path resolves against the current working directory, not the executable's
      // folder. Only the default is anchored to the executable.
      if (!string.IsNullOrWhiteSpace(opcion)) return Path.GetFullPath(opcion);
      if (!string.IsNullOrWhiteSpace(variable)) return Path.GetFullPath(variable);
      return porDefecto;
    }

    /// <summary>
    /// Resuelve la carpeta de proveedores tras la lectura de opciones: --providers,
    /// variable FOXSTACK_PROVIDERS y "providers" junto al ejecutable.
    /// </summary>
    public Configuracion ResuelveProveedores()
    {
      CarpetaProveedores = CarpetaDeProveedores(CarpetaProveedores, Environment.GetEnvironmentVariable(Proveedores.VARIABLE),
        Path.Combine(AppContext.BaseDirectory, Proveedores.CARPETA));
      return this;
    }

    // -----------------------------------------------------------------------
    // Lee foxstack.json si existe. Ausente son los valores por defecto;
    // presente y que no sea JSON es un error del arranque.
    // -----------------------------------------------------------------------
    public static Configuracion DesdeFichero(string ruta)
    {
      Configuracion c = new Configuracion();
      if (string.IsNullOrWhiteSpace(ruta)) return c;
      // A missing file is not an error; the constructor's defaults stand.
      if (!File.Exists(ruta)) return c;

      string texto = File.ReadAllText(ruta);
      JsonNode n = Json.Parsear(texto);
      // Only text that does not parse fails here. Valid JSON that is not an object still returns
      // defaults, and the warnings for unknown keys are skipped.
      if (n == null) throw new InvalidOperationException("The configuration file '" + ruta + "' is not valid JSON.");

      c.SegundosDePlazo = Json.Entero(n, "timeoutSeconds", c.SegundosDePlazo);
      c.SegundosDeSaludo = Json.Entero(n, "greetTimeoutSeconds", c.SegundosDeSaludo);
      c.SegundosDeArranque = Json.Entero(n, "startupBudgetSeconds", c.SegundosDeArranque);
      c.MsDeCalma = Json.Entero(n, "reloadQuietMs", c.MsDeCalma);
      c.PermitirEjecucion = Json.Logico(n, "allowExecution", c.PermitirEjecucion);
      c.Recursos = Json.Cadena(n, "resources", c.Recursos);
      c.LimiteInstruccionesHijo = Json.Entero(n, "childInstructionsLimit", c.LimiteInstruccionesHijo);
      // "only" and "exclude" accept a list or a single string. The string is split like the --only
      // argument.
      if (Json.Nodo(n, "only") != null) c.Solo = IdsDeNodo(Json.Nodo(n, "only"));
      if (Json.Nodo(n, "exclude") != null) c.Excluir = IdsDeNodo(Json.Nodo(n, "exclude"));

      // Lo que el fichero trae y el bridge no lleva:
      JsonObject o = Json.Objeto(n);
      if (o != null)
      {
        // Las claves de la puerta HTTP (se quitó con el modo): se apuntan para avisar.
        foreach (string k in ClavesHttp()) if (o.ContainsKey(k)) c.ClavesHttpIgnoradas.Add(k);
        // Just having the key counts; its value is never read.
        c.ClisIgnoradas = o.ContainsKey("clis");
        // Las claves traducidas: la que se ignore se avisa con su nombre nuevo.
        string[] rec = ClavesRenombradas();
        // The list holds pairs: old name at an even index, new name right after. The step of 2
        // depends on its length staying even.
        for (int i = 0; i < rec.Length; i += 2)
          if (o.ContainsKey(rec[i])) c.ClavesViejasIgnoradas.Add(rec[i] + " -> " + rec[i + 1]);
      }

      return c;
    }

    // -----------------------------------------------------------------------
    // Los argumentos mandan sobre el json. Desconocidos se ignoran: lo que no se
    // entiende ahora no debería tumbar la sesión.
    // -----------------------------------------------------------------------
    public Configuracion AplicaArgumentos(string[] args)
    {
      if (args == null) return this;
      for (int i = 0; i < args.Length; i++)
        switch (args[i].ToLowerInvariant())
        {
          case "--stdio":
            break;
          case "--timeout":
            string t;
            // A value that is not an integer keeps the previous timeout instead of failing;
            // Problema only catches values that parse but are 0 or below.
            if (Siguiente(args, ref i, out t)) SegundosDePlazo = AEntero(t, SegundosDePlazo);
            break;
          case "--providers":
            string ruta;
            if (Siguiente(args, ref i, out ruta)) CarpetaProveedores = ruta;
            break;
          case "--family":
            string fam;
            // Familia is lowered here so Problema's exact comparison with "vfp" and "stack"
            // accepts "--family VFP".
            if (Siguiente(args, ref i, out fam)) Familia = fam.ToLowerInvariant();
            break;
          case "--only":
            string so;
            // A repeated --only or --exclude replaces the earlier list; lists are not merged.
            if (Siguiente(args, ref i, out so)) Solo = Ids(so);
            break;
          case "--exclude":
            string no;
            if (Siguiente(args, ref i, out no)) Excluir = Ids(no);
            break;
          case "--resources":
            string recursos;
            if (Siguiente(args, ref i, out recursos)) Recursos = recursos;
            break;
          case "--allow-execution":
            PermitirEjecucion = true;
            break;
        }
      return this;
    }

    private static bool Siguiente(string[] args, ref int i, out string valor)
    {
      valor = null;
      // A flag at the end with no value is ignored. Whatever comes next is taken as the value,
      // even another flag, so "--only --exclude" makes "--exclude" the value.
      if (i + 1 >= args.Length) return false;
      i = i + 1;
      valor = args[i];
      return true;
    }

    // "hora,gaia" o "hora gaia" a lista en minúsculas; dedup estable, vacíos fuera.
    public static List<string> Ids(string texto)
    {
      List<string> ids = new List<string>();
      if (string.IsNullOrWhiteSpace(texto)) return ids;
      // Commas, spaces and semicolons all separate ids. "Hora, gaia;hora" gives ["hora", "gaia"].
      foreach (string p in texto.Split(new char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
      {
        string id = p.Trim().ToLowerInvariant();
        if (id.Length > 0 && !ids.Contains(id)) ids.Add(id);
      }
      return ids;
    }

    private static List<string> IdsDeNodo(JsonNode n)
    {
      JsonArray a = Json.Lista(n);
      // A non-list node is split from its text, so "hora,gaia" in the JSON works like the
      // argument.
      if (a == null) return Ids(n.ToString());
      List<string> partes = new List<string>();
      foreach (JsonNode item in a) if (item != null) partes.Add(item.ToString());
      return Ids(string.Join(",", partes));
    }

    /// <summary>
    /// El motivo de no publicar un proveedor POR OPCIÓN (--only / --exclude), o null si
    /// no lo afecta ninguna.
    /// </summary>
    public string FueraPorOpcion(string id)
    {
      if (string.IsNullOrWhiteSpace(id)) return null;
      string buscado = id.ToLowerInvariant();
      // Exclude is tested first, so an id in both lists reads "excluded by --exclude".
      if (Excluir != null && Excluir.Contains(buscado)) return "excluded by --exclude";
      // An empty --only list means no restriction, not "publish nothing".
      if (Solo != null && Solo.Count > 0 && !Solo.Contains(buscado)) return "not in --only";
      return null;
    }

    private static int AEntero(string texto, int porDefecto)
    {
      int n;
      if (int.TryParse(texto, out n)) return n;
      return porDefecto;
    }

    // -----------------------------------------------------------------------
    // Lo que el arranque puede comprobar: un valor malo es un fallo visible,
    // no un default silencioso.
    // -----------------------------------------------------------------------
    public string Problema()
    {
      if (SegundosDePlazo <= 0) return "The timeout must be greater than zero seconds.";
      if (SegundosDeSaludo <= 0) return "greetTimeoutSeconds must be greater than zero.";
      if (SegundosDeArranque <= 0) return "startupBudgetSeconds must be greater than zero.";
      if (MsDeCalma <= 0) return "reloadQuietMs must be greater than zero.";
      if (LimiteInstruccionesHijo < MINIMO_INSTRUCCIONES_HIJO)
        return "childInstructionsLimit must be at least " + MINIMO_INSTRUCCIONES_HIJO + " characters: below that, a provider's instructions say nothing.";
      // Only ids are checked here. An id in --only that matches no folder is not reported.
      string malo = IdNoValido(Solo) ?? IdNoValido(Excluir);
      if (malo != null) return "--only and --exclude take provider ids (lowercase letters, digits and '-'), not '" + malo + "'.";
      if (!string.IsNullOrWhiteSpace(Familia) && Familia != "vfp" && Familia != "stack")
        return "--family must be 'vfp' or 'stack', not '" + Familia + "'.";
      return null;
    }

    // La configuración en JSON: qué se cargó y de dónde, con los avisos de las
    // claves ignoradas.
    public JsonObject AJson()
    {
      JsonObject o = new JsonObject();
      o["providers"] = CarpetaProveedores;
      // "vfp+stack" is only how an unset family is shown; it is never accepted as input.
      o["family"] = string.IsNullOrWhiteSpace(Familia) ? "vfp+stack" : Familia;
      o["timeoutSeconds"] = SegundosDePlazo;
      o["greetTimeoutSeconds"] = SegundosDeSaludo;
      o["startupBudgetSeconds"] = SegundosDeArranque;
      o["reloadQuietMs"] = MsDeCalma;
      o["allowExecution"] = PermitirEjecucion;
      if (Solo != null && Solo.Count > 0) o["only"] = ListaJson(Solo);
      if (Excluir != null && Excluir.Count > 0) o["exclude"] = ListaJson(Excluir);
      o["childInstructionsLimit"] = LimiteInstruccionesHijo;
      List<string> ignoradas = new List<string>();
      if (ClavesHttpIgnoradas.Count > 0) ignoradas.Add("foxstack.json has keys of the HTTP mode, which was removed (" + string.Join(", ", ClavesHttpIgnoradas) + "): they are ignored. FoxStack speaks stdio only; for remote MCP, use Golem.");
      if (ClisIgnoradas) ignoradas.Add("foxstack.json has the 'clis' block with the path of each CLI, which was removed: it is ignored. What gets published is declared by the provider.json files in the providers folder.");
      if (ClavesViejasIgnoradas.Count > 0) ignoradas.Add("foxstack.json has keys that were renamed to English (" + string.Join(", ", ClavesViejasIgnoradas) + "): the old ones are ignored, so their values do not apply. Rename them.");
      if (ignoradas.Count > 0) o["warning"] = string.Join(" ", ignoradas);
      return o;
    }

    private static string IdNoValido(List<string> lista)
    {
      if (lista == null) return null;
      foreach (string id in lista) if (!Proveedores.NombreValido(id)) return id;
      return null;
    }

    private static JsonArray ListaJson(List<string> lista)
    {
      JsonArray a = new JsonArray();
      foreach (string s in lista) a.Add(s);
      return a;
    }
  }
}
