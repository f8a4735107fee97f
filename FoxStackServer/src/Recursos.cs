using System.Text;
using System.Text.Json.Nodes;

using Talvivio.Mcp.Server;

namespace FoxStack.Server;

/// <summary>
/// Publica un índice de documentación en disco como si fueran
/// <em>Resources</em> MCP.
///
/// Los recursos salen de un fichero que vive junto al servidor y no
/// del programa: añadir uno es editar el índice, sin recompilar, y se
/// puede corregir un <c>.md</c> suelto sin tocar C#.
/// </summary>
public class Recursos
{
    /// <summary>Nombre del índice dentro de la carpeta.</summary>
    public const string NOMBRE_INDICE = "index.json";

    /// <summary>Carpeta de recursos dentro del paquete publicado.</summary>
    public const string CARPETA = "resources";

    private Configuracion _cfg;
    private string _carpeta;

    /// <summary>Cuántos recursos se han registrado.</summary>
    private int _cuantos;

    /// <summary>
    /// Por qué no hay recursos, si es que no hay, para que <c>--probe</c>
    /// enseñe el fallo en vez de un "0".
    /// </summary>
    private string? _problema;


    public Recursos(Configuracion cfg)
    {
        _cfg = cfg;
        _cuantos = 0;
        _problema = null;

        // A blank configured folder falls back to "resources" next to the server binary, which is
        // what Carpeta and --probe then report.
        _carpeta = cfg.Recursos;
        if (string.IsNullOrWhiteSpace(_carpeta))
        {
            _carpeta = Path.Combine(AppContext.BaseDirectory, CARPETA);
        }
    }


    /// <summary>Recursos registrados.</summary>
    public int Cuantos => _cuantos;


    /// <summary>El fallo del índice, o null si se registró bien.</summary>
    public string? Problema => _problema;


    /// <summary>La carpeta de donde se han leído.</summary>
    public string Carpeta => _carpeta;


    /// <summary>Registra un recurso por cada entrada del índice.</summary>
    public McpServer Registrar(McpServer servidor)
    {
        string indice = Path.Combine(_carpeta, NOMBRE_INDICE);

        if (!File.Exists(indice))
        {
            _problema = "there is no '" + indice + "'";
            return servidor;
        }

        // A file that cannot be read decodes as "", which Parsear is expected to turn into null,
        // so it is reported as invalid JSON.
        JsonNode? raiz = Json.Parsear(LeerFichero(indice));
        if (raiz == null)
        {
            _problema = "'" + indice + "' is not valid JSON";
            return servidor;
        }

        // CARPETA doubles as the JSON key: the index holds its entries under "resources".
        JsonArray? entradas = Json.Lista(Json.Nodo(raiz, CARPETA));
        if (entradas == null)
        {
            _problema = "'" + indice + "' has no 'resources' array";
            return servidor;
        }

        foreach (JsonNode? e in entradas)
        {
            RegistrarUno(servidor, e);
        }

        // An index that exists but registers nothing still counts as a problem, so --probe shows
        // why the count is 0.
        if (_cuantos == 0)
        {
            _problema = "the index had no usable entry";
        }

        return servidor;
    }


    /// <summary>
    /// Registra una entrada. Las rutas se resuelven contra la carpeta de
    /// recursos y se rechaza cualquier cosa que se salga de ella: el
    /// índice lo escribe el autor del servidor, pero "../../appsettings.json"
    /// no debe servirse nunca por estar en un fichero que se edita a mano.
    /// </summary>
    private void RegistrarUno(McpServer servidor, JsonNode? entrada)
    {
        string? uri = Json.Cadena(entrada, "uri", null);
        string? nombre = Json.Cadena(entrada, "name", null);
        string? descripcion = Json.Cadena(entrada, "description", null);
        string? archivo = Json.Cadena(entrada, "file", null);

        // Entries without a URI or file are skipped silently here, unlike DeProveedor, which
        // records a reason for each one.
        if (string.IsNullOrWhiteSpace(uri)) return;
        if (string.IsNullOrWhiteSpace(archivo)) return;

        if (string.IsNullOrWhiteSpace(nombre))
        {
            // El nombre es el título que muestra el cliente; si falta se
            // enseña la URI, que al menos identifica el recurso.
            nombre = uri;
        }

        if (string.IsNullOrWhiteSpace(descripcion))
        {
            descripcion = "Documentation of '" + nombre + "'.";
        }

        // GetFullPath removes any ".." segments before the containment check; an invalid path
        // throws here, because this method has no try like DeProveedor.
        string completa = Path.GetFullPath(Path.Combine(_carpeta, archivo));
        if (!Dentro(_carpeta, completa))
        {
            // Fuera de la carpeta de recursos: la entrada se ignora.
            return;
        }

        if (!File.Exists(completa))
        {
            return;
        }

        string mime = Json.Cadena(entrada, "mime", "text/markdown")!;

        servidor.AddResource(new McpResource(uri, nombre, descripcion, mime,
            (string u, CancellationToken ct) =>
            {
                // Se lee en cada petición y no se cachea: es un fichero
                // pequeño y el autor del servidor edita el contenido sin
                // reiniciar nada.
                return Task.FromResult(LeerFichero(completa));
            }));

        _cuantos++;
    }


