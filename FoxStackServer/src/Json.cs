/*
 * Tolerant JSON helpers that never let an exception out. Parsear and Nodo return null on blank,
 * malformed or unindexable input. The scalar readers try the typed value, then parse its text,
 * then fall back to the caller's default. Texto writes compact JSON, and Copia chains Texto into
 * Parsear to give a detached node that can be hung under a new parent.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FoxStack.Server
{
    // Lectura junta de JSON: parsear, sacar valores escalares con tolerancia y escribir sin espacios.
    public static class Json
    {
        public static JsonNode Parsear(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            try
            {
                return JsonNode.Parse(texto);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static JsonNode Nodo(JsonNode padre, string clave)
        {
            if (padre == null) return null;
            try
            {
                // Indexing by name throws when padre is an array or a plain value, so those cases
                // read as a missing key.
                return padre[clave];
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string Cadena(JsonNode padre, string clave, string porDefecto)
        {
            JsonNode n = Nodo(padre, clave);
            if (n == null) return porDefecto;
            try
            {
                return n.GetValue<string>();
            }
            catch (Exception)
            {
                // A number, boolean, object or array is not a JSON string, so its ToString text is
                // returned instead; for example, the number 5 gives "5".
                return n.ToString();
            }
        }

        public static int Entero(JsonNode padre, string clave, int porDefecto)
        {
            JsonNode n = Nodo(padre, clave);
            if (n == null) return porDefecto;
            try
            {
                return n.GetValue<int>();
            }
            catch (Exception)
            {
                // A quoted number such as "42" fails GetValue<int> but parses here to 42. The
                // invariant culture keeps the result independent of the machine's locale, and
                // unparseable text returns porDefecto.
                int valor;
                if (int.TryParse(n.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out valor)) return valor;
                return porDefecto;
            }
        }

        public static bool Logico(JsonNode padre, string clave, bool porDefecto)
        {
            JsonNode n = Nodo(padre, clave);
            if (n == null) return porDefecto;
            try
            {
                return n.GetValue<bool>();
            }
            catch (Exception)
            {
                bool valor;
                // bool.TryParse ignores case, so the string "True" gives true, while "1" or "yes"
                // give porDefecto.
                if (bool.TryParse(n.ToString(), out valor)) return valor;
                return porDefecto;
            }
        }

        public static JsonObject Objeto(JsonNode nodo)
        {
            return nodo as JsonObject;
        }

        public static JsonArray Lista(JsonNode nodo)
        {
            return nodo as JsonArray;
        }

        // Lo que haya escrito el nodo, sin espacios de más.
        public static string Texto(JsonNode nodo)
        {
            // A null node is written as the literal null, so callers get valid JSON text either
            // way.
            if (nodo == null) return "null";
            try
            {
                return nodo.ToJsonString();
            }
            catch (Exception)
            {
                return "null";
            }
        }

        // Una copia del nodo, apta para colgar de otro distinto: en JsonNode un nodo no puede ir en dos documentos a la vez.
        public static JsonNode Copia(JsonNode nodo)
        {
            if (nodo == null) return null;
            return Parsear(Texto(nodo));
        }
    }
}
