using Talvivio.Mcp.Server;

namespace FoxStack.Server
{
    // Lo que deja preparado un proveedor antes de publicarse: la descripción de su
    // CLI y su titular, o sus hijos MCP, o el motivo por el que falló.
    public class Preparado
    {
        public Descripcion Descripcion { get; set; }
        public string Titular { get; set; }
        public McpChildren Hijos { get; set; }
        public string Fallo { get; set; }
    }

    // Las instrucciones de un hijo MCP tal como entran en las del servidor.
    public class BloqueDeHijo
    {
        public string Id { get; private set; }
        public string Texto { get; private set; }
        public int Prioridad { get; private set; }
        // Si su texto entero quedó publicado como resource.
        public bool Publicado { get; set; }

        public BloqueDeHijo(string id, string texto, int prioridad)
        {
            Id = id;
            Texto = texto ?? "";
            Prioridad = prioridad;
        }

        // La cabecera bajo la que va el bloque.
        public string Cabecera
        {
            get { return "## From the provider '" + Id + "'\n\n"; }
        }

        // La nota que se añade a un bloque recortado.
        public string Aviso
        {
            get { return "\n[cut to fit: the whole text is in the resource " + ToolsDeCli.URI_INSTRUCCIONES + Id + "]"; }
        }
    }
}
