using System.Text;
using System.Text.Json.Nodes;

using Talvivio.Mcp.Server;

namespace FoxStack.Server;

/// <summary>
/// Dos herramientas que no corren ningún ejecutable: reciben una
/// descripción en JSON, generan el texto con <see cref="GeneradorVfp"/>
/// y se lo pasan al proveedor <c>vfp2text</c> de la familia <c>vfp</c>,
/// que es quien sabe convertirlo en <c>.scx</c>/<c>.vcx</c> y sus memos.
///
/// El texto intermedio (.sc2/.vc2) se queda en disco junto al binario a
/// propósito: es el fuente legible del formulario o la librería, y quien
/// use el servidor puede tirarlo o meterlo en su control de versiones.
/// </summary>
public class ToolsGenerador
{
    private Configuracion _cfg;


    public ToolsGenerador(Configuracion cfg)
    {
        _cfg = cfg;
    }


    /// <summary>Registra las dos herramientas y devuelve el mismo servidor.</summary>
    public McpServer Registrar(McpServer servidor)
    {
        servidor.AddTool("form_create",
            "Creates a VFP form (.SCX + .SCT) from a JSON description, without opening the IDE. It generates the intermediate text file and converts it with vfp2text, so the vfp2text provider has to be published (stack_info says so).\n\n" +
            "'controls' is an array; each control has 'type' (label, textbox, commandbutton, editbox, combobox, listbox, checkbox, optiongroup, shape, image, grid, pageframe, container, spinner, timer), 'name', 'left', 'top', 'width', 'height', and optionally 'caption', 'tabindex', 'properties' and 'events'. THE ORDER OF 'controls' SETS THE ZORDER.\n\n" +
            "In 'properties' the values are VFP EXPRESSIONS as they are, not strings: to set .T. you send the string \".T.\", and a color is \"RGB(255,0,0)\". If you want a quoted VFP string, include the quotes yourself. 'events' holds VFP code per event, for example Click.\n\n" +
            "The text file (.sc2) STAYS next to the binary, in CP1252: it is the readable source of the form, so keep it under version control or delete it yourself. The binary comes out with its extension in uppercase (.SCX, .SCT). The answer carries the three paths.",
            "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\",\"description\":\"Absolute path of the .sc2 to generate; the .SCX and .SCT come out next to it\"},\"name\":{\"type\":\"string\",\"description\":\"Class name of the form\"},\"width\":{\"type\":\"integer\",\"description\":\"Width in pixels\"},\"height\":{\"type\":\"integer\",\"description\":\"Height in pixels\"},\"caption\":{\"type\":\"string\",\"description\":\"Window title\"},\"toplevel\":{\"type\":\"boolean\",\"description\":\"Top-level form (ShowWindow=2, Desktop=.T.)\"},\"controls\":{\"type\":\"array\",\"description\":\"Controls; their order sets the ZOrder\",\"items\":{\"type\":\"object\"}},\"methods\":{\"type\":\"object\",\"description\":\"Methods of the form: name to VFP code\"}},\"required\":[\"path\",\"name\",\"width\",\"height\"]}",
            (JsonNode args, CancellationToken ct) => FormCreate(args, ct));

        servidor.AddTool("class_create",
            "Creates a VFP class library (.VCX + .VCT) from a JSON description, without opening the IDE. It takes SEVERAL classes in the same file. It converts with vfp2text, so the vfp2text provider has to be published (stack_info says so).\n\n" +
            "'classes' is an array; each class has 'name', 'baseclass' (custom, form, container, commandbutton...), and optionally 'baselib' (the .vcx it inherits from, when it inherits from a class of yours rather than a native one), 'properties' and 'methods'.\n\n" +
            "In 'properties' the values are VFP EXPRESSIONS: a number goes as a number, true/false become .T./.F., and a string is copied AS IT IS (for a quoted VFP string, include the quotes yourself). The 'Name' property is written on its own at the end; there is no need to set it.\n\n" +
            "The text file (.vc2) STAYS next to the binary, in CP1252: it is the readable source of the library, so keep it under version control or delete it yourself. The binary comes out with its extension in uppercase (.VCX, .VCT). The answer carries the three paths.",
            "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\",\"description\":\"Absolute path of the .vc2 to generate; the .VCX and .VCT come out next to it\"},\"classes\":{\"type\":\"array\",\"description\":\"Classes to define\",\"items\":{\"type\":\"object\"}}},\"required\":[\"path\",\"classes\"]}",
            (JsonNode args, CancellationToken ct) => ClassCreate(args, ct));

        return servidor;
    }


