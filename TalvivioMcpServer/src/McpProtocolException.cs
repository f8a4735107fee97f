using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Text.Unicode;

namespace Talvivio.Mcp.Server
{
    /// <summary>
    /// Logical error of the protocol: carries an exact code of the JSON-RPC error.
    /// </summary>
    public class McpProtocolException : Exception
    {
        /// <summary>
        /// This is the code placed in the JSON-RPC `error` object, unlike McpToolResult.Error,
        /// which keeps a successful envelope.
        /// </summary>
        public int Code { get; private set; }

        public McpProtocolException(int codigo, string mensaje)
            : base(mensaje)
        {
            Code = codigo;
        }
    }

    // ── Identity of the agent that calls ───────────────────────────────────────

    /// <summary>Who is on the other end of a call. `Tag` is opaque — the programme running above decides what it means.</summary>
    public class McpIdentity
    {
        public string Name { get; set; }
        /// <summary>
        /// The protocol layer never reads Tag. It is handed through unchanged to whatever consumes
        /// the identity.
        /// </summary>
        public object Tag { get; set; }

        public McpIdentity()
        {
            Name = null;
            Tag = null;
        }

        public McpIdentity(string nombre) : this()
        {
            Name = nombre;
        }

        public McpIdentity(string nombre, object etiqueta) : this()
        {
            Name = nombre;
            Tag = etiqueta;
        }

        public override string ToString()
        {
            if (String.IsNullOrWhiteSpace(Name))
            {
                // A readable placeholder for logs when no name was declared, so it never prints
                // empty.
                return "(unnamed)";
            }
            return Name;
        }
    }
}
