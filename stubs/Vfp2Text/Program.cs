// Stand-in for the vfp2text CLI (the real one converts VFP text sources to .SCX/.VCX binaries on Windows, through VFP).
// It follows the describe contract; `prg2bin <file.sc2|file.vc2> --format json` writes the "binary" and its memo
// next to the text, with upper-case extensions (.SCX + .SCT, .VCX + .VCT), and prints {"output": <binary>}.
// The files it writes are not real VFP tables: the binary names the memo and the memo holds the text as it came.
using System;
using System.IO;
using System.Text.Json.Nodes;

public static class Vfp2Text
{
	public static int Main(string[] args)
	{
		string command = args.Length > 0 ? args[0] : "";
		if (command == "describe") {
			Console.WriteLine("{\"cli\":\"vfp2text\",\"version\":\"2.0.0-stand-in\",\"commands\":["
				+ "{\"name\":\"prg2bin\",\"description\":\"Converts a text source (.sc2, .vc2) into its binary and memo next to it.\","
				+ "\"inputSchema\":{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\",\"description\":\"The .sc2 or .vc2 file\"}},\"required\":[\"path\"]},"
				+ "\"x-foxcli\":{\"path\":{\"positional\":true}}},"
				+ "{\"name\":\"check\",\"description\":\"Says whether the conversion engine is there.\"}]}");
			return 0;
		}
		if (command == "check") {
			Console.WriteLine("{\"status\":\"ok\",\"engine\":\"stand-in (no VFP on this machine)\"}");
			return 0;
		}
		if (command == "prg2bin" && args.Length > 1) return Prg2Bin(args[1]);
		Console.Error.WriteLine("{\"error\":{\"kind\":\"usage\",\"message\":\"usage: vfp2text describe | check | prg2bin <file> --format json\"}}");
		return 2;
	}

	private static int Prg2Bin(string text)
	{
		string ext = Path.GetExtension(text).ToLowerInvariant();
		string binaryExt = ext == ".sc2" ? ".SCX" : ext == ".vc2" ? ".VCX" : null;
		if (binaryExt == null || !File.Exists(text)) {
			Console.Error.WriteLine("{\"error\":{\"kind\":\"input\",\"messages\":[\"not a .sc2 or .vc2 file that exists: " + text.Replace("\\", "\\\\").Replace("\"", "'") + "\"]}}");
			return 1;
		}
		string binary = Path.ChangeExtension(text, binaryExt);
		string memo = Path.ChangeExtension(text, binaryExt == ".SCX" ? ".SCT" : ".VCT");
		File.WriteAllBytes(memo, File.ReadAllBytes(text));
		File.WriteAllText(binary, "memo=" + Path.GetFileName(memo) + "\r\n");
		JsonObject reply = new JsonObject();
		reply["output"] = binary;
		reply["memo"] = memo;
		Console.WriteLine(reply.ToJsonString());
		return 0;
	}
}
