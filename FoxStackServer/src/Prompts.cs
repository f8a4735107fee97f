/*
 * Builds the text of four MCP prompts that guide the model through FoxServer, Talvivio and
 * FoxProof tasks, filling in the arguments the client supplies. Registrar attaches each prompt
 * name, its description and its argument list to the server, and points it at a private builder.
 * Each builder reads its arguments with McpArgs.Str, appends lines to a StringBuilder joined by
 * NL, and returns the text as an already completed task. The builders do not call tools or touch
 * files: the tool and resource names inside the text only tell the model what to use next.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;

namespace FoxStack.Server;

/// <summary>
/// Prompts of foxstack. A prompt does not build anything: it is text that guides the model.
/// </summary>
public class Prompts
{
    private Configuracion _cfg;

    public Prompts(Configuracion cfg)
    {
        _cfg = cfg;
    }

    /// <summary>
    /// Registers the four prompts on the given server and returns that same server, so the call can
    /// be chained. The third McpPromptArg argument marks the argument as required: every argument
    /// is required except the resource argument of create-rest-api. Each lambda passes args and the
    /// cancellation token straight to its builder. No builder reads the token, because none of them
    /// waits on anything.
    /// </summary>
    public McpServer Registrar(McpServer servidor)
    {
        servidor.AddPrompt("create-rest-api",
            "Create a REST API with FoxServer, from nothing to an endpoint that answers.",
            new[]
            {
                new McpPromptArg("name", "Project name (e.g. MyApi)", true),
                new McpPromptArg("folder", "Folder to create it in", true),
                new McpPromptArg("resource", "Resource of the first controller (e.g. Users)", false),
            },
            (args, ct) => CrearApiRest(args, ct));

        servidor.AddPrompt("expose-over-mcp",
            "Expose capabilities already written in VFP as MCP tools, without duplicating code.",
            new[]
            {
                new McpPromptArg("project", "Folder of the FoxServer project", true),
            },
            (args, ct) => ExponerPorMcp(args, ct));

        servidor.AddPrompt("migrate-to-talvivio-http",
            "Migrate HTTP calls from Microsoft.XMLHTTP to Talvivio.HttpRequest.",
            new[]
            {
                new McpPromptArg("path", "File or folder with the code to migrate", true),
            },
            (args, ct) => MigrarATalvivioHttp(args, ct));

        servidor.AddPrompt("add-tests",
            "Add tests to a VFP .prg with FoxProof, the current runner.",
            new[]
            {
                new McpPromptArg("prg", "Path of the .prg to test", true),
            },
            (args, ct) => PonerTests(args, ct));

        return servidor;
    }

    // ---- create REST API ----

    private Task<string> CrearApiRest(JsonNode args, CancellationToken ct)
    {
        // The third argument of McpArgs.Str is passed as the default. The name falls back to
        // "MyApi", while folder and resource fall back to empty strings. An empty resource is what
        // selects the generic wording further down.
        var name = McpArgs.Str(args, "name", "MyApi");
        var folder = McpArgs.Str(args, "folder", "");
        var resource = McpArgs.Str(args, "resource", "");

        var sb = new StringBuilder();
        // Argument values are joined into the text as given, with no quoting or escaping. For
        // example, a folder such as C:\apps\MyApi appears literally inside the single quotes.
        sb.Append("We are going to create a REST API with FoxServer called '" + name + "' in '" + folder + "'.");
        sb.Append(NL + NL);
        sb.Append("Start with 'stack_info' to confirm that foxserver is installed on this machine." + NL);
        sb.Append("If it is not, say so and stop: without that CLI there is nothing to do here." + NL + NL);
        sb.Append("Then, IN THIS ORDER (the project tools fail with 'Project not found' if you skip it):" + NL);
        sb.Append("  1. 'foxserver_init' with name=" + name + " and path=" + folder + "." + NL);
        // A resource that is null, empty or only whitespace takes the else branch, where the model
        // chooses the resource itself. Otherwise the value is written into step 2. For example,
        // resource "Users" yields "2. 'foxserver_controller_add' with name=Users.", and step 3
        // gains the note about the HELP clause.
        if (!string.IsNullOrWhiteSpace(resource))
        {
            sb.Append("  2. 'foxserver_controller_add' with name=" + resource + "." + NL);
            sb.Append("  3. 'foxserver_endpoint_add' for the first endpoint. The route and the method" + NL);
            sb.Append("     live in the HELP clause of the procedure, not in a routes file." + NL);
        }
        else
        {
            sb.Append("  2. 'foxserver_controller_add' with the resource we decide on." + NL);
            sb.Append("  3. 'foxserver_endpoint_add' for the first endpoint." + NL);
        }
        // Steps 4 and 5 are shared by both branches, so the list is numbered 1 to 5 whichever
        // branch ran.
        sb.Append("  4. 'foxserver_validate' BEFORE building: it says what is missing and costs nothing." + NL);
        sb.Append("  5. 'foxserver_build' and, if everything is fine, 'foxserver_serve'." + NL + NL);

        sb.Append("Three things you cannot guess, which fail without saying why:" + NL);
        sb.Append("  - An endpoint WITHOUT the 'public' mark in its HELP requires a JWT. That is what" + NL);
        sb.Append("    you want almost always, but the first one you try is better public." + NL);
        sb.Append("  - Inside a VFP TRY/CATCH you leave with EXIT, never with RETURN." + NL);
        sb.Append("  - A HELP clause cannot go past 255 characters. At 256 it does not compile, and" + NL);
        sb.Append("    the error does not mention the length." + NL + NL);

        sb.Append("Before writing the first .prg, read the resource 'foxstack://stack/overview':" + NL);
        sb.Append("it is short and tells you which house libraries save you work here.");

        // Task.FromResult wraps the finished string, which satisfies the Task<string> signature
        // the handler lambdas expect without any asynchronous work.
        return Task.FromResult(sb.ToString());
    }

    // ---- expose over MCP ----

    private Task<string> ExponerPorMcp(JsonNode args, CancellationToken ct)
    {
        // This is the only argument this prompt reads. If the default empty string is used, the
        // opening sentence reads "in ''" and the steps are unchanged.
        var projFolder = McpArgs.Str(args, "project", "");

        var sb = new StringBuilder();
        sb.Append("We are going to expose over MCP what the FoxServer project in '" + projFolder + "' already does.");
        sb.Append(NL + NL);
        sb.Append("FIRST, and it is what saves the most time: in FoxServer the SAME capability is" + NL);
        sb.Append("served over REST, JSON-RPC and MCP without touching the controller. What changes" + NL);
        sb.Append("are the adapters of the project, not the code. So do NOT rewrite anything" + NL);
        sb.Append("yet." + NL + NL);

        sb.Append("Steps:" + NL);
        // The steps refer to the project by the folder given in the opening sentence rather than
        // repeating the value, so the model has to carry it forward from there.
        sb.Append("  1. 'foxserver_info' on the project: see which adapters it already has." + NL);
        sb.Append("  2. If 'mcp' is missing, add it to the adapters of the project." + NL);
        sb.Append("  3. 'foxserver_doctor': it says whether anything is exposed without auth. Read it" + NL);
        sb.Append("     all before starting anything that faces outwards." + NL);
        sb.Append("  4. 'foxserver_validate' and 'foxserver_build'." + NL + NL);

        sb.Append("If what you want is the other way round (VFP CALLING an MCP server, not serving" + NL);
        sb.Append("one), that is another library: read the resource 'foxstack://libs/talvivio-mcp'.");

        return Task.FromResult(sb.ToString());
    }

    // ---- migrate XMLHTTP to Talvivio.HttpRequest ----

    private Task<string> MigrarATalvivioHttp(JsonNode args, CancellationToken ct)
    {
        // The path is only echoed into the opening sentence. Steps 1 and 2 refer back to it as
        // "the given path".
        var path = McpArgs.Str(args, "path", "");

        var sb = new StringBuilder();
        sb.Append("We are going to migrate the HTTP code in '" + path + "' from Microsoft.XMLHTTP to Talvivio.HttpRequest.");
        sb.Append(NL + NL);

        sb.Append("READ FIRST the resource 'foxstack://libs/talvivio-http'. In short, why this" + NL);
        sb.Append("migration is cheap: Talvivio.HttpRequest is a SUPERSET of Microsoft.XMLHTTP." + NL);
        sb.Append("Open, Send, ResponseText, Status, ReadyState and the rest have the same names, so" + NL);
        sb.Append("in most places changing the CREATEOBJECT is enough." + NL + NL);

        sb.Append("How to do it:" + NL);
        sb.Append("  1. Look for the CREATEOBJECT of MSXML2 or Microsoft.XMLHTTP in the given path." + NL);
        sb.Append("  2. Change them to CREATEOBJECT('Talvivio.HttpRequest')." + NL);
        // This is the one place the prompt names where Talvivio.HttpRequest is not a drop-in
        // replacement. Code that indexes the headers as an array must change even after the
        // CREATEOBJECT swap.
        sb.Append("  3. Check ONE thing that does change: GetAllResponseHeaders() returns a" + NL);
        sb.Append("     STRING, not an array. If some code walked it as an array, that needs changing." + NL);
        // Steps 3 and 4 are the only steps that go beyond the CREATEOBJECT swap. Step 4 is a
        // recommended change, while step 3 covers code that stops working without a change.
        sb.Append("  4. Big downloads no longer go through a VFP string: use" + NL);
        sb.Append("     SaveResponseToFile(path), which is the right way and avoids the memory limit." + NL + NL);

        sb.Append("And two warnings about the environment, not the code:" + NL);
        // The CP1252 warning also appears in step 3 of PonerTests, so the two texts should be kept
        // consistent when this guidance changes.
        sb.Append("  - VFP .prg files are CP1252. If you rewrite them in UTF-8, you break EVERY" + NL);
        sb.Append("    accented character in the file, even the ones you do not touch." + NL);
        sb.Append("  - Delete the .fxp before running again: VFP prefers the old compiled file and" + NL);
        sb.Append("    you would be testing the previous version without noticing.");

        return Task.FromResult(sb.ToString());
    }

    // ---- add tests with FoxProof ----

    private Task<string> PonerTests(JsonNode args, CancellationToken ct)
    {
        // Only the .prg path is inserted, into the opening sentence. Every later step refers to it
        // as "the .prg".
        var prg = McpArgs.Str(args, "prg", "");

        var sb = new StringBuilder();
        sb.Append("We are going to add tests to '" + prg + "' with FoxProof.");
        sb.Append(NL + NL);

        sb.Append("FoxProof is the CURRENT runner of the house. If you see FoxUnit anywhere, it is" + NL);
        sb.Append("legacy: do not write new tests with it." + NL + NL);

        sb.Append("Steps:" + NL);
        sb.Append("  1. 'foxproof_check' to confirm that an engine can run the tests here." + NL);
        sb.Append("  2. Read the .prg and decide WHAT deserves a test: what can fail silently" + NL);
        sb.Append("     first. One test per behaviour, not per method." + NL);
        // This step gives the shape the later warning depends on: a class AS Custom, each test a
        // PROCEDURE with HELP [Fact]. Changing the shape here without changing that warning would
        // leave the two contradicting each other.
        sb.Append("  3. Write the tests: a class AS Custom, each test a PROCEDURE with HELP [Fact]," + NL);
        sb.Append("     and the assertions with __assert. The file is CP1252 (Windows-1252), which is" + NL);
        sb.Append("     what VFP compiles: accents are fine, UTF-8 is not." + NL);
        sb.Append("  4. 'foxproof_list' BEFORE running: it confirms they are discovered." + NL);
        sb.Append("  5. 'foxproof_run'." + NL + NL);

        // "STEP 4" refers by number to the 'foxproof_list' line above. If steps are added or
        // reordered, this reference must be updated as well.
        sb.Append("STEP 4 IS NOT OPTIONAL, and this is why: a method whose name does not start with" + NL);
        sb.Append("TEST, or a HELP [Fact] outside DEFINE CLASS, IS NOT COLLECTED, and the suite comes out" + NL);
        sb.Append("GREEN with the test missing. A 'list' that returns total=0, or fewer tests than you" + NL);
        sb.Append("wrote, is the only way to see it. The file is compiled as a whole: one syntax error" + NL);
        sb.Append("anywhere and no test runs (the error has code 13 and the compiler's lines)." + NL + NL);

        sb.Append("And when you read the result of 'run': failing tests are NOT a failure of the" + NL);
        // The text tells the model to judge a run by data.summary.success rather than by whether
        // the tool call succeeded. Under that rule, a reply with exitCode 10 means tests failed,
        // not that the tool failed.
        sb.Append("tool. The answer is ok, with 'exitCode' 10 and the report in 'data'. Look at" + NL);
        sb.Append("'data.summary.success', and tell 'failed' (an assertion that does not hold) apart" + NL);
        sb.Append("from 'errors' (the test could not finish: a VFP error, its time limit).");

        return Task.FromResult(sb.ToString());
    }

    /// <summary>
    /// A bare line feed rather than Environment.NewLine, so every prompt uses the same separator on
    /// every platform. NL + NL yields the blank line between paragraphs.
    /// </summary>
    private static string NL { get { return "\n"; } }
}