    /// <summary>
    /// Lee un fichero tolerando BOM y CP1252. Un recurso con bytes
    /// inutilizables es peor que ninguno: devuelve cadena vacía antes
    /// que reventar la lectura.
    /// </summary>
    private static string LeerFichero(string ruta)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(ruta);
        }
        catch (Exception)
        {
            return "";
        }

        if (bytes.Length == 0)
        {
            return "";
        }

        try
        {
            UTF8Encoding utf8 = new UTF8Encoding(false, true);
            // Strict UTF-8 throws on invalid bytes and so falls through to CP1252; the BOM is
            // removed because GetString keeps it as U+FEFF.
            return utf8.GetString(bytes).TrimStart('\uFEFF');
        }
        catch (Exception)
        {
            try
            {
                // Any byte decodes under CP1252, so this inner catch is only reached if the code
                // page itself cannot be obtained.
                return Encoding.GetEncoding(1252).GetString(bytes);
            }
            catch (Exception)
            {
                return "";
            }
        }
    }


    /// <summary>¿<paramref name="completa"/> cae dentro de <paramref name="carpeta"/>?</summary>
    public static bool Dentro(string carpeta, string completa)
    {
        string completo = Path.GetFullPath(carpeta);
        // The trailing separator stops "C:\\res" from matching a sibling such as
        // "C:\\resources2\\x".
        if (!completo.EndsWith(Path.DirectorySeparatorChar))
        {
            completo += Path.DirectorySeparatorChar;
        }

        // The comparison ignores case, to match file systems that ignore case; 'completa' must
        // already be a full path, because only 'carpeta' is normalised here.
        return completa.StartsWith(completo, StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// El "slug" de un nombre para usarlo en la URI de un recurso:
    /// minúsculas, y un guion en lugar de todo lo que no sea letra,
    /// dígito, punto o guion.
    /// </summary>
    public static string Slug(string nombre)
    {
        StringBuilder acc = new StringBuilder();
        // Lowercasing comes first, so uppercase letters survive; any non-ASCII letter becomes '-',
        // for example "Guía Rápida" gives "gu-a-r-pida".
        string limpio = nombre.Trim().ToLowerInvariant();

        for (int i = 0; i < limpio.Length; i++)
        {
            char c = limpio[i];

            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '-')
            {
                acc.Append(c);
            }
            else
            {
                acc.Append('-');
            }
        }

        return acc.ToString();
    }


    /// <summary>
    /// Publica los recursos de un proveedor y recalcula su recuento, sus
    /// URIs y los problemas encontrados en su índice.
    /// </summary>
    public static void DeProveedor(McpServer servidor, Proveedor p)
    {
        // The counters are reset before any early return, so a provider whose index went away no
        // longer reports stale URIs.
        p.RecursosPublicados = 0;
        p.ProblemasDeRecursos.Clear();
        p.UrisDeRecursos.Clear();

        if (p.Recursos == null)
        {
            return;
        }

        string indice = Path.Combine(p.Recursos, NOMBRE_INDICE);
        if (!File.Exists(indice))
        {
            p.ProblemasDeRecursos.Add("there is no '" + indice + "'");
            return;
        }

        JsonNode? raiz = Json.Parsear(LeerFichero(indice));
        if (raiz == null)
        {
            p.ProblemasDeRecursos.Add("'" + indice + "' is not valid JSON");
            return;
        }

        JsonArray? entradas = Json.Lista(Json.Nodo(raiz, CARPETA));
        if (entradas == null)
        {
            p.ProblemasDeRecursos.Add("'" + indice + "' has no 'resources' array");
            return;
        }

        foreach (JsonNode? e in entradas)
        {
            string? nombre = Json.Cadena(e, "name", null);
            string? descripcion = Json.Cadena(e, "description", null);
            string? archivo = Json.Cadena(e, "file", null);

            if (string.IsNullOrWhiteSpace(nombre))
            {
                p.ProblemasDeRecursos.Add("an entry has no 'name'");
                continue;
            }

            if (string.IsNullOrWhiteSpace(archivo))
            {
                p.ProblemasDeRecursos.Add("'" + nombre + "' has no 'file'");
                continue;
            }

            string completa;
            try
            {
                completa = Path.GetFullPath(Path.Combine(p.Recursos, archivo));
            }
            catch (Exception)
            {
                p.ProblemasDeRecursos.Add("'" + nombre + "': '" + archivo + "' is not a valid path");
                continue;
            }

            if (!Dentro(p.Recursos, completa))
            {
                p.ProblemasDeRecursos.Add("'" + nombre + "': '" + archivo + "' is outside the resources folder");
                continue;
            }

            if (!File.Exists(completa))
            {
                p.ProblemasDeRecursos.Add("'" + nombre + "': '" + archivo + "' does not exist");
                continue;
            }

            if (string.IsNullOrWhiteSpace(descripcion))
            {
                descripcion = "Documentation of '" + nombre + "'.";
            }

            // La URI se arma con el id del proveedor y el slug del nombre.
            string uri = "foxstack://" + p.Id + "/" + Slug(nombre);

            string mime = Json.Cadena(e, "mime", "text/markdown")!;

            try
            {
                servidor.AddResource(new McpResource(uri, nombre, descripcion, mime,
                    (string u, CancellationToken ct) => Task.FromResult(LeerFichero(completa))));
            }
            catch (Exception)
            {
                // Dos entradas con la misma URI hacen fallar el registro de
                // la segunda: se anota el fallo y se sigue con los demás.
                p.ProblemasDeRecursos.Add("'" + nombre + "': the URI " + uri + " is already taken");
                continue;
            }

            p.UrisDeRecursos.Add(uri);
            p.RecursosPublicados++;
        }
    }


    /// <summary>Para <c>--probe</c>: carpeta, recuento y, si lo hay, el problema.</summary>
    public JsonObject AJson()
    {
        JsonObject o = new JsonObject();
        o["folder"] = _carpeta;
        o["count"] = _cuantos;

        if (_problema != null)
        {
            o["problem"] = _problema;
        }

        return o;
    }
}
