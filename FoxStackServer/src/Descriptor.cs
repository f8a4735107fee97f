using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FoxStack.Server;

/// <summary>
/// One command of a foxcli CLI, already read from its 'describe'.
/// </summary>
public class ComandoCli
{
    public string Cli { get; set; }
    public string Nombre { get; set; }
    public string Descripcion { get; set; }

    /// <summary>The command's input schema, in JSON text as MCP expects it.</summary>
    public string EsquemaJson { get; set; }

    /// <summary>
    /// The 'x-foxcli' block, as foxcli wrote it: how each argument becomes
    /// command-line (flag or positional). It is what allows passing arguments
    /// to the CLI correctly, without guessing.
    /// </summary>
    public JsonNode Opciones { get; set; }

    /// <summary>The name this command has as an MCP tool: 'dbu' + 'toscp' -> 'dbu_toscp'.</summary>
    public string NombreDeTool()
    {
        // Every dash becomes an underscore. For example, "to-scp" of "dbu" becomes "dbu_to_scp".
        return Cli + "_" + Nombre.Replace("-", "_");
    }

    /// <summary>Turn the arguments of the call into the line the CLI receives.</summary>
    public string LineaDeComandos(JsonNode args)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(Nombre);

        // The schema's "properties" decide which arguments go on the line and in what order.
        // Arguments that are not in the schema are ignored.
        JsonNode esquema = Json.Parsear(EsquemaJson);
        JsonObject props = Json.Objeto(Json.Nodo(esquema, "properties"));
        if (props == null) return sb.ToString();

        foreach (var entrada in props)
        {
            string valor = Json.Cadena(args, entrada.Key, null);
            // Blank values are skipped before the option kind is looked at.
            if (string.IsNullOrWhiteSpace(valor)) continue;

            // When there is no x-foxcli entry for an argument, it is passed as a named option.
            JsonNode cfg = Json.Nodo(Opciones, entrada.Key);
            if (Json.Logico(cfg, "flag", false))
            {
                // A switch goes or does not go: it is not handed a value.
                if (Json.Logico(args, entrada.Key, false)) sb.Append(" --" + entrada.Key);
                continue;
            }
            if (Json.Logico(cfg, "positional", false))
            {
                // It goes where it is, without a name in front.
                sb.Append(" " + Citar(valor));
                continue;
            }
            sb.Append(" --" + entrada.Key + " " + Citar(valor));
        }
        return sb.ToString();
    }

    static string Citar(string valor)
    {
        if (valor == null) return "\"\"";
        // Inner quotes are doubled. For example, a"b becomes "a""b".
        return "\"" + valor.Replace("\"", "\"\"") + "\"";
    }
}

/// <summary>
/// Result of interrogating a CLI: its tools and, if there was a problem, why.
/// </summary>
public class Descripcion
{
    public string Cli { get; set; }
    public string Version { get; set; }
    public List<ComandoCli> Comandos { get; set; }
    public string Problema { get; set; }

    public Descripcion()
    {
        Comandos = new List<ComandoCli>();
    }
}

/// <summary>Reads a CLI's description via 'cli describe' and 'cli --version'.</summary>
public static class Descriptor
{
    /// <summary>Interrogate the CLI in <paramref name="exe"/> and return its tools.</summary>
    public static Descripcion Leer(string exe, int segundos)
    {
        var r = new Descripcion();

        if (string.IsNullOrWhiteSpace(exe))
        {
            r.Problema = "not installed";
            return r;
        }

        // "describe" is the one request the CLI is sent to learn its commands. Everything after
        // this builds on its JSON.
        CliResult salida = CliRunner.Run(exe, "describe", segundos);

        // A timeout stops here with no version, so a hanging CLI does not cost a second wait on
        // --version.
        if (salida.TimedOut)
        {
            r.Problema = "'describe' did not answer in " + segundos + " s";
            return r;
        }

        // A CLI without 'describe' answers with something that is not JSON;
        // its version is still read.
        JsonNode json = salida.ParsedJson;
        if (json == null)
        {
            r.Problema = "'describe' did not return JSON";
            r.Version = LeerVersion(exe, segundos);
            return r;
        }

        r.Cli = Json.Cadena(json, "cli", null);
        r.Version = Json.Cadena(json, "version", null);

        JsonArray arr = Json.Lista(Json.Nodo(json, "commands"));
        // The version is asked for separately only when describe did not already give one.
        if (arr == null)
        {
            r.Problema = "'describe' does not follow the FoxCli contract (no 'commands')";
            if (string.IsNullOrWhiteSpace(r.Version))
                r.Version = LeerVersion(exe, segundos);
            return r;
        }

        // When "cli" is missing, tool names still get the prefix "cli_".
        if (string.IsNullOrWhiteSpace(r.Cli))
            r.Cli = "cli";

        foreach (JsonNode nodo in arr)
        {
            ComandoCli cmd = AComando(r.Cli, nodo);
            // Commands without a name are dropped, and the others are kept.
            if (cmd != null)
                r.Comandos.Add(cmd);
        }

        return r;
    }

    /// <summary>Get the CLI version (prefer 'cli --version' as JSON, then parse from text).</summary>
    public static string LeerVersion(string exe, int segundos)
    {
        if (string.IsNullOrWhiteSpace(exe)) return null;
        CliResult salida = CliRunner.Run(exe, "--version", segundos);
        string texto = salida.Stdout;
        // Some CLIs print their version on stderr.
        if (string.IsNullOrWhiteSpace(texto))
            texto = salida.Stderr;
        if (string.IsNullOrWhiteSpace(texto)) return null;

        JsonNode v = Json.Parsear(texto);
        if (v != null)
        {
            string enJson = Json.Cadena(v, "version", null);
            if (!string.IsNullOrWhiteSpace(enJson)) return enJson;
        }

        // This takes the first version-like number in the text. For example, "tool v2.10.3 beta"
        // gives "2.10.3".
        Match m = Regex.Match(texto, @"\d+\.\d+(\.\d+)?");
        return m.Success ? m.Value : null;
    }

    static ComandoCli AComando(string cli, JsonNode nodo)
    {
        string nombre = Json.Cadena(nodo, "name", null);
        if (string.IsNullOrWhiteSpace(nombre)) return null;

        var c = new ComandoCli();
        c.Cli = cli;
        c.Nombre = nombre;
        c.Descripcion = Json.Cadena(nodo, "description", null);
        if (string.IsNullOrWhiteSpace(c.Descripcion))
            c.Descripcion = "Command '" + nombre + "' of " + cli + ".";

        JsonNode esquema = Json.Nodo(nodo, "inputSchema");
        // Without a schema, the command takes an empty object, and its command line is just the
        // command name.
        if (esquema == null)
            c.EsquemaJson = "{\"type\":\"object\",\"properties\":{},\"required\":[]}";
        else
            c.EsquemaJson = Json.Texto(esquema);

        // This can be null. In that case, every argument is passed as a named option.
        c.Opciones = Json.Nodo(nodo, "x-foxcli");
        return c;
    }
}
