namespace Talvivio.Mcp
{
	// Datos fijos de este programa.
	// Los cambia el programador, no el usuario.

	public static class Build
	{
		public const string VERSION = "1.0.0";

		// Cada vez que este proyecto sufra cambios o correcciones, cambiar esta fecha.
		public const string LAST_BUILD = "2026-08-22";

		// La versión de la conversación que se habla del lado de afuera. Un servidor
		// que no la hable no es MCP, sea lo que sea lo que lo cargue.
		public const string MCP_PROTOCOL = "2025-06-18";
	}

	// Estados por los que pasa una llamada. Los escribe McpSession (PENDING hasta
	// que llega algo).
	public static class CallState
	{
		public const string PENDING = "pending";
		public const string DONE = "done";
		public const string ERROR = "error";
		public const string TIMEOUT = "timeout";
		public const string CANCELLED = "cancelled";
		/// <summary>
		/// McpSession never writes this value.
		/// </summary>
		public const string UNKNOWN = "unknown";
	}
}
