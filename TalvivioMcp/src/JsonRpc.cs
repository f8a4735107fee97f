using System.Text;

namespace Talvivio.Mcp
{
	// La respuesta a un pedido: o trae 'result' (crudo, como texto JSON) o trae
	// 'error' con su codigo y su mensaje.
	public class RpcResponse
	{
		public bool IsError;
		public int ErrorCode;
		public string ErrorMessage;
		public string ResultJson;

		public RpcResponse()
		{
			IsError = false;
			ErrorCode = 0;
			ErrorMessage = "";
			ResultJson = "";
		}
	}

	// =============================================================================
	// Los sobres de JSON-RPC 2.0: armar un pedido o una notificacion, y leer una
	// respuesta.
	// =============================================================================
	public static class JsonRpc
	{
		public const int PARSE_ERROR = -32700;

		public static string BuildRequest(string cId, string cMethod, string cParamsJson)
		{
			StringBuilder oSb = new StringBuilder();
			oSb.Append("{\"jsonrpc\":\"2.0\",\"id\":");
			oSb.Append(Json.Text(cId));
			AppendBody(oSb, cMethod, cParamsJson);
			return oSb.ToString();
		}

		// Sin id: el servidor no contesta. Sin parametros, el sobre no lleva 'params'.
		public static string BuildNotification(string cMethod, string cParamsJson)
		{
			StringBuilder oSb = new StringBuilder();
			oSb.Append("{\"jsonrpc\":\"2.0\"");
			AppendBody(oSb, cMethod, cParamsJson);
			return oSb.ToString();
		}

		private static void AppendBody(StringBuilder oSb, string cMethod, string cParamsJson)
		{
			oSb.Append(",\"method\":");
			oSb.Append(Json.Text(cMethod));
			if (!string.IsNullOrWhiteSpace(cParamsJson))
			{
				oSb.Append(",\"params\":");
				oSb.Append(cParamsJson);
			}
			oSb.Append("}");
		}

		public static RpcResponse Parse(string cLine)
		{
			if (!Json.HasProperty(cLine, "jsonrpc") && !Json.HasProperty(cLine, "id"))
			{
				return Fail(PARSE_ERROR, "La respuesta no es JSON-RPC: " + Json.OrEmpty(cLine));
			}
			string cError = Json.RawProperty(cLine, "error");
			if (cError.Length > 0 && cError != "null")
			{
				int nCode;
				if (!int.TryParse(Json.StringProperty(cError, "code"), out nCode))
				{
					nCode = -32603;
				}
				return Fail(nCode, Json.StringProperty(cError, "message"));
			}
			RpcResponse oOut = new RpcResponse();
			oOut.ResultJson = Json.RawProperty(cLine, "result");
			return oOut;
		}

		public static RpcResponse Fail(int nCode, string cMessage)
		{
			RpcResponse oOut = new RpcResponse();
			oOut.IsError = true;
			oOut.ErrorCode = nCode;
			oOut.ErrorMessage = Json.OrEmpty(cMessage);
			return oOut;
		}
	}
}
