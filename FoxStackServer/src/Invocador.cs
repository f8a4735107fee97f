using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace FoxStack.Server;

/// <summary>Run a CLI command and turn the outcome into the MCP result.</summary>
/// <remarks>
/// Every tool that actually runs something goes through here, so that a CLI
/// that cannot be found, one that hangs or one that fails is reported the
/// same way to everyone. Without this, each tool would end up writing its
/// own variant of the same error.
/// </remarks>
public static class Invocador
{
    /// <summary>Run 'cli' with the given command-line and report the result as an MCP tool.</summary>
    public static Task<JsonNode> Ejecutar(string exe, string cli, string linea, string tool, int segundos)
    {
        // A blank path means no provider supplied an executable for this CLI. The call reports
        // that as a tool error instead of trying to start a process.
        if (string.IsNullOrWhiteSpace(exe))
        {
            return Task.FromResult(Resultado.Mal(tool, "cli_not_installed",
                "There is no provider for '" + cli + "' on this machine.",
                "Call 'stack_info' to see which providers there are and their status. "
                    + "A CLI is registered with a provider.json in the providers folder (docs\\provider.md)."));
        }
        // This is the only place the process is started. Timeouts and non-zero exits reach the
        // agent only through Resultado.DeCli, so every tool reports them in the same shape.
        CliResult r = CliRunner.Run(exe, linea, segundos);
        // The work runs synchronously, and the task is already completed when it is returned.
        return Task.FromResult(Resultado.DeCli(tool, r));
    }

    /// <summary>The obligatory arguments that are missing, or null.</summary>
    public static JsonNode Exige(JsonNode args, string[] obligatorios, string tool)
    {
        // Faltan gives null when nothing is missing. That null is what tells the caller to go on,
        // so callers must test the result for null before running.
        string falta = Args.Faltan(args, obligatorios);
        if (falta == null) return null;
        // The hint repeats the tool name so the agent can retry the same call with the missing
        // arguments added.
        return Resultado.Mal(tool, "missing_arguments",
            "Missing " + falta + ".",
            "Call '" + tool + "' again including " + falta + ".");
    }

    /// <summary>
    /// Add an option whose value comes straight from an argument, when the
    /// argument is there. Most wrappers are this: a list of options that each
    /// either are there or are not.
    /// </summary>
    public static void Opcion(StringBuilder sb, JsonNode args, string clave, string opcion)
    {
        string v = Args.Cadena(args, clave);
        // A blank or whitespace-only value leaves the option out altogether, so "" never reaches
        // the CLI as an empty value.
        if (!string.IsNullOrWhiteSpace(v)) sb.Append(" --" + opcion + " " + CliRunner.Citar(v));
    }

    /// <summary><see cref="Opcion(System.Text.StringBuilder,System.Text.Json.Nodes.JsonNode,string,string)"/> when the argument and the option have the same name.</summary>
    public static void Opcion(StringBuilder sb, JsonNode args, string clave)
    {
        // For example, clave "path" adds ' --path "value"'.
        Opcion(sb, args, clave, clave);
    }

    /// <summary>
    /// A flag, which either goes or not and carries no value of its own.
    /// </summary>
    public static void Bandera(StringBuilder sb, JsonNode args, string clave, string opcion)
    {
        // A missing or non-true argument adds nothing, so a flag can only be switched on from
        // here.
        if (Json.Logico(args, clave, false)) sb.Append(" --" + opcion);
    }

    /// <summary>Add a value that goes by itself, already written in the right order.</summary>
    public static void Suelto(StringBuilder sb, string valor)
    {
        // The value is always quoted, even when it is empty. Callers must append positional values
        // in the order the CLI expects them.
        sb.Append(" " + CliRunner.Citar(valor));
    }
}
