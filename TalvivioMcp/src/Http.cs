using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Talvivio.Mcp
{
	// Lo que volvio de un pedido HTTP. Status 0 quiere decir que no llego
	// ninguna respuesta HTTP, y entonces 'Error' dice por que.
	public class HttpReply
	{
		public int Status;
		public string Error;
		public string Body;
		public Dictionary<string, string> Headers;

		public HttpReply()
		{
			Status = 0;
			Error = "";
			Body = "";
			Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}
	}

	// =============================================================================
	// Los pedidos HTTP del transporte, sobre HttpClient. Un pedido con huella
	// ('pin') solo acepta un certificado del servidor cuyo SHA-256 sea esa
	// huella, firme quien lo firme; sin huella vale la validacion de siempre.
	// Hay un HttpClient por huella, y Acquire/Forget cuentan quien la usa: el
	// ultimo Forget lo suelta.
	// =============================================================================
	public static class Http
	{
		private const int DEFAULT_TIMEOUT_SECONDS = 100;

		private static readonly object _oLock = new object();
		private static readonly Dictionary<string, HttpClient> _oClients = new Dictionary<string, HttpClient>(StringComparer.Ordinal);
		private static readonly Dictionary<string, int> _oPinsInUse = new Dictionary<string, int>(StringComparer.Ordinal);

		public static HttpReply Post(string cUrl, string cBody, string cContentType, Dictionary<string, string> oHeaders, int nTimeoutSeconds, string cPin)
		{
			HttpRequestMessage oRequest = NewRequest(HttpMethod.Post, cUrl, oHeaders);
			oRequest.Content = new StringContent(Json.OrEmpty(cBody), Encoding.UTF8);
			oRequest.Content.Headers.ContentType = new MediaTypeHeaderValue(cContentType);
			return Send(oRequest, nTimeoutSeconds, cPin);
		}

		public static HttpReply Delete(string cUrl, Dictionary<string, string> oHeaders, int nTimeoutSeconds, string cPin)
		{
			return Send(NewRequest(HttpMethod.Delete, cUrl, oHeaders), nTimeoutSeconds, cPin);
		}

		// Un GET que queda abierto leyendo eventos. null si el servidor no tiene
		// flujo de vuelta (405); cualquier otro rechazo es una excepcion.
		public static Stream OpenEventStream(string cUrl, Dictionary<string, string> oHeaders, int nTimeoutSeconds, string cPin)
		{
			HttpRequestMessage oRequest = NewRequest(HttpMethod.Get, cUrl, oHeaders);
			oRequest.Headers.Accept.Clear();
			oRequest.Headers.Accept.ParseAdd("text/event-stream");
			HttpResponseMessage oResponse;
			// El tope es para que lleguen los encabezados; el flujo despues no tiene tope.
			using (CancellationTokenSource oCts = new CancellationTokenSource(TimeSpan.FromSeconds(Seconds(nTimeoutSeconds))))
			{
				oResponse = ClientFor(cPin).Send(oRequest, HttpCompletionOption.ResponseHeadersRead, oCts.Token);
			}
			if (oResponse.StatusCode == HttpStatusCode.MethodNotAllowed)
			{
				oResponse.Dispose();
				return null;
			}
			if (!oResponse.IsSuccessStatusCode)
			{
				int nStatus = (int)oResponse.StatusCode;
				oResponse.Dispose();
				throw new HttpRequestException("El flujo de vuelta respondio " + nStatus);
			}
			return oResponse.Content.ReadAsStream();
		}

		// Una excepcion en una linea: el mensaje y los de adentro, y un tope
		// vencido dicho como tal.
		public static string Describe(Exception oEx)
		{
			if (oEx == null)
			{
				return "";
			}
			if (oEx is OperationCanceledException)
			{
				return "Se vencio el tiempo de espera";
			}
			StringBuilder oSb = new StringBuilder(oEx.Message);
			Exception oInner = oEx.InnerException;
			while (oInner != null)
			{
				oSb.Append(" -> ");
				oSb.Append(oInner.Message);
				oInner = oInner.InnerException;
			}
			return oSb.ToString();
		}

		public static bool IsSha256Fingerprint(string cFingerprint)
		{
			string cHex = NormalizeFingerprint(cFingerprint);
			if (cHex.Length != 64)
			{
				return false;
			}
			foreach (char cCh in cHex)
			{
				if (!Uri.IsHexDigit(cCh))
				{
					return false;
				}
			}
			return true;
		}

		// Sin separadores (':', '-', espacios) y en mayusculas, como la da SHA256.
		public static string NormalizeFingerprint(string cFingerprint)
		{
			StringBuilder oSb = new StringBuilder();
			foreach (char cCh in Json.OrEmpty(cFingerprint))
			{
				if (cCh != ':' && cCh != '-' && !char.IsWhiteSpace(cCh))
				{
					oSb.Append(char.ToUpperInvariant(cCh));
				}
			}
			return oSb.ToString();
		}

		public static void Acquire(string cPin)
		{
			lock (_oLock)
			{
				int nCount;
				_oPinsInUse.TryGetValue(cPin, out nCount);
				_oPinsInUse[cPin] = nCount + 1;
			}
		}

		public static void Forget(string cPin)
		{
			lock (_oLock)
			{
				int nCount;
				if (!_oPinsInUse.TryGetValue(cPin, out nCount))
				{
					return;
				}
				if (nCount > 1)
				{
					_oPinsInUse[cPin] = nCount - 1;
					return;
				}
				_oPinsInUse.Remove(cPin);
				HttpClient oClient;
				if (_oClients.TryGetValue(cPin, out oClient))
				{
					_oClients.Remove(cPin);
					oClient.Dispose();
				}
			}
		}

		private static HttpRequestMessage NewRequest(HttpMethod oMethod, string cUrl, Dictionary<string, string> oHeaders)
		{
			HttpRequestMessage oRequest = new HttpRequestMessage(oMethod, cUrl);
			if (oHeaders != null)
			{
				foreach (KeyValuePair<string, string> para in oHeaders)
				{
					oRequest.Headers.TryAddWithoutValidation(para.Key, para.Value);
				}
			}
			return oRequest;
		}

		private static HttpReply Send(HttpRequestMessage oRequest, int nTimeoutSeconds, string cPin)
		{
			HttpReply oReply = new HttpReply();
			try
			{
				using (CancellationTokenSource oCts = new CancellationTokenSource(TimeSpan.FromSeconds(Seconds(nTimeoutSeconds))))
				using (HttpResponseMessage oResponse = ClientFor(cPin).Send(oRequest, oCts.Token))
				{
					oReply.Status = (int)oResponse.StatusCode;
					foreach (KeyValuePair<string, IEnumerable<string>> para in oResponse.Headers)
					{
						oReply.Headers[para.Key] = string.Join(",", para.Value);
					}
					foreach (KeyValuePair<string, IEnumerable<string>> para in oResponse.Content.Headers)
					{
						oReply.Headers[para.Key] = string.Join(",", para.Value);
					}
					using (StreamReader oReader = new StreamReader(oResponse.Content.ReadAsStream(oCts.Token), Encoding.UTF8))
					{
						oReply.Body = oReader.ReadToEnd();
					}
				}
			}
			catch (Exception oEx)
			{
				oReply.Status = 0;
				oReply.Error = Describe(oEx);
			}
			return oReply;
		}

		private static int Seconds(int nTimeoutSeconds)
		{
			return nTimeoutSeconds > 0 ? nTimeoutSeconds : DEFAULT_TIMEOUT_SECONDS;
		}

		// Sin huella, un cliente comun. Con huella, el suyo, que compara el
		// SHA-256 del certificado del servidor con ella y nada mas.
		private static HttpClient ClientFor(string cPin)
		{
			string cKey = NormalizeFingerprint(cPin);
			lock (_oLock)
			{
				HttpClient oClient;
				if (_oClients.TryGetValue(cKey, out oClient))
				{
					return oClient;
				}
				HttpClientHandler oHandler = new HttpClientHandler();
				if (cKey.Length > 0)
				{
					oHandler.ServerCertificateCustomValidationCallback = (oMessage, oCert, oChain, oErrors) =>
						oCert != null && Convert.ToHexString(SHA256.HashData(oCert.RawData)) == cKey;
				}
				oClient = new HttpClient(oHandler);
				oClient.Timeout = Timeout.InfiniteTimeSpan;
				_oClients[cKey] = oClient;
				return oClient;
			}
		}
	}
}
