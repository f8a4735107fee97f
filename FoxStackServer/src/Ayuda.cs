/*
 * Provides the command-line helpers for foxstack.exe: it detects a help request, spots removed or
 * renamed options and builds their "[USAGE]" messages, finds the config file and the executable,
 * reports the version, and supplies the instructions text and the console help. The argument
 * scanners share one pattern. Each lowercases every argument with the invariant culture and
 * returns on the first exact match, so the order of the arguments decides which option is
 * reported. A null array gives false or null. No state is shared between the methods, and each can
 * be called on its own in any order.
 */
using System;
using System.IO;
using System.Reflection;

namespace FoxStack.Server
{
    // The help of foxstack.exe and the system's instructions.

    public static class Ayuda
    {
        // True when one of the arguments asks for the help.
        public static bool LaPide(string[] args)
        {
            // A null array counts as "no help asked", so a caller can pass args straight through
            // without checking it first.
            if (args == null) { return false; }

            foreach (string a in args)
            {
                // Invariant lowercasing makes the match case-insensitive, so "--HELP" or "-H"
                // count, but the comparison is exact, so "--help=1" does not.
                string t = a.ToLowerInvariant();
                if (t == "--help" || t == "-h" || t == "/?") { return true; }
            }

            return false;
        }

        // The name of the argument that asks to use foxstack.exe as an HTTP server, or null when there is none.
        public static string OpcionHttpRetirada(string[] args)
        {
            if (args == null) { return null; }

            foreach (string a in args)
            {
                // The test uses the lowercased copy, but the original argument is returned. A user
                // who typed "--Port" sees "--Port" echoed in the message.
                string t = a.ToLowerInvariant();
                if (t == "--http" || t == "--host" || t == "--port" || t == "--token") { return a; }
            }

            return null;
        }

        // The message of an HTTP option: removed, without mentioning the stream transport.
        public static string MensajeHttpRetirado(string opcion)
        {
            // Takes the option text exactly as returned by OpcionHttpRetirada and puts it between
            // quotes at the start of the message.
            return "[USAGE] '" + opcion + "' is no longer supported: the HTTP mode was removed in FoxStack 1.0, " +
                   "and FoxStack now speaks MCP over stdio only. For remote MCP, use Golem.";
        }

        // The name of the argument that set a CLI's binary by hand, or null when there is none.
        //
        // Clean removal: the option no longer exists and the tool speaks.
        public static string OpcionRutaRetirada(string[] args)
        {
            if (args == null) { return null; }

            foreach (string a in args)
            {
                // Same first-match scan as the HTTP check. With both "--vfp2text" and
                // "--foxserver" present, whichever comes first in args is the one reported.
                string t = a.ToLowerInvariant();
                if (t == "--foxserver" || t == "--foxengine" || t == "--foxproof" || t == "--vfp2text") { return a; }
            }

            return null;
        }

        // The message of a path option: removed, and the provider manifest is the way.
        public static string MensajeRutaRetirada(string opcion)
        {
            // The doubled backslashes in the source produce single backslashes in the printed
            // paths.
            return "[USAGE] '" + opcion + "' is no longer supported: FoxStack publishes what its providers " +
                   "declare. Register the CLI with a provider.json in the providers folder " +
                   "(providers\\<id>\\provider.json next to foxstack.exe, or --providers <dir>); see docs\\provider.md.";
        }

        // The message of a renamed option, or null when there is none: 1.0 -> 1.2.
        public static string OpcionRenombrada(string[] args)
        {
            if (args == null) { return null; }

            // Unlike the other scanners, this one returns the finished message rather than the
            // option name, so a non-null result can be printed as it is.
            foreach (string a in args)
            {
                string t = a.ToLowerInvariant();
                // Each old name is paired here with its new name. Supporting another rename means
                // adding one more line of this form.
                if (t == "--permitir-ejecucion") { return MensajeRenombrada(a, "--allow-execution"); }
                if (t == "--recursos") { return MensajeRenombrada(a, "--resources"); }
            }

            return null;
        }

        // The message of an old option, with its new name.
        public static string MensajeRenombrada(string vieja, string nueva)
        {
            // The new name appears twice, once in the rename note and once in the advice.
            return "[USAGE] '" + vieja + "' was renamed to '" + nueva + "'. Use '" + nueva + "' instead.";
        }

        // The route of foxstack.json: --config F (the first that asks for it), or the one next to the executable.
        public static string RutaDeConfig(string[] args)
        {
            if (args != null)
            {
                // The loop stops one short of the end so that args[i + 1] always exists. A
                // trailing "--config" with no value is ignored, and the default path is used; for
                // example, ["--config"] falls through to the path next to the executable.
                for (int i = 0; i < args.Length - 1; i++)
                {
                    // The first "--config" wins, and its value is returned unchecked: it is not
                    // tested for existence and not made absolute.
                    if (args[i].ToLowerInvariant() == "--config") { return args[i + 1]; }
                }
            }

            // AppContext.BaseDirectory is the folder the application was loaded from, so the
            // default file sits beside the executable.
            return Path.Combine(AppContext.BaseDirectory, "foxstack.json");
        }

