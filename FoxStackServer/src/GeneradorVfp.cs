/*
 * Builds the FoxBin2Prg text of a form (BuildFormText) or of a class library
 * (BuildClassLibraryText) from a JSON description, and returns it as one string with CRLF line
 * endings. A form becomes an empty dataenvironment class followed by one form class; inside it
 * come the OBJECTDATA markers, the form properties, an ADD OBJECT block per control, the form
 * methods and then the control events. A class library is a header followed by one DEFINE CLASS
 * block per entry of 'classes'. Both paths share Codigo for method bodies, ValorDePropiedad and
 * Literal for property values, and TextoDe for reading strings; nothing is kept between calls.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;

namespace FoxStack.Server;

/// <summary>
/// Generates classes in the FoxBin2Prg text format, so that Visual FoxPro can
/// read them and convert them into an .scx or a .vcx.
/// </summary>
/// <remarks>
/// The input is simple JSON; it is translated into the text format that the
/// FoxBin2Prg tool converts back into real binary forms and class libraries.
/// </remarks>
public static class GeneradorVfp
{
    /// <summary>
    /// Every line is ended with CRLF, whatever platform the server runs on.
    /// </summary>
    static string CRLF = "\r\n";
    static string DQ = "\"";

    // FoxBin2Prg indents with four spaces in a .scx and with tabs in a .vcx.
    static string TAB_SC2 = "    ";
    static string TAB_VC2 = "\t";

    /// <summary>
    /// Generate a .scx (Form from the FoxBin2Prg format).
    /// </summary>
    /// <remarks>
    /// The text holds the data environment, the form with one ADD OBJECT block
    /// per control, the methods of the form and the events of the controls.
    /// </remarks>
    public static string BuildFormText(JsonNode args)
    {
        var sb = new StringBuilder();
        string tab = TAB_SC2;

        string nombre = Json.Cadena(args, "name", "");
        // When a key is absent, the form is 400 by 300.
        int ancho = Json.Entero(args, "width", 400);
        int alto = Json.Entero(args, "height", 300);
        string titulo = Json.Cadena(args, "caption", "");
        // When 'toplevel' is true, the form gets ShowWindow = 2 and Desktop = .T.; otherwise
        // neither line is written.
        bool inicial = Json.Logico(args, "toplevel", false);

        string nombreClase;
        // Only the first letter is raised, so 'clientes' gives 'Clientes' for the Name property,
        // while DEFINE CLASS keeps 'clientes' as written. The length check keeps Substring away
        // from an empty name.
        if (nombre.Length > 0)
            nombreClase = nombre.Substring(0, 1).ToUpper() + nombre.Substring(1);
        else
            nombreClase = nombre;

        // The header names the source as the form name plus '.scx' and always carries the same
        // version and code page values.
        sb.Append("*< FOXBIN2PRG: Version=" + DQ + "1.21" + DQ + " SourceFile=" + DQ + nombre + ".scx"
            + DQ + " CPID=" + DQ + "1252" + DQ + " />");
        sb.Append(CRLF + CRLF);

        // The data environment of the form, with no tables.
        sb.Append("DEFINE CLASS dataenvironment AS dataenvironment");
        sb.Append(CRLF);
        sb.Append(tab + "*< CLASSDATA: Baseclass=" + DQ + "dataenvironment" + DQ + " Timestamp="
            + DQ + DQ + " Scale=" + DQ + DQ + " Uniqueid=" + DQ + DQ + " ClassIcon=" + DQ + "2" + DQ + " />");
        sb.Append(CRLF + CRLF);
        sb.Append(tab + "*<PropValue>");
        sb.Append(CRLF);
        sb.Append(tab + tab + "DataSource = .NULL.");
        sb.Append(CRLF);
        sb.Append(tab + tab + "Height = 0");
        sb.Append(CRLF);
        sb.Append(tab + tab + "Left = 0");
        sb.Append(CRLF);
        sb.Append(tab + tab + "Name = " + DQ + "Dataenvironment" + DQ);
        sb.Append(CRLF);
        sb.Append(tab + tab + "Top = 0");
        sb.Append(CRLF);
        sb.Append(tab + tab + "Width = 0");
        sb.Append(CRLF);
        sb.Append(tab + "*</PropValue>");
        sb.Append(CRLF + CRLF);
        sb.Append("ENDDEFINE");
        sb.Append(CRLF + CRLF);

        sb.Append("DEFINE CLASS " + nombre + " AS form");
        sb.Append(CRLF);
        sb.Append(tab + "*< CLASSDATA: Baseclass=" + DQ + "form" + DQ + " Timestamp=" + DQ + DQ
            + " Scale=" + DQ + DQ + " Uniqueid=" + DQ + DQ + " />");
        sb.Append(CRLF + CRLF);

        // 'controls' may be absent; the three loops over it each check for null, so a form with no
        // controls has no markers and no blank line after them.
        JsonArray controles = Json.Lista(Json.Nodo(args, "controls"));

        // The OBJECTDATA markers of the root come first, one per control, as
        // FoxBin2Prg lays them out.
        if (controles != null)
        {
            for (int i = 0; i < controles.Count; i++)
            {
                sb.Append(tab + "*< OBJECTDATA: ObjPath=" + DQ + Json.Cadena(controles[i], "name", "")
                    + DQ + " UniqueID=" + DQ + DQ + " Timestamp=" + DQ + DQ + " />");
                sb.Append(CRLF);
            }
            sb.Append(CRLF);
        }

        sb.Append(tab + "*<PropValue>");
        sb.Append(CRLF);
        // Caption is written only when it is not empty, and Literal picks the quoting.
        if (!string.IsNullOrEmpty(titulo))
        {
            sb.Append(tab + tab + "Caption = " + Literal(titulo));
            sb.Append(CRLF);
        }
        sb.Append(tab + tab + "DoCreate = .T.");
        sb.Append(CRLF);
        sb.Append(tab + tab + "Height = " + alto.ToString());
        sb.Append(CRLF);
        // Name takes the capitalized class name.
        sb.Append(tab + tab + "Name = " + DQ + nombreClase + DQ);
        sb.Append(CRLF);
        sb.Append(tab + tab + "Width = " + ancho.ToString());
        sb.Append(CRLF);
        if (inicial)
        {
            sb.Append(tab + tab + "ShowWindow = 2");
            sb.Append(CRLF);
            sb.Append(tab + tab + "Desktop = .T.");
            sb.Append(CRLF);
        }
        sb.Append(tab + "*</PropValue>");
        sb.Append(CRLF + CRLF);

        // The controls go in first.
        if (controles != null)
        {
            // The order inside the form class is ADD OBJECT blocks, then form methods, then
            // control events, and all of it comes before ENDDEFINE.
            for (int i = 0; i < controles.Count; i++)
                BloqueDeControl(sb, controles[i], tab);
        }

        // And the methods of the form.
        JsonObject metodosForm = Json.Objeto(Json.Nodo(args, "methods"));
        if (metodosForm != null)
        {
            foreach (var entrada in metodosForm)
            {
                sb.Append(tab + "PROCEDURE " + entrada.Key);
                sb.Append(CRLF);
                // A method body that is not a JSON string is written as its JSON text.
                Codigo(sb, TextoDe(entrada.Value), tab + tab);
                sb.Append(tab + "ENDPROC");
                sb.Append(CRLF + CRLF);
            }
        }

        if (controles != null)
        {
            for (int i = 0; i < controles.Count; i++)
                EventosDeControl(sb, controles[i], tab);
        }

        sb.Append("ENDDEFINE");
        sb.Append(CRLF);
        return sb.ToString();
    }

    /// <summary>
    /// For example, {type:"textbox", name:"txt1", left:10} gives ADD OBJECT 'txt1' AS textbox WITH
    /// ; then Height = 0 ;, Left = 10 ;, Top = 0 ;, Width = 0 ; and Name = "txt1". A missing type
    /// defaults to label.
    /// </summary>
    static void BloqueDeControl(StringBuilder sb, JsonNode ctrl, string tab)
    {
        string tipo = Json.Cadena(ctrl, "type", "label");
        string nombre = Json.Cadena(ctrl, "name", "");

        var props = new List<string>();
        string titulo = Json.Cadena(ctrl, "caption", null);
        if (titulo != null) props.Add("Caption = " + Literal(titulo));
        props.Add("Height = " + Json.Entero(ctrl, "height", 0).ToString());
        props.Add("Left = " + Json.Entero(ctrl, "left", 0).ToString());
        // TabIndex is written whenever the key is present, even when its value is 0.
        if (Json.Nodo(ctrl, "tabindex") != null)
            props.Add("TabIndex = " + Json.Entero(ctrl, "tabindex", 0).ToString());
        props.Add("Top = " + Json.Entero(ctrl, "top", 0).ToString());
        props.Add("Width = " + Json.Entero(ctrl, "width", 0).ToString());

        // Extra properties go after the geometry and before Name.
        JsonObject extras = Json.Objeto(Json.Nodo(ctrl, "properties"));
        if (extras != null)
        {
            foreach (var entrada in extras)
                props.Add(entrada.Key + " = " + ValorDePropiedad(entrada.Value));
        }
        // Name is always appended, so props is never empty and props.Count - 1 below is at least
        // 0.
        props.Add("Name = " + DQ + nombre + DQ);

        sb.Append(tab + "ADD OBJECT '" + nombre + "' AS " + tipo + " WITH ;");
        sb.Append(CRLF);
        // Every property but the last ends in ' ;' so that the WITH clause continues onto the next
        // line.
        for (int i = 0; i < props.Count - 1; i++)
        {
            sb.Append(tab + tab + props[i] + " ;");
            sb.Append(CRLF);
        }
        sb.Append(tab + tab + props[props.Count - 1]);
        sb.Append(CRLF);
        sb.Append(tab + "*< END OBJECT: BaseClass=" + DQ + tipo + DQ + " />");
        sb.Append(CRLF + CRLF);
    }

    static void EventosDeControl(StringBuilder sb, JsonNode ctrl, string tab)
    {
        string nombre = Json.Cadena(ctrl, "name", "");
        JsonObject eventos = Json.Objeto(Json.Nodo(ctrl, "events"));
        if (eventos == null) return;
        foreach (var entrada in eventos)
        {
            // Each event becomes a procedure named after its control, for example PROCEDURE
            // cmdOk.Click.
            sb.Append(tab + "PROCEDURE " + nombre + "." + entrada.Key);
            sb.Append(CRLF);
            Codigo(sb, TextoDe(entrada.Value), tab + tab);
            sb.Append(tab + "ENDPROC");
            sb.Append(CRLF + CRLF);
        }
    }

    /// <summary>
    /// Generate a .vcx (Visual Class Library from the FoxBin2Prg format), one
    /// block per class, each standing on its own.
    /// </summary>
    public static string BuildClassLibraryText(JsonNode args)
    {
        var sb = new StringBuilder();
        string tab = TAB_VC2;

        string ruta = Json.Cadena(args, "path", "");
        // Only the base name of the path is used, so 'libs/util.vcx' gives SourceFile "util.vcx".
        string nombreBase = System.IO.Path.GetFileNameWithoutExtension(ruta);

        sb.Append("*< FOXBIN2PRG: Version=" + DQ + "1.21" + DQ + " SourceFile=" + DQ + nombreBase + ".vcx"
            + DQ + " CPID=" + DQ + "1252" + DQ + " />");
        sb.Append(CRLF + CRLF);

        JsonArray clases = Json.Lista(Json.Nodo(args, "classes"));
        if (clases != null)
        {
            for (int i = 0; i < clases.Count; i++)
            {
                BloqueDeClase(sb, clases[i], tab);
                // A blank line is written between classes, but none after the last one.
                if (i < clases.Count - 1) sb.Append(CRLF);
            }
        }
        return sb.ToString();
    }

    static void BloqueDeClase(StringBuilder sb, JsonNode cls, string tab)
    {
        string nombreC = Json.Cadena(cls, "name", "");
        // With no 'baseclass' the class derives from custom, and 'baselib' is optional.
        string baseC = Json.Cadena(cls, "baseclass", "custom");
        string libreria = Json.Cadena(cls, "baselib", null);

        // The OF names the library when the base class comes from another file.
        if (!string.IsNullOrEmpty(libreria))
            sb.Append("DEFINE CLASS " + nombreC + " AS " + baseC + " OF " + DQ + libreria + DQ + " ");
        else
            sb.Append("DEFINE CLASS " + nombreC + " AS " + baseC + " ");
        sb.Append(CRLF);
        // Unlike the form, a class records Scale "Pixels".
        sb.Append(tab + "*< CLASSDATA: Baseclass=" + DQ + baseC + DQ + " Timestamp=" + DQ + DQ
            + " Scale=" + DQ + "Pixels" + DQ + " Uniqueid=" + DQ + DQ + " />");
        sb.Append(CRLF + CRLF);

        sb.Append(tab + "*<PropValue>");
        sb.Append(CRLF);
        JsonObject props = Json.Objeto(Json.Nodo(cls, "properties"));
        if (props != null)
        {
            foreach (var entrada in props)
            {
                // A 'Name' key, in any letter case, is skipped because Name is always written last
                // from the class name.
                if (string.Compare(entrada.Key, "Name", true) == 0) continue;
                sb.Append(tab + tab + entrada.Key + " = " + ValorDePropiedad(entrada.Value));
                sb.Append(CRLF);
            }
        }
        sb.Append(tab + tab + "Name = " + DQ + nombreC + DQ);
        sb.Append(CRLF);
        sb.Append(tab + "*</PropValue>");
        sb.Append(CRLF + CRLF);

        JsonObject metodos = Json.Objeto(Json.Nodo(cls, "methods"));
        if (metodos != null)
        {
            foreach (var entrada in metodos)
            {
                sb.Append(tab + "PROCEDURE " + entrada.Key);
                sb.Append(CRLF);
                Codigo(sb, TextoDe(entrada.Value), tab + tab);
                sb.Append(tab + "ENDPROC");
                sb.Append(CRLF + CRLF);
            }
        }

        sb.Append("ENDDEFINE");
        sb.Append(CRLF);
    }

    /// <summary>
    /// A null body writes nothing. An empty string writes one indented empty line.
    /// </summary>
    static void Codigo(StringBuilder sb, string codigo, string sangria)
    {
        if (codigo == null) return;
        // The code gets the same indentation as the rest, line by line.
        string[] lineas = codigo.Replace("\r\n", "\n").Replace("\r", "\n").TrimEnd().Split('\n');
        foreach (string l in lineas)
        {
            sb.Append(sangria + l);
            sb.Append(CRLF);
        }
    }

    /// <summary>
    /// A JSON string is written unquoted, so "RGB(255,0,0)" goes into the file as the expression
    /// RGB(255,0,0). true, false and null become .T., .F. and .NULL., and a number such as 12.5 is
    /// written as it stands.
    /// </summary>
    static string ValorDePropiedad(JsonNode nodo)
    {
        if (nodo == null) return ".NULL.";
        string texto = Json.Texto(nodo);
        if (texto.StartsWith(DQ)) return TextoDe(nodo);
        if (texto == "true") return ".T.";
        if (texto == "false") return ".F.";
        if (texto == "null") return ".NULL.";
        return texto;
    }

    // A VFP string has no escape: a text with a double quote goes between single quotes, and one
    // with both kinds of quote between brackets.
    static string Literal(string texto)
    {
        // He said "hi" is written as 'He said "hi"', and a text that has both kinds of quote is
        // written between brackets.
        if (!texto.Contains(DQ)) return DQ + texto + DQ;
        if (!texto.Contains("'")) return "'" + texto + "'";
        return "[" + texto + "]";
    }

    static string TextoDe(JsonNode nodo)
    {
        if (nodo == null) return "";
        // A string node gives its value without JSON quotes. Any other node makes GetValue throw,
        // and its ToString is used instead, so the number 5 gives "5".
        try { return nodo.GetValue<string>(); }
        catch (System.Exception) { return nodo.ToString(); }
    }
}
