using System;
using Talvivio.Mcp;

// Ejemplo de la biblioteca cliente: saluda a un servidor MCP por Streamable
// HTTP, lista sus herramientas y llama a una.
// Uso: dotnet run --project examples/McpClient -- <url> <herramienta> '<argumentos JSON>'
public static class Program
{
	public static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("Uso: McpClient <url> <herramienta> [argumentos JSON]");
			return 2;
		}
		string cArguments = args.Length > 2 ? args[2] : "{}";

		HttpTransport oTransport = new HttpTransport(args[0], null, 30);
		if (!oTransport.Open())
		{
			Console.Error.WriteLine(oTransport.LastError);
			return 1;
		}
		McpSession oSession = new McpSession(oTransport);
		oSession.StartReader();
		try
		{
			RpcResponse oHello = oSession.Initialize("mcp-client-example", Build.VERSION, 10000);
			if (oHello.IsError)
			{
				Console.Error.WriteLine("initialize: " + oHello.ErrorMessage);
				return 1;
			}
			Console.WriteLine("server: " + oSession.ServerInfo);

			McpToolList oList = McpTools.List(oSession, 10000);
			if (!oList.Ok)
			{
				Console.Error.WriteLine("tools/list: " + oList.Reason + " " + oList.RpcMessage);
				return 1;
			}
			Console.WriteLine("tools (" + oList.Count + "): " + oList.ToolsJson);

			McpToolCall oCall = McpTools.Call(oSession, args[1], cArguments, 10000);
			if (!oCall.Ok)
			{
				Console.Error.WriteLine(args[1] + ": " + oCall.Reason + " " + oCall.RpcMessage);
				return 1;
			}
			Console.WriteLine((oCall.IsError ? "tool error: " : "result: ") + oCall.ContentJson);
			return oCall.IsError ? 1 : 0;
		}
		finally
		{
			oSession.StopReader();
			oTransport.Close();
		}
	}
}