    // ==================== las dos herramientas ====================

    private Task<JsonNode?> FormCreate(JsonNode? args, CancellationToken ct)
    {
        // Only the four keys the schema marks as required are checked here; a missing 'controls'
        // or 'methods' is left to GeneradorVfp.BuildFormText.
        JsonNode? mal = Invocador.Exige(args,
            new[] { "path", "name", "width", "height" }, "form_create");
        if (mal != null)
        {
            return Task.FromResult<JsonNode?>(mal);
        }

        return Genera(args, GeneradorVfp.BuildFormText(args), ".scx", ".sct", "form_create");
    }


    private Task<JsonNode?> ClassCreate(JsonNode? args, CancellationToken ct)
    {
        // Only 'path' is checked by Exige; 'classes' needs its own checks below because it must be
        // an array and must not be empty.
        JsonNode? mal = Invocador.Exige(args, new[] { "path" }, "class_create");
        if (mal != null)
        {
            return Task.FromResult<JsonNode?>(mal);
        }

        // A 'classes' that is present but is not an array lands here as null, the same as a
        // missing one, so both get the same error.
        JsonArray? clases = Json.Lista(Json.Nodo(args, "classes"));
        if (clases == null)
        {
            return Task.FromResult<JsonNode?>(Resultado.Mal("class_create",
                "missing_arguments",
                "'classes' must be an array with at least one class.",
                "Call it again with classes = [{name, baseclass, ...}]."));
        }

        if (clases.Count == 0)
        {
            return Task.FromResult<JsonNode?>(Resultado.Mal("class_create",
                "missing_arguments",
                "'classes' is empty: a library without classes is of no use.",
                "Add at least one class with 'name' and 'baseclass'."));
        }

        // The text is built before Genera runs, so it is generated even when the vfp2text check
        // inside Genera then rejects the call.
        return Genera(args, GeneradorVfp.BuildClassLibraryText(args), ".vcx", ".vct", "class_create");
    }


    // ==================== el paso común ====================

