using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace FoxStack.Server
{
    // Las dos formas de contestar una tool.
    //   Bien: un envelope { ok:true, tool, exitCode?, data }. `exitCode` aparece solo cuando el CLI no terminó con éxito pero el JSON trae todo lo que necesitamos.
    //   Mal:  { ok:false, tool, error, message, recovery? }.
    // Lo que venga del CLI se cuela dentro de `data` tal cual, sin reformatear.
    public static class Resultado
    {
        public static JsonNode Bien(string tool, JsonNode datos)
        {
            JsonObject o = new JsonObject();
            o["ok"] = JsonValue.Create(true);
            o["tool"] = JsonValue.Create(tool);
            // Copied because the parsed CLI node may already belong to another tree; without data
            // the envelope has no data key at all.
            if (datos != null) o["data"] = Json.Copia(datos);
            return McpToolResult.Json(o);
        }

        public static JsonNode BienConCodigo(string tool, JsonNode datos, int codigo)
        {
            JsonObject o = new JsonObject();
            o["ok"] = JsonValue.Create(true);
            o["tool"] = JsonValue.Create(tool);
            o["exitCode"] = JsonValue.Create(codigo);
            if (datos != null) o["data"] = Json.Copia(datos);
            return McpToolResult.Json(o);
        }

        // El CLI terminó bien pero no emitió JSON: se devuelve el texto que sacó.
        public static JsonNode BienTexto(string tool, string mensaje)
        {
            JsonObject o = new JsonObject();
            o["ok"] = JsonValue.Create(true);
            o["tool"] = JsonValue.Create(tool);
            o["message"] = JsonValue.Create(mensaje ?? "");
            return McpToolResult.Json(o);
        }

        public static JsonNode Mal(string tool, string codigo, string mensaje, string recuperacion)
        {
            JsonObject o = new JsonObject();
            o["ok"] = JsonValue.Create(false);
            o["tool"] = JsonValue.Create(tool);
            o["error"] = JsonValue.Create(codigo);
            o["message"] = JsonValue.Create(mensaje ?? "");
            // recovery is left out when empty, so clients cannot count on its presence.
            if (!string.IsNullOrWhiteSpace(recuperacion)) o["recovery"] = JsonValue.Create(recuperacion);
            return McpToolResult.ErrorJson(o);
        }

        // Traduce el resultado de una invocación del CLI al envelope.
        public static JsonNode DeCli(string tool, CliResult r)
        {
            if (r == null) return Mal(tool, "no_result", "The invocation returned nothing.", "It is an internal FoxStack failure: retry and, if it happens again, check the stderr log.");
            // A timeout is checked before any output, since partial output from a killed process
            // should not count as a result.
            if (r.TimedOut)
            {
                return Mal(tool, "timed_out", "'" + r.Executable + "' did not finish in " + r.TimeoutSeconds.ToString() + " s and the process was killed.",
                    "Retry with a longer timeout. If it happens again for no reason, the usual cause is a modal VFP dialog waiting for a human.");
            }

            if (r.ParsedJson != null)
            {
                // Con `status: error` es un error explícito del CLI; si no terminó bien pero trae JSON, se entrega con su código.
                string status = Json.Cadena(r.ParsedJson, "status", null);
                // An explicit status "error" wins even when the exit code was 0.
                if (string.Equals(status, "error", StringComparison.OrdinalIgnoreCase))
                {
                    string msg = Json.Cadena(r.ParsedJson, "message", "The CLI reported an error.");
                    return Mal(tool, "cli_error", msg, "Read 'message': it comes from the CLI and usually gives the VFP error number. Fix the arguments and repeat.");
                }

                if (!r.Success)
                {
                    // Nonzero exit with usable JSON is still ok:true, and exitCode lets the caller
                    // see the failure.
                    return BienConCodigo(tool, r.ParsedJson, r.ExitCode);
                }

                return Bien(tool, r.ParsedJson);
            }

            // No hay JSON en la salida.
            if (!r.Success)
            {
                // Si el CLI dejó en stderr un sobre de error, se sube al envelope con lo que explica, en vez del volcado genérico.
                JsonNode deError = DeSobre(tool, r);
                if (deError != null) return deError;

                string texto = r.Stderr;
                // stderr is preferred; stdout is used only when stderr is blank, and a synthetic
                // message when both are.
                if (string.IsNullOrWhiteSpace(texto)) texto = r.Stdout;
                if (string.IsNullOrWhiteSpace(texto)) texto = "'" + r.Executable + "' ended with code " + r.ExitCode.ToString() + " and said nothing.";
                return Mal(tool, "cli_error", texto, "The CLI did not emit JSON. Check the arguments; the text in 'message' is its raw output.");
            }

            // El CLI terminó bien pero no emitió nada parseable.
            return BienTexto(tool, r.Stdout);
        }

        // El sobre de error que el CLI deja en stderr, leído del propio texto.
        private static JsonNode DeSobre(string tool, CliResult r)
        {
            if (string.IsNullOrWhiteSpace(r.Stderr)) return null;
            // stderr must be, as a whole after trimming, a JSON object with an error object
            // inside; any log line mixed in makes this null and the generic path is used.
            JsonObject sobre = Json.Objeto(Json.Nodo(Json.Parsear(r.Stderr.Trim()), "error"));
            if (sobre == null) return null;
            List<string> partes = new List<string>();
            string msg = Json.Cadena(sobre, "message", null);
            if (!string.IsNullOrWhiteSpace(msg)) partes.Add(msg);
            JsonArray msgs = Json.Lista(Json.Nodo(sobre, "messages"));
            if (msgs != null)
            {
                foreach (JsonNode m in msgs)
                {
                    // Non-string entries in messages are kept as their JSON text rather than
                    // dropped.
                    if (m != null) partes.Add(TextoDe(m));
                }
            }
            JsonArray probs = Json.Lista(Json.Nodo(sobre, "problems"));
            if (probs != null)
            {
                foreach (JsonNode p in probs)
                {
                    string pm = Json.Cadena(p, "message", null);
                    if (!string.IsNullOrWhiteSpace(pm)) partes.Add(pm);
                }
            }
            // With no message, messages or problems text, the exit code alone is reported, for
            // example "'x.exe' ended with code 3.".
            if (partes.Count == 0) partes.Add("'" + r.Executable + "' ended with code " + r.ExitCode.ToString() + ".");
            string loQueDijo = Json.Cadena(sobre, "kind", "");
            JsonObject o = new JsonObject();
            o["ok"] = JsonValue.Create(false);
            o["tool"] = JsonValue.Create(tool);
            o["error"] = JsonValue.Create("cli_error");
            // Unlike Mal, this envelope adds code and kind, so it is built here instead of through
            // Mal.
            o["code"] = JsonValue.Create(r.ExitCode);
            if (!string.IsNullOrWhiteSpace(loQueDijo)) o["kind"] = JsonValue.Create(loQueDijo);
            o["message"] = JsonValue.Create(string.Join("; ", partes));
            // Only kind "usage", in any case, gets the schema hint; every other kind points to the
            // CLI's own message.
            if (string.Equals(loQueDijo, "usage", StringComparison.OrdinalIgnoreCase))
            {
                o["recovery"] = JsonValue.Create("The arguments do not fit the command: check them against the tool's schema and repeat.");
            }
            else
            {
                o["recovery"] = JsonValue.Create("Read 'message': it comes from the CLI. 'code' is its exit code, which its describe and guide explain. Fix what it says and repeat.");
            }
            return McpToolResult.ErrorJson(o);
        }

        private static string TextoDe(JsonNode n)
        {
            try
            {
                return n.GetValue<string>();
            }
            catch (Exception)
            {
                return n.ToString();
            }
        }
    }
}
