/*
 * Short readers for a tool's decoded arguments that forward to Json, plus a required-argument
 * check: Hay treats a key as present only when its value reads as non-blank text, and Faltan
 * collects the required keys that fail that test.
 */
using System.Text.Json.Nodes;

namespace FoxStack.Server
{
    // Formas breves de leer los argumentos ya decodificados de una tool.
    public static class Args
    {
        public static string Cadena(JsonNode args, string clave)
        {
            return Json.Cadena(args, clave, null);
        }

        public static string Cadena(JsonNode args, string clave, string porDefecto)
        {
            return Json.Cadena(args, clave, porDefecto);
        }

        public static int Entero(JsonNode args, string clave, int porDefecto)
        {
            return Json.Entero(args, clave, porDefecto);
        }

        public static bool Logico(JsonNode args, string clave, bool porDefecto)
        {
            return Json.Logico(args, clave, porDefecto);
        }

        /// <summary>
        /// Numbers and booleans count as present, because Json.Cadena falls back to their text. A
        /// JSON null, an empty or all-space string, or a missing key do not count.
        /// </summary>
        public static bool Hay(JsonNode args, string clave)
        {
            return !string.IsNullOrWhiteSpace(Cadena(args, clave));
        }

        // Devuelve los nombres de las obligatorias que no llegaron, o null si están todas.
        public static string Faltan(JsonNode args, string[] obligatorias)
        {
            if (obligatorias == null) return null;
            // Example: with obligatorias {"a","b","c"} and only b given, the result is "'a', 'c'".
            // An empty array leaves the text empty, so the method returns null.
            string falta = "";
            for (int i = 0; i < obligatorias.Length; i++)
            {
                if (!Hay(args, obligatorias[i]))
                {
                    if (falta.Length > 0) falta += ", ";
                    falta += "'" + obligatorias[i] + "'";
                }
            }
            if (falta.Length == 0) return null;
            return falta;
        }
    }
}