    /// <summary>
    /// Escribe la descripción como texto CP1252 y la convierte con
    /// <c>vfp2text</c>. Si la conversión falla, el texto se queda
    /// donde está para poder abrirlo y ver qué tiene de raro.
    /// </summary>
    private Task<JsonNode?> Genera(JsonNode? args, string contenido,
        string extBinaria, string extMemo, string tool)
    {
        // This check comes before anything is written, so a missing provider never leaves a stray
        // .sc2/.vc2 on disk.
        if (string.IsNullOrWhiteSpace(_cfg.Vfp2Text))
        {
            return Task.FromResult<JsonNode?>(Resultado.Mal(tool,
                "cli_not_installed",
                "There is no 'vfp2text' provider published, and it is needed to turn the text into a binary.",
                "Call 'stack_info' to see the status of the 'vfp2text' provider (family vfp). If it is missing, register vfp2text 2.0 with kind cli: foxstack register <path to vfp2text.exe> --family vfp (docs\\provider.md)."));
        }

        // The null-forgiving operator relies on Exige having already rejected a call without
        // 'path' in both callers.
        string destino = Args.Cadena(args, "path")!;
        // Exception fallbacks are needed here: the default fallback would silently write '?' for
        // an unmappable character, and FueraDeCp1252 would have nothing to catch.
        Encoding cp1252 = Encoding.GetEncoding(1252,
            EncoderFallback.ExceptionFallback,
            DecoderFallback.ExceptionFallback);

        // Si el texto lleva algo que CP1252 no admite, se rechaza antes
        // de escribir nada, con la posición y el carácter.
        string? problema = FueraDeCp1252(contenido, cp1252);
        if (problema != null)
        {
            return Task.FromResult<JsonNode?>(Resultado.Mal(tool,
                "not_cp1252", problema,
                "Replace that character with one CP1252 has (accents, n with tilde, the euro sign and curly quotes are fine) and call it again. Nothing was written."));
        }

        try
        {
            // GetDirectoryName returns null or empty for a bare file name or a root, and in that
            // case there is no folder to create.
            string? carpeta = Path.GetDirectoryName(destino);
            if (!string.IsNullOrEmpty(carpeta))
            {
                Directory.CreateDirectory(carpeta);
            }

            // If this throws, the file may already exist partly written; the error reply does not
            // promise otherwise.
            File.WriteAllText(destino, contenido, cp1252);
        }
        catch (Exception ex)
        {
            return Task.FromResult<JsonNode?>(Resultado.Mal(tool,
                "write_failed", "Could not write '" + destino + "': " + ex.Message,
                "Check that the path is valid and that there is write permission."));
        }

        // La ruta del texto entre comillas, que puede tener espacios.
        CliResult r = CliRunner.Run(_cfg.Vfp2Text!,
            "prg2bin " + CliRunner.Citar(destino) + " --format json",
            _cfg.SegundosDePlazo);

        // The timeout is checked before Success so that a killed process is reported as timed_out
        // and not as a conversion failure.
        if (r.TimedOut)
        {
            return Task.FromResult<JsonNode?>(Resultado.Mal(tool,
                "timed_out", "vfp2text did not finish in " + r.TimeoutSeconds
                    + " s. The text was left in '" + destino + "'.",
                "Retry with a longer timeout. The text file is still there, so there is no need to generate it again."));
        }

        if (!r.Success)
        {
            return Task.FromResult<JsonNode?>(Resultado.Mal(tool,
                "conversion_failed", MotivoDelFallo(r),
                "The generated text was left in '" + destino + "': open it to see what is odd about it. If every conversion fails, call vfp2text_check: it tells a problem with the file apart from one with the installation."));
        }

        // vfp2text 2.0 devuelve en su respuesta JSON la ruta del binario;
        // si no la trae, se deduce de la del texto.
        string? binario = Json.Cadena(r.ParsedJson, "output", null);
        // A missing or blank "output" field, or an unparsed reply, falls back to the text path
        // with the lowercase extension passed in by the caller.
        if (string.IsNullOrWhiteSpace(binario))
        {
            binario = Path.ChangeExtension(destino, extBinaria);
        }

        // El memo sigue la mayúscula de la extensión del binario.
        string ext = Path.GetExtension(binario);
        // For example, "C:\\x\\f.SCX" with ".sct" gives "C:\\x\\f.SCT", while "f.scx" keeps
        // "f.sct". The extension of the binary itself is trusted as reported.
        string memoEsperado = Path.ChangeExtension(binario,
            ext == ext.ToUpperInvariant() ? extMemo.ToUpperInvariant() : extMemo);

        // Un exit 0 no basta: el binario y su memo tienen que estar en disco.
        if (!File.Exists(binario) || !File.Exists(memoEsperado))
        {
            return Task.FromResult<JsonNode?>(Resultado.Mal(tool,
                "conversion_failed", "vfp2text ended with exit 0, but '"
                    + binario + "' and its memo '" + memoEsperado + "' are not both there.",
                "The generated text was left in '" + destino + "'. Call vfp2text_check to rule out the installation."));
        }

        // The reply gives back all three paths so the caller knows what to version or delete
        // without having to guess the uppercase extensions.
        JsonObject datos = new JsonObject();
        datos["binary"] = binario;
        datos["memo"] = memoEsperado;
        datos["text"] = destino;
        datos["note"] = "The text file stays next to the binary, in CP1252: it is the readable source, so keep it under version control or delete it. vfp2text_bin2prg on the binary writes it again.";
        return Task.FromResult<JsonNode?>(Resultado.Bien(tool, datos));
    }