        // The route of the executable, to show in the help.
        public static string RutaDelExe()
        {
            // Environment.ProcessPath can be null or blank. In that case a path is built from the
            // base directory and the expected file name instead.
            string r = Environment.ProcessPath;
            return string.IsNullOrWhiteSpace(r) ? Path.Combine(AppContext.BaseDirectory, "foxstack.exe") : r;
        }

        // The product version, from the assembly.
        public static string Version()
        {
            // The version is read from the assembly that contains Configuracion, not from
            // whichever assembly calls this method.
            Assembly a = typeof(Configuracion).Assembly;
            if (a == null) { return "0.0.0"; }

            System.Version v = a.GetName().Version;
            return v == null ? "0.0.0" : v.Major + "." + v.Minor + "." + v.Build;
        }

        // The instructions: how to think before using the tools.
        public static string Instrucciones()
        {
            // The text is one concatenated string whose paragraphs are separated by "\n\n". The
            // tool names, option names and resource URIs it quotes are plain text, so they are not
            // checked against what is actually published.
            return
                "FoxStack publishes the tools of the Visual FoxPro stack over MCP: create and build projects, work with DBF tables, " +
                "run tests and convert binaries, without opening the IDE.\n\n" +
                "The tools come in two families. 'vfp' is for working with any Visual FoxPro project (DBF tables, tests, binaries to " +
                "text and back); 'stack' is for the house tools (FoxServer, FoxPack and the CLIs made with FoxCli).\n\n" +

                "Libraries for VFP programs (JSONFox, FoxRemote, LinqVFP, FoxCollection, FoxExtends...) go into a project with 'foxpack_add'. " +
                "Before you write code with one, read its manual: the answer of 'foxpack_add' names it, lib\\<library>\\README.md, the " +
                "manual of the version it installed; the resource 'foxstack://libs/<library>' carries it too. " +
                "Do not write code for these libraries from memory: their names, arguments and pitfalls are in the manual.\n\n" +
                "Start with 'stack_info': it says which providers there are on this machine, which family each one belongs to and which tools it publishes. " +
                "If a tool you expect is not there, the reason is there.\n\n" +
                "Whatever is installed while the session is open shows up by itself (notifications/tools/list_changed); if your client does not refresh its tool list, call the new tool with 'stack_call'.\n\n" +
                "Tools that run code of the caller (foxengine_eval, foxengine_exec, the unsafe-expressions option) exist only with --allow-execution. " +
                "To turn it on: --allow-execution in the args of the foxstack entry of .mcp.json, then restart the client; it is the user's decision. " +
                "In stack_info, a provider's excludedCommands are duplicate forms or aliases that are never published; " +
                "its executionCommands and executionOptions are commands and options that run code of the caller, and exist only with --allow-execution.\n\n" +
                "The tools are called '<cli>_<command>' (for example 'foxserver_controller_add') and their schema is declared by the CLI itself, " +
                "so what you see here is what the tool really knows how to do.\n\n" +
                "When a tool fails, the answer carries 'error' (a code to branch on), 'message' (the reason, usually from the CLI) and 'recovery' (what to do next). " +
                "Read 'recovery' and act on it: almost every failure is fixed by correcting an argument and repeating, without asking the human.";
        }

        // Shows the help with Console.WriteLine.
        public static void Mostrar()
        {
            // Version() is evaluated on every call, and the help is written line by line to the
            // standard output through Console.WriteLine.
            Console.WriteLine("FoxStack " + Version() + " -- the Visual FoxPro stack over MCP");
            Console.WriteLine("");
            Console.WriteLine("  foxstack.exe                       the MCP server, over stdio");
            Console.WriteLine("  foxstack.exe <verb> ...            a CLI to host providers without an installer:");
            Console.WriteLine("      register, unregister, list, doctor, setup, setup-claude   (foxstack <verb> --help)");
            Console.WriteLine("  foxstack.exe --version");
            Console.WriteLine("");
            Console.WriteLine("Options:");
            Console.WriteLine("  --config <file>          another foxstack.json");
            // The note that --providers wins over FOXSTACK_PROVIDERS only describes the
            // resolution; it is not enforced by this class.
            Console.WriteLine("  --providers <folder>     another providers folder (wins over FOXSTACK_PROVIDERS)");
            Console.WriteLine("  --family vfp|stack       publish only the providers of that family");
            Console.WriteLine("  --only a,b               publish only those providers (ids); the rest is not launched");
            Console.WriteLine("  --exclude c,d            publish every provider but those (ids)");
            Console.WriteLine("  --timeout <seconds>      timeout of each invocation (120 by default)");
            Console.WriteLine("  --resources <folder>     another folder of MCP resources");
            Console.WriteLine("  --allow-execution        enable the tools that run arbitrary code");
            Console.WriteLine("");
            Console.WriteLine("What gets published is declared by the providers: providers\\<id>\\provider.json");
            Console.WriteLine("next to foxstack.exe (see docs\\provider.md). The options that gave the path");
            // These four names are the same set OpcionRutaRetirada rejects, and the HTTP options
            // listed below match OpcionHttpRetirada.
            Console.WriteLine("of each CLI (--foxserver, --foxengine, --foxproof, --vfp2text) were removed.");
            Console.WriteLine("");
            Console.WriteLine("The HTTP mode (--http, --host, --port, --token) was removed in 1.0:");
            Console.WriteLine("for remote MCP, use Golem.");
        }
    }

}
