using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Talvivio.Mcp.Server
{
    // ── The context visible from a handler ──────────────────────────────────────
    //
    // The session and the identity of the agent live in an AsyncLocal, so they flow
    // through await without anyone having to pass them along.

    public static class McpCallContext
    {
        private static readonly AsyncLocal<string> _sesion = new AsyncLocal<string>();
        private static readonly AsyncLocal<McpIdentity> _identidad = new AsyncLocal<McpIdentity>();

        /// <summary>Session of the call that is running, null outside of one.</summary>
        public static string SessionId
        {
            get { return _sesion.Value; }
        }

        /// <summary>Identity of the agent that is calling, or null if it did not declare it.</summary>
        public static McpIdentity Identity
        {
            get { return _identidad.Value; }
        }

        /// <summary>Enter the context for the duration of a call.</summary>
        public static void Entrar(string sesion)
        {
            // A call entered without an identity still overwrites any identity left from before
            // with null.
            Entrar(sesion, null);
        }

        /// <summary>Enter the context with the identity of the agent that calls. The identity flows to whatever the
        /// handler calls, so it is known who is on the other end without a parameter.</summary>
        public static void Entrar(string sesion, McpIdentity identidad)
        {
            // Setting the value here flows down to the calls awaited after this point, but a value
            // set inside an awaited child call does not come back up to the caller. Entering must
            // therefore happen in the frame that runs the handler, not in a helper it awaits.
            _sesion.Value = sesion;
            _identidad.Value = identidad;
        }

        /// <summary>Leave the context.</summary>
        public static void Salir()
        {
            // Both slots are cleared together, so a later call on the same flow never sees the
            // previous caller's identity under a new session, or the reverse.
            _sesion.Value = null;
            _identidad.Value = null;
        }
    }

    // ── The result of a tool ────────────────────────────────────────────────────

    /// <summary>
    /// Builds the `result` of a `tools/call`.
    /// A tool returns text (and an image with <see cref="Image"/>): the dispatcher wraps it in
    /// `content`. When the work of the tool fails, use <see cref="Error"/> instead of throwing an exception:
    /// an unhandled exception becomes a violation of the protocol, not an error of the tool, and to
    /// the agent it is indistinguishable from the server failing. An error of the tool keeps
    /// the JSON-RPC envelope and adds `isError: true`, which is the way the agent reads that its work
    /// did not go through but can look for another path.
    /// </summary>
    public static class McpToolResult
    {
        /// <summary>Wraps plain text in the `result` of a tool, which is the common one.</summary>
        public static JsonNode Text(string texto)
        {
            return Build(texto, false);
        }

        /// <summary>Wraps an already serialised JSON in the `result`. Convenient when the tool queries the
        /// server and wants to return its JSON as it was, without reformatting it in between.</summary>
        public static JsonNode Json(JsonNode nodo)
        {
            // A null node becomes the literal text "null", so the block always carries valid JSON
            // text rather than an empty string.
            string texto = nodo == null ? "null" : nodo.ToJsonString();
            return Build(texto, false);
        }

        /// <summary>The work of the tool did not go through, without the server failing: the agent still receives the
        /// answer, it only knows that it has to look for another path.</summary>
        public static JsonNode Error(string motivo)
        {
            return Build(motivo, true);
        }

        /// <summary>Error result that carries a structured diagnosis in JSON.</summary>
        public static JsonNode ErrorJson(JsonNode nodo)
        {
            string texto = nodo == null ? "null" : nodo.ToJsonString();
            return Build(texto, true);
        }

        /// <summary>Wraps an image in the `result` of a tool.</summary>
        public static JsonNode Image(byte[] bytes, string mimeType)
        {
            return BuildImagen(ABase64(bytes), mimeType, null);
        }

        /// <summary>The same block from a string already encoded in base64: the caller that has the image
        /// already in the encoding that goes on the wire does not have to decode it.</summary>
        public static JsonNode Image(string base64, string mimeType)
        {
            return BuildImagen(Validado(base64), mimeType, null);
        }

        /// <summary>Image plus an explanation as a second block of text, after the image. Skipped when the note is empty.</summary>
        public static JsonNode ImageWithNote(byte[] bytes, string mimeType, string nota)
        {
            return BuildImagen(ABase64(bytes), mimeType, nota);
        }

        /// <summary>The same block with its note and already in base64.</summary>
        public static JsonNode ImageWithNote(string base64, string mimeType, string nota)
        {
            return BuildImagen(Validado(base64), mimeType, nota);
        }

        private static JsonNode Build(string texto, bool esError)
        {
            JsonObject bloque = new JsonObject();
            bloque["type"] = JsonValue.Create("text");
            // A null text becomes an empty string, so the `text` field is always a string and
            // never a JSON null.
            bloque["text"] = JsonValue.Create(texto ?? "");

            JsonArray content = new JsonArray();
            content.Add(bloque);

            JsonObject result = new JsonObject();
            result["content"] = content;
            // `isError` is always written, false included, so the agent never has to infer it from
            // a missing field.
            result["isError"] = JsonValue.Create(esError);
            return result;
        }

        private static string ABase64(byte[] bytes)
        {
            // An empty array is refused as well as null, because base64 of zero bytes is an empty
            // string and would produce an image block with no data.
            if (bytes == null || bytes.Length == 0)
            {
                throw new ArgumentException("An image without bytes is not an image.", "bytes");
            }
            return Convert.ToBase64String(bytes);
        }

        // For a buffer the block is built from the bytes through Convert.ToBase64String, so no caller can
        // get it wrong; Validado() is here for the other door, the one where the caller brings the base64
        // already made — and where the typical bug is not an invalid character but the whole string short.
        //
        // The check is structural, not a decoder: the length must be a multiple of four, the padding
        // may only close the string, and every other character must belong to the alphabet. What comes
        // out of here goes to the JSON as it was handed in.
        private static string Validado(string base64)
        {
            if (String.IsNullOrEmpty(base64))
            {
                throw new ArgumentException("An image without data is not an image.", "base64");
            }

            // This check runs before the path check, because a data URI also contains a ':' and
            // would otherwise get the less useful path message.
            if (base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("This is a data URI, not base64: send only what comes after the comma.", "base64");
            }

            // Neither ':' nor '.' belongs to the base64 alphabet, so rejecting them here only
            // changes the message, not what passes. A string such as "C:\img.png" or "logo.png"
            // gets told it is a path.
            if (base64.IndexOf(':') >= 0 || base64.IndexOf('.') >= 0)
            {
                throw new ArgumentException("This looks like a path, not base64: the tool has to read the file and send its bytes.", "base64");
            }

            // Whitespace or line breaks inside the string count toward the length and then fail
            // the alphabet check below. Wrapped base64 is rejected rather than cleaned.
            if (base64.Length % 4 != 0)
            {
                throw new ArgumentException("The base64 is truncated: its length is not a multiple of four.", "base64");
            }

            int padding = 0;
            for (int i = 0; i < base64.Length; i++)
            {
                int c = base64[i];
                if (c == '=')
                {
                    padding++;
                    // An '=' may only sit in the last two positions, and there may be at most two
                    // of them. For a length of 8, positions 6 and 7 are allowed, and an '=' at 5
                    // fails here even though it would be the first pad.
                    if (padding > 2 || i < base64.Length - 2)
                    {
                        throw new ArgumentException("The base64 has an '=' that is not at the end.", "base64");
                    }
                    continue;
                }

                // Once an '=' has been seen, any later non-pad character fails. That case is
                // already caught by the position rule above, so this is a second guard with its
                // own message.
                if (padding > 0)
                {
                    throw new ArgumentException("The base64 has characters after the padding.", "base64");
                }

                if (!EsLetraDeBase64(c))
                {
                    throw new ArgumentException("The base64 has a character outside its alphabet, at position " + i + ".", "base64");
                }
            }

            return base64;
        }

        private static bool EsLetraDeBase64(int codigo)
        {
            if (codigo >= 'A' && codigo <= 'Z')
            {
                return true;
            }
            if (codigo >= 'a' && codigo <= 'z')
            {
                return true;
            }
            if (codigo >= '0' && codigo <= '9')
            {
                return true;
            }
            // Only the standard alphabet is accepted. The URL-safe '-' and '_' fail here.
            return codigo == '+' || codigo == '/';
        }

        private static string ValidadoMime(string mimeType)
        {
            if (String.IsNullOrWhiteSpace(mimeType))
            {
                throw new ArgumentException("The mimeType is missing: without it, the client does not know what to do with the bytes.", "mimeType");
            }
            // An image block with any other mimeType would reach the agent as an empty frame without saying why,
            // so the door rejects it rather than each tool having to remember it.
            if (!mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The mimeType of an 'image' block must start with 'image/'; got '" + mimeType + "'.", "mimeType");
            }
            return mimeType;
        }

        // The mimeType is checked before the block is built, so an erroring tool says so to whoever
        // called it instead of letting them find out in an empty frame.
        private static JsonNode BuildImagen(string base64, string mimeType, string nota)
        {
            // The mime type is checked after the data, because the callers validate the base64
            // before this method is entered. With both wrong, the data error is the one reported.
            string mime = ValidadoMime(mimeType);

            JsonObject imagen = new JsonObject();
            imagen["type"] = JsonValue.Create("image");
            imagen["data"] = JsonValue.Create(base64);
            imagen["mimeType"] = JsonValue.Create(mime);

            JsonArray content = new JsonArray();
            content.Add(imagen);

            // An empty note adds no second block, so an image-only result always has exactly one
            // content entry.
            if (!String.IsNullOrEmpty(nota))
            {
                JsonObject explicacion = new JsonObject();
                explicacion["type"] = JsonValue.Create("text");
                explicacion["text"] = JsonValue.Create(nota);
                content.Add(explicacion);
            }

            JsonObject result = new JsonObject();
            result["content"] = content;
            // Image results are never errors. A failure must go through Error or ErrorJson
            // instead.
            result["isError"] = JsonValue.Create(false);
            return result;
        }
    }

    // ── Advisory metadata about the behaviour of a tool ─────────────────────────
    //
    // `annotations` informs the agent about what a tool does, so the host can use them to decide whether
    // to ask for confirmation before running it. The protocol treats them as METADATA WITHOUT GUARANTEE:
    // the server is not forced to verify them. Putting `destructiveHint: true` on a tool that erases
    // does not make it less destructive, so they are honest only if whoever declares them is. That is
    // why they do not come from a heuristic on the server: the author of the tool is who knows whether
    // it writes or only reads, and declares it when registering it.

    public class McpToolAnnotations
    {
        /// <summary>Human title to show the user; `name` remains the program identifier. Optional.</summary>
        public string Title { get; set; }

        /// <summary>`true` when the tool only reads and modifies no state. Everything starts as "may modify", so only
        /// what declares `true` lets a host allow it without asking again and again. What is not queried but modifies —
        /// act rather than report — is NOT read-only, whatever it ends up telling the caller.</summary>
        public bool? ReadOnlyHint { get; set; }

        /// <summary>`true` when the modification of the tool can be destructive; only meaningful when ReadOnlyHint
        /// is false. Optional.</summary>
        public bool? DestructiveHint { get; set; }

        /// <summary>`true` when calling it repeatedly with the same arguments has no extra effect beyond
        /// the first call. Optional.</summary>
        public bool? IdempotentHint { get; set; }

        /// <summary>`true` when the tool interacts with the world beyond its own system (network,
        /// the outside). It defaults to true, so it is only declared false. Optional.</summary>
        public bool? OpenWorldHint { get; set; }

        public McpToolAnnotations()
        {
        }

        /// <summary>`true` when nothing was declared: without this check the serialisation would produce `"annotations":{}`,
        /// which says the same thing as not declaring them but occupies lines and invents fields that were never there.</summary>
        public bool IsEmpty()
        {
            // A whitespace-only title counts as undeclared here and is also left out by ToJson, so
            // the two methods stay consistent.
            return String.IsNullOrWhiteSpace(Title)
                && !ReadOnlyHint.HasValue
                && !DestructiveHint.HasValue
                && !IdempotentHint.HasValue
                && !OpenWorldHint.HasValue;
        }

        /// <summary>Copy, so that the annotations of the tool do not depend on the object that declared them:
        /// whoever builds them and then changes them does it on their copy, and the tool keeps what it registered with.</summary>
        public McpToolAnnotations Clone()
        {
            McpToolAnnotations copia = new McpToolAnnotations();
            copia.Title = Title;
            copia.ReadOnlyHint = ReadOnlyHint;
            copia.DestructiveHint = DestructiveHint;
            copia.IdempotentHint = IdempotentHint;
            copia.OpenWorldHint = OpenWorldHint;
            return copia;
        }

        /// <summary>Serialises only what was declared: the absent ones are simply not sent, and the client assumes the
        /// conservative defaults that the protocol defines.</summary>
        public JsonObject ToJson()
        {
            JsonObject obj = new JsonObject();
            if (!String.IsNullOrWhiteSpace(Title))
            {
                obj["title"] = JsonValue.Create(Title);
            }
            if (ReadOnlyHint.HasValue)
            {
                obj["readOnlyHint"] = JsonValue.Create(ReadOnlyHint.Value);
            }
            if (DestructiveHint.HasValue)
            {
                obj["destructiveHint"] = JsonValue.Create(DestructiveHint.Value);
            }
            if (IdempotentHint.HasValue)
            {
                obj["idempotentHint"] = JsonValue.Create(IdempotentHint.Value);
            }
            if (OpenWorldHint.HasValue)
            {
                obj["openWorldHint"] = JsonValue.Create(OpenWorldHint.Value);
            }
            return obj;
        }

        /// <summary>Reads the annotations of a tool from its declaration. `null` when it came without any,
        /// which is not an error: annotations are advice, and a tool without them stays honest silence.</summary>
        public static McpToolAnnotations FromJson(JsonNode nodo)
        {
            JsonObject obj = nodo as JsonObject;
            if (obj == null)
            {
                return null;
            }

            McpToolAnnotations annotations = new McpToolAnnotations();
            annotations.Title = LeerTexto(obj, "title");
            annotations.ReadOnlyHint = LeerLogico(obj, "readOnlyHint");
            annotations.DestructiveHint = LeerLogico(obj, "destructiveHint");
            annotations.IdempotentHint = LeerLogico(obj, "idempotentHint");
            annotations.OpenWorldHint = LeerLogico(obj, "openWorldHint");

            // A declaration whose fields are all of the wrong type reads as empty and gives null,
            // the same as no annotations at all.
            return annotations.IsEmpty() ? null : annotations;
        }

        // Typed helpers to read `annotations` without raising the exception of a wrong field: the JsonNode
        // API throws when the indexing does not meet the type, and here it is pure noise.
        private static string LeerTexto(JsonObject obj, string clave)
        {
            string valor;
            // A missing key gives null, and an object or array is not a JsonValue, so both fall
            // through to null without an exception.
            JsonValue val = obj[clave] as JsonValue;
            // TryGetValue does not convert types, so a number where a string is expected, or the
            // string "true" where a bool is expected, reads as absent.
            if (val != null && val.TryGetValue(out valor))
            {
                return valor;
            }
            return null;
        }

        private static bool? LeerLogico(JsonObject obj, string clave)
        {
            bool valor;
            JsonValue val = obj[clave] as JsonValue;
            if (val != null && val.TryGetValue(out valor))
            {
                return valor;
            }
            return null;
        }
    }

    // ── The tool, resource and prompt model ────────────────────────────────────

    public class McpTool
    {
        /// <summary>Fallback schema when the tool declares no inputSchema. Always having a schema as an object answers
        /// that case as "no parameters" with no special path in the dispatcher nor exceptions in the handlers.</summary>
        public const string SIN_ARGUMENTOS = "{\"type\":\"object\",\"properties\":{},\"required\":[]}";

        public string Name { get; private set; }
        public string Description { get; private set; }
        public string SchemaJson { get; private set; }
        public McpToolHandler Handler { get; private set; }

        /// <summary>What the tool advises the host about its behaviour (read-only or not, destructive, etc.). May be null:
        /// annotations are optional and the tool is useful without them — only those who can affirm something about it declare them.</summary>
        public McpToolAnnotations Annotations { get; private set; }

        public McpTool(string nombre, string descripcion, string esquemaJson, McpToolHandler handler)
            : this(nombre, descripcion, esquemaJson, null, handler)
        {
        }

        public McpTool(string nombre, string descripcion, string esquemaJson, McpToolAnnotations anotaciones, McpToolHandler handler)
        {
            if (String.IsNullOrWhiteSpace(nombre))
            {
                throw new ArgumentException("The tool name cannot be empty.", "nombre");
            }
            if (String.IsNullOrWhiteSpace(descripcion))
            {
                throw new ArgumentException("Tool '" + nombre + "' has no description. The agent needs it to decide whether to call it.", "descripcion");
            }
            if (handler == null)
            {
                throw new ArgumentNullException("handler", "Tool '" + nombre + "' has no handler.");
            }

            Name = nombre;
            Description = descripcion;
            Handler = handler;
            // The schema is parsed once at registration, so a malformed schema fails when the tool
            // is built rather than on the first `tools/list`.
            SchemaJson = ValidarEsquema(nombre, esquemaJson);
            // One copy of what was declared: anyone can keep changing the object they built, and the tool still serves
            // the same thing it registered with. A tool that declares nothing ends up as null and omits the block.
            if (anotaciones == null || anotaciones.IsEmpty())
            {
                Annotations = null;
            }
            else
            {
                // A clone rather than the reference, so changes made later to the caller's object
                // do not reach the registered tool.
                Annotations = anotaciones.Clone();
            }
        }

        /// <summary>The schema already as a JsonNode, ready to be the `inputSchema` of the tool in a response.</summary>
        public JsonNode SchemaNode()
        {
            // A fresh parse on every call: each response gets its own node, so attaching it to one
            // JSON tree never collides with another tree that already owns an earlier copy.
            return JsonNode.Parse(SchemaJson);
        }

        public JsonObject ToJson()
        {
            JsonObject obj = new JsonObject();
            obj["name"] = JsonValue.Create(Name);
            obj["description"] = JsonValue.Create(Description);
            obj["inputSchema"] = SchemaNode();
            // Only when declared: a tool without annotations does not go out with `"annotations":{}`.
            if (Annotations != null)
            {
                obj["annotations"] = Annotations.ToJson();
            }
            return obj;
        }

        private static string ValidarEsquema(string nombre, string esquemaJson)
        {
            string texto = esquemaJson;
            if (String.IsNullOrWhiteSpace(texto))
            {
                texto = SIN_ARGUMENTOS;
            }

            JsonNode raiz = null;
            string errorDeParseo = null;
            try
            {
                // Parse returns null for the literal text "null", which the check below treats the
                // same as a parse failure.
                raiz = JsonNode.Parse(texto);
            }
            catch (Exception ex)
            {
                errorDeParseo = ex.Message;
                raiz = null;
            }

            if (raiz == null)
            {
                throw new ArgumentException("The inputSchema of tool '" + nombre + "' is not valid JSON: " + (errorDeParseo ?? "(empty)"), "esquemaJson");
            }
            if (!(raiz is JsonObject))
            {
                throw new ArgumentException("The inputSchema of tool '" + nombre + "' must be a JSON object, not a bare value or an array.", "esquemaJson");
            }

            // The stored text is the reserialised form, so the original whitespace and formatting
            // are not kept.
            return raiz.ToJsonString();
        }
    }

    public class McpResource
    {
        public const string MIME_POR_DEFECTO = "text/markdown";

        /// <summary>Identifying URI of the resource.</summary>
        public string Uri { get; private set; }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public string MimeType { get; private set; }
        public McpResourceHandler Handler { get; private set; }

        public McpResource(string uri, string nombre, string descripcion, string mimeType, McpResourceHandler handler)
        {
            if (String.IsNullOrWhiteSpace(uri))
            {
                throw new ArgumentException("The resource URI cannot be empty.", "uri");
            }
            if (String.IsNullOrWhiteSpace(nombre))
            {
                throw new ArgumentException("Resource '" + uri + "' has no name.", "nombre");
            }
            if (String.IsNullOrWhiteSpace(descripcion))
            {
                throw new ArgumentException("Resource '" + uri + "' has no description. The agent needs it to decide whether to read it.", "descripcion");
            }
            if (handler == null)
            {
                throw new ArgumentNullException("handler", "Resource '" + uri + "' has no handler.");
            }

            Uri = uri;
            Name = nombre;
            Description = descripcion;
            Handler = handler;
            // A missing mime type falls back to markdown, never to an empty string.
            MimeType = String.IsNullOrWhiteSpace(mimeType) ? MIME_POR_DEFECTO : mimeType;
        }

        /// <summary>Helper for the variant where the contents are already known at registration time.</summary>
        public static McpResource DeTexto(string uri, string nombre, string descripcion, string mimeType, string contenido)
        {
            // The content is captured once, so the handler ignores the requested URI and the token
            // and always returns the same text.
            string fijo = contenido ?? "";
            return new McpResource(uri, nombre, descripcion, mimeType, delegate(string u, CancellationToken ct)
            {
                return Task.FromResult(fijo);
            });
        }
    }

    public class McpPromptArg
    {
        public string Name { get; private set; }
        public string Description { get; private set; }
        public bool Required { get; private set; }

        public McpPromptArg(string nombre, string descripcion, bool obligatorio)
        {
            if (String.IsNullOrWhiteSpace(nombre))
            {
                throw new ArgumentException("A prompt argument needs a name.", "nombre");
            }
            Name = nombre;
            Description = descripcion ?? "";
            Required = obligatorio;
        }
    }

    public class McpPrompt
    {
        public string Name { get; private set; }
        public string Description { get; private set; }
        public IReadOnlyList<McpPromptArg> Arguments { get; private set; }
        public McpPromptHandler Handler { get; private set; }

        public McpPrompt(string nombre, string descripcion, McpPromptArg[] argumentos, McpPromptHandler handler)
        {
            if (String.IsNullOrWhiteSpace(nombre))
            {
                throw new ArgumentException("The prompt name cannot be empty.", "nombre");
            }
            if (String.IsNullOrWhiteSpace(descripcion))
            {
                throw new ArgumentException("Prompt '" + nombre + "' has no description. The user sees it in the command menu.", "descripcion");
            }
            if (handler == null)
            {
                throw new ArgumentNullException("handler", "Prompt '" + nombre + "' has no handler.");
            }

            Name = nombre;
            Description = descripcion;
            Handler = handler;
            // Wrapping in a read-only view stops callers from changing the list through the
            // property. A null array becomes an empty list, never null.
            Arguments = Array.AsReadOnly(argumentos ?? new McpPromptArg[0]);
        }
    }

    // ── Reading the arguments of a tool ────────────────────────────────────────

    /// <summary>
    /// Lenient readers of the arguments of a tool: a missing or badly typed value falls back to the default.
    /// </summary>
    public static class McpArgs
    {
        public static JsonNode Node(JsonNode args, string clave)
        {
            if (args == null || String.IsNullOrEmpty(clave))
            {
                return null;
            }
            try
            {
                // The indexer throws when args is not an object, for example an array or a bare
                // value. That is treated as if the key were missing.
                return args[clave];
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string Str(JsonNode args, string clave)
        {
            return Str(args, clave, null);
        }

        public static string Str(JsonNode args, string clave, string porDefecto)
        {
            JsonNode nodo = Node(args, clave);
            if (nodo == null)
            {
                return porDefecto;
            }
            try
            {
                return nodo.GetValue<string>();
            }
            catch (Exception)
            {
                // A non-string value falls back to its text form, so 42 reads as "42" and an
                // object reads as its JSON.
                return nodo.ToString();
            }
        }

        public static int Int(JsonNode args, string clave, int porDefecto)
        {
            JsonNode nodo = Node(args, clave);
            if (nodo == null)
            {
                return porDefecto;
            }
            try
            {
                return nodo.GetValue<int>();
            }
            catch (Exception)
            {
                int valor;
                // A string such as "12" is accepted because the fallback parses the node's text.
                // NumberStyles.Any also admits forms like "1,000" or "(5)". A decimal such as 3.5
                // fails to parse and gives the default rather than being truncated.
                if (Int32.TryParse(nodo.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out valor))
                {
                    return valor;
                }
                return porDefecto;
            }
        }

        public static double Num(JsonNode args, string clave, double porDefecto)
        {
            JsonNode nodo = Node(args, clave);
            if (nodo == null)
            {
                return porDefecto;
            }
            try
            {
                return nodo.GetValue<double>();
            }
            catch (Exception)
            {
                double valor;
                // The invariant culture makes "2.5" parse the same way whatever the server's
                // locale is.
                if (Double.TryParse(nodo.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out valor))
                {
                    return valor;
                }
                return porDefecto;
            }
        }

        public static bool Bool(JsonNode args, string clave, bool porDefecto)
        {
            JsonNode nodo = Node(args, clave);
            if (nodo == null)
            {
                return porDefecto;
            }
            try
            {
                return nodo.GetValue<bool>();
            }
            catch (Exception)
            {
                bool valor;
                // Boolean.TryParse accepts only "true" or "false", ignoring case and surrounding
                // spaces. Values like "1" or "yes" give the default.
                if (Boolean.TryParse(nodo.ToString(), out valor))
                {
                    return valor;
                }
                return porDefecto;
            }
        }

        public static bool Has(JsonNode args, string clave)
        {
            // Presence means a non-blank text form, so an empty or whitespace-only string counts
            // as missing. A JSON null also counts as missing, because it reads back as a null
            // node.
            return !String.IsNullOrWhiteSpace(Str(args, clave, null));
        }

        /// <summary>What of the obligatory is missing, separated by comma, or null if nothing is missing.
        /// One single call and one single message to the agent.</summary>
        public static string Missing(JsonNode args, string[] obligatorias)
        {
            if (obligatorias == null)
            {
                return null;
            }

            string falta = "";
            for (int i = 0; i < obligatorias.Length; i++)
            {
                if (!Has(args, obligatorias[i]))
                {
                    if (falta.Length > 0)
                    {
                        falta += ", ";
                    }
                    // Each missing name is quoted and joined, for example "'path', 'mode'" when
                    // both are missing.
                    falta += "'" + obligatorias[i] + "'";
                }
            }
            if (falta.Length == 0)
            {
                return null;
            }
            return falta;
        }
    }

    // ── Identity of the server ──────────────────────────────────────────────────

    public class McpServerInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Instructions { get; set; }

        /// <summary>When true, the `initialize` announces `capabilities.tools.listChanged: true` and the server is assumed
        /// to emit `notifications/tools/list_changed` whenever the set of tools changes at runtime. Leave it
        /// false for servers with a static set: honest about what they announce.</summary>
        public bool AnnounceToolsListChanged { get; set; }

        /// <summary>Encoder to serialize the JSON responses with, null for the default one.</summary>
        public JavaScriptEncoder JsonEncoder { get; set; }

        public McpServerInfo()
        {
            Name = "talvivio-mcp-server";
            Version = null;
            Instructions = null;
            AnnounceToolsListChanged = false;
            JsonEncoder = null;
        }

        public McpServerInfo(string nombre)
            : this()
        {
            if (!String.IsNullOrWhiteSpace(nombre))
            {
                Name = nombre;
            }
        }

        public McpServerInfo(string nombre, string instrucciones)
            : this(nombre)
        {
            Instructions = instrucciones;
        }

        /// <summary>The declared version or, failing that, the assembly version in three components, taken from the
        /// entry assembly or, when there is none, from this one.</summary>
        public string EffectiveVersion()
        {
            if (!String.IsNullOrWhiteSpace(Version))
            {
                return Version;
            }
            // There is no entry assembly when the code is hosted from unmanaged code or from some
            // test runners. In that case the version of the library's own assembly is used.
            System.Reflection.Assembly entrada = System.Reflection.Assembly.GetEntryAssembly();
            if (entrada == null)
            {
                entrada = System.Reflection.Assembly.GetExecutingAssembly();
            }
            System.Version v = entrada.GetName().Version;
            return v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString();
        }
    }
}