    /// <summary>
    /// Mira el texto generado con un encoder de CP1252 que no tolera
    /// caracteres fuera de la página y devuelve, en la primera
    /// incidencia, un mensaje que dice QUÉ carácter es, en qué
    /// posición y en qué línea. Null si todo cabe.
    /// </summary>
    private static string? FueraDeCp1252(string texto, Encoding cp1252)
    {
        int posicion;
        string elFallo;
        int codigo;
        try
        {
            // The bytes are discarded; this call only serves to make the encoder throw at the
            // first character it cannot map.
            cp1252.GetBytes(texto);
            return null;
        }
        catch (EncoderFallbackException ex)
        {
            // Index is the position of the offending char in the UTF-16 string, so for a surrogate
            // pair it points at the high half.
            posicion = ex.Index;

            // Si el carácter es un par sustituto, el carácter completo se
            // arma con CharUnknownHigh y CharUnknownLow.
            if (ex.IsUnknownSurrogate())
            {
                // With a pair such as U+1F600, the message shows the whole character and its
                // five-digit code and not two lone halves.
                codigo = char.ConvertToUtf32(ex.CharUnknownHigh, ex.CharUnknownLow);
                elFallo = char.ConvertFromUtf32(codigo);
            }
            else
            {
                codigo = ex.CharUnknown;
                elFallo = ex.CharUnknown.ToString();
            }
        }

        // The search starts at posicion - 1 so that a newline sitting exactly at posicion is not
        // taken as the start of the line; -1 (no newline found) makes ini + 1 the start of the
        // text.
        int ini = texto.LastIndexOf("\n", Math.Max(0, posicion - 1));
        int fin = texto.IndexOf("\n", posicion);
        if (fin < 0) fin = texto.Length;
        string linea = texto.Substring(ini + 1, fin - ini - 1).Trim();
        // Counting the pieces gives a 1-based line number: a failure before any "\n" gives 1, and
        // one after two newlines gives 3.
        int numeroLinea = texto.Substring(0, posicion).Split(new[] { "\n" }, StringSplitOptions.None).Length;

        return "The description has a character that CP1252, the encoding of VFP sources, cannot hold: '"
            + elFallo + "' (U+" + codigo.ToString("X4") + "), in line " + numeroLinea
            + " of the generated text: " + linea + ". Nothing was written.";
    }


    /// <summary>
    /// Una sola línea con qué ha dicho vfp2text 2.0 y, si lo trae, el
    /// código numérico de FoxBin2Prg.
    /// </summary>
    private static string MotivoDelFallo(CliResult r)
    {
        string motivo;

        System.Text.StringBuilder acc = new System.Text.StringBuilder();
        // vfp2text reports its structured error on stderr as
        // {"error":{"messages":[...],"engineCode":...}}; if any piece is missing, the chain yields
        // null and the raw text is used instead.
        JsonNode? sobre = Json.Parsear(r.Stderr);
        JsonNode? envoltura = Json.Nodo(sobre, "error");
        JsonArray? mensajes = Json.Lista(Json.Nodo(envoltura, "messages"));
        if (mensajes != null)
        {
            foreach (JsonNode? m in mensajes)
            {
                if (m != null)
                {
                    if (acc.Length > 0) acc.Append("; ");
                    acc.Append(m.ToString());
                }
            }
        }

        // This is only reached when no JSON messages were found; stderr is preferred, with stdout
        // used when stderr is blank.
        if (acc.Length == 0)
        {
            motivo = r.Stderr;
            if (string.IsNullOrWhiteSpace(motivo)) motivo = r.Stdout;
            if (!string.IsNullOrWhiteSpace(motivo)) acc.Append(motivo.Trim());
        }

        if (acc.Length == 0)
        {
            acc.Append("vfp2text said nothing");
        }

        // The exit code is always appended, even when vfp2text printed nothing, so the message is
        // never empty.
        acc.Append(" (vfp2text exit ").Append(r.ExitCode);
        JsonNode? codigo = Json.Nodo(envoltura, "engineCode");
        if (codigo != null)
        {
            acc.Append(", FoxBin2Prg code ").Append(codigo.ToString());
        }
        acc.Append(")");

        return acc.ToString();
    }
}
