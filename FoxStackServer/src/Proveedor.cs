/*
 * Mutable description of one provider loaded from a folder: its identity, the command lists that
 * classify its tools, how to launch it, and the status gathered while loading and running it. The
 * constructor starts every list and the environment empty and the status at Proveedores.OK, so
 * loaders can fill them without null checks. Command lookups go through one matcher that treats
 * dashes as underscores and ignores case. AJson turns the record into a status object and adds
 * optional fields only when they carry a value.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace FoxStack.Server
{
    public class Proveedor
    {
        // La carpeta de donde salió.
        public string Carpeta { get; set; }
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Family { get; set; }
        // El prefijo de las tools de este proveedor -> `<prefijo>_<comando>`.
        public string Prefix { get; set; }
        public string Exe { get; set; }
        public string Description { get; set; }
        public List<string> Readonly { get; set; } // comandos que solo leen
        public List<string> Exclude { get; set; }
        public List<string> Execution { get; set; }
        public List<string> ExecutionOptions { get; set; }
        public string Command { get; set; }
        public List<string> Args { get; set; }
        public Dictionary<string, string> Env { get; set; }
        public string Estado { get; set; }
        public string Motivo { get; set; }
        public int Tools { get; set; }
        public string Version { get; set; }
        public bool FueraDeFamilia { get; set; } // era de otra familia y quedó fuera
        public string FueraPorOpcion { get; set; } // dejó de entregarse porque una opción se activó
        /// <summary>
        /// Derived, not stored: a provider is out when it was dropped for its family or when
        /// FueraPorOpcion names the option that dropped it.
        /// </summary>
        public bool Fuera { get { return FueraDeFamilia || FueraPorOpcion != null; } }
        public int Prioridad { get; set; }
        /// <summary>
        /// When this is null, AJson leaves out alive; Sellado works the same way for sealed and
        /// licensedTo.
        /// </summary>
        public bool? Vivo { get; set; }
        public bool? Sellado { get; set; }
        public string Titular { get; set; }
        public string Recursos { get; set; }
        public int RecursosPublicados { get; set; }
        public List<string> ProblemasDeRecursos { get; set; }
        public List<string> UrisDeRecursos { get; set; }
        public int? RecursosDelHijo { get; set; }
        public string Firma { get; set; }
        public string EstadoDeCarga { get; set; }
        public List<string> NombresDeTools { get; set; }
        public int? Plazo { get; set; }
        public bool Retirado { get; set; }
        public Proveedor()
        {
            Readonly = new List<string>();
            Exclude = new List<string>();
            Execution = new List<string>();
            ExecutionOptions = new List<string>();
            Args = new List<string>();
            Env = new Dictionary<string, string>();
            NombresDeTools = new List<string>();
            ProblemasDeRecursos = new List<string>();
            UrisDeRecursos = new List<string>();
            Estado = Proveedores.OK;
            Tools = 0;
        }
        /// <summary>
        /// Returns this so a status change can be chained or returned directly. The reason goes
        /// through Proveedores.UnaLinea before it is stored.
        /// </summary>
        public Proveedor Marca(string estado, string motivo)
        {
            Estado = estado;
            Motivo = Proveedores.UnaLinea(motivo);
            return this;
        }
        public bool EsSoloLectura(string comando)
        {
            return EnLista(Readonly, comando);
        }
        public bool EsExcluido(string comando)
        {
            return EnLista(Exclude, comando);
        }
        public bool EsEjecucion(string comando)
        {
            return EnLista(Execution, comando);
        }
        public bool EsOpcionDeEjecucion(string opcion)
        {
            return EnLista(ExecutionOptions, opcion);
        }
        private static bool EnLista(List<string> lista, string comando)
        {
            if (string.IsNullOrWhiteSpace(comando) || lista == null) return false;
            // Both sides are normalised the same way, so "build-all" in a list matches the command
            // "BUILD_ALL". A blank command or a null list never matches.
            string pedido = comando.Replace("-", "_");
            foreach (var otro in lista)
            {
                if (string.Equals(otro.Replace("-", "_"), pedido, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        private static JsonArray Nombres(List<string> lista)
        {
            JsonArray a = new JsonArray();
            foreach (var t in lista) a.Add(JsonValue.Create(t));
            return a;
        }
        // De las tools que publica esta CLI, cuáles de ejecución.
        public bool EsToolDeEjecucion(string tool)
        {
            // Only providers of kind "cli" have execution tools; other kinds return false whatever
            // their Execution list holds.
            if (string.IsNullOrWhiteSpace(tool) || Kind != "cli") return false;
            foreach (var c in Execution)
            {
                // The tool name is rebuilt as prefix, underscore, then the command with dashes
                // turned into underscores, and compared ignoring case. For example, Prefix "vfp"
                // and command "run-prg" give "vfp_run_prg". The prefix itself is not normalised.
                if (string.Equals(Prefix + "_" + c.Replace("-", "_"), tool, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        public JsonObject AJson()
        {
            JsonObject o = new JsonObject();
            o["id"] = JsonValue.Create(Id);
            o["kind"] = JsonValue.Create(Kind);
            o["family"] = JsonValue.Create(Family);
            o["prefix"] = JsonValue.Create(Prefix);
            o["status"] = JsonValue.Create(Estado);
            if (Motivo != null) o["reason"] = JsonValue.Create(Motivo);
            o["tools"] = JsonValue.Create(Tools);
            if (Version != null) o["version"] = JsonValue.Create(Version);
            if (Description != null) o["description"] = JsonValue.Create(Description);
            if (Exe != null) o["exe"] = JsonValue.Create(Exe);
            if (Command != null) o["command"] = JsonValue.Create(Command);
            if (Vivo.HasValue) o["alive"] = JsonValue.Create(Vivo.Value);
            // A non-null Recursos only gates this field: what is written is the RecursosPublicados
            // count, not the Recursos text.
            if (Recursos != null) o["resources"] = JsonValue.Create(RecursosPublicados);
            if (RecursosDelHijo.HasValue) o["childResources"] = JsonValue.Create(RecursosDelHijo.Value);
            if (ProblemasDeRecursos.Count > 0)
            {
                JsonArray probs = new JsonArray();
                foreach (var s in ProblemasDeRecursos) probs.Add(JsonValue.Create(s));
                o["resourceProblems"] = probs;
            }
            if (Plazo.HasValue) o["timeoutSeconds"] = JsonValue.Create(Plazo.Value);
            // A priority of zero is left out. By contrast, id, kind, family, prefix, status, tools
            // and folder are written unconditionally, the string ones as JSON null when unset.
            if (Prioridad != 0) o["priority"] = JsonValue.Create(Prioridad);
            if (FueraPorOpcion != null) o["skipped"] = JsonValue.Create(FueraPorOpcion);
            if (Exclude.Count > 0) o["excludedCommands"] = Nombres(Exclude);
            if (Execution.Count > 0) o["executionCommands"] = Nombres(Execution);
            if (ExecutionOptions.Count > 0) o["executionOptions"] = Nombres(ExecutionOptions);
            // Lo sellado se anuncia solo cuando se sabe.
            if (Sellado.HasValue)
            {
                o["sealed"] = JsonValue.Create(Sellado.Value);
                // licensedTo is written only for a sealed provider with a known holder, while a
                // false Sellado still reports sealed as false.
                if (Sellado.Value && Titular != null) o["licensedTo"] = JsonValue.Create(Titular);
            }
            o["folder"] = JsonValue.Create(Carpeta);
            return o;
        }
    }
}
