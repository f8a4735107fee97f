using System;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Talvivio.Mcp
{
	// =============================================================================
	// Lo poco de JSON que necesita la sesion: armar un texto entre comillas y
	// mirar una propiedad de primer nivel de un mensaje. Los mensajes viajan
	// como texto de punta a punta; esto solo los lee, no los convierte en nada.
	// =============================================================================
	public static class Json
	{
		private static readonly JsonSerializerOptions _oOpciones = new JsonSerializerOptions
		{
			Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
		};

		public static string OrEmpty(string cText)
		{
			return cText ?? "";
		}

		// Un texto como literal de JSON, con sus comillas: null sale como "".
		public static string Text(string cText)
		{
			return JsonSerializer.Serialize(OrEmpty(cText), _oOpciones);
		}

		public static bool HasProperty(string cJson, string cName)
		{
			JsonElement oValue;
			return TryProperty(cJson, cName, out oValue);
		}

		// El valor de texto de una propiedad. Un numero o un logico sale como su
		// texto (un id 7 y un id "7" dan lo mismo); lo que falta o es null, "".
		public static string StringProperty(string cJson, string cName)
		{
			JsonElement oValue;
			if (!TryProperty(cJson, cName, out oValue))
			{
				return "";
			}
			if (oValue.ValueKind == JsonValueKind.String)
			{
				return oValue.GetString();
			}
			if (oValue.ValueKind == JsonValueKind.Null)
			{
				return "";
			}
			return oValue.GetRawText();
		}

		// El texto JSON crudo de una propiedad de primer nivel, o "" si no esta.
		public static string RawProperty(string cJson, string cName)
		{
			JsonElement oValue;
			if (!TryProperty(cJson, cName, out oValue))
			{
				return "";
			}
			return oValue.GetRawText();
		}

		// Cuantos elementos tiene un arreglo; -1 si el texto no es un arreglo.
		public static int CountArrayItems(string cJson)
		{
			try
			{
				using (JsonDocument oDoc = JsonDocument.Parse(OrEmpty(cJson)))
				{
					if (oDoc.RootElement.ValueKind != JsonValueKind.Array)
					{
						return -1;
					}
					return oDoc.RootElement.GetArrayLength();
				}
			}
			catch (JsonException)
			{
				return -1;
			}
		}

		private static bool TryProperty(string cJson, string cName, out JsonElement oValue)
		{
			oValue = default(JsonElement);
			if (string.IsNullOrWhiteSpace(cJson))
			{
				return false;
			}
			try
			{
				using (JsonDocument oDoc = JsonDocument.Parse(cJson))
				{
					JsonElement oFound;
					if (oDoc.RootElement.ValueKind != JsonValueKind.Object || !oDoc.RootElement.TryGetProperty(cName, out oFound))
					{
						return false;
					}
					// Clone: el documento se libera al salir de aca.
					oValue = oFound.Clone();
					return true;
				}
			}
			catch (JsonException)
			{
				return false;
			}
		}
	}
}
