/*
 * Starts child MCP servers as stdio processes and republishes their tools on a host McpServer
 * under an alias prefix, forwarding each call to the child. McpChildConfig.FromEntries validates
 * the specs and resolves their command paths. McpChildren.StartAsync then launches the valid
 * children in parallel, after which Publish registers their tools, Watch polls them in the
 * background and Close ends them. Each McpChild's transport, session, tool list and relaunch timer
 * are shared between tool calls, the watcher and Close, and are changed under the child's Lock.
 * After a failed relaunch, further attempts are refused for a fixed wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp;

namespace Talvivio.Mcp.Server
{
    // ── Child MCP servers ───────────────────────────────────────────────────────
    //
    // A child is an MCP server started as a process over stdio. Its tools are
    // published on this server as `<alias>__<tool>` and each call is forwarded to
    // the child through an McpSession. A child that goes down keeps its tools
    // published: the next call relaunches it.

    /// <summary>The names of the tools a child publishes.</summary>
    public static class McpChildToolName
    {
        /// <summary>
        /// Since an alias cannot contain '_', the first '__' in a published name always marks the
        /// end of the alias.
        /// </summary>
        public const string SEPARATOR = "__";

        /// <summary>Lowercase letters, digits and '-', starting with a letter, 16 at most.</summary>
        public static bool AliasIsValid(string alias)
        {
            // The pattern allows one letter followed by up to 15 more characters, so 'git-tools'
            // passes while '9tools', 'Git' or a 17-character alias fail.
            return !string.IsNullOrEmpty(alias) && Regex.IsMatch(alias, "^[a-z][a-z0-9-]{0,15}$");
        }

        /// <summary>
        /// Example: alias 'fs' and tool 'read_file' give 'fs__read_file'. Neither part is checked
        /// here.
        /// </summary>
        public static string Of(string alias, string tool)
        {
            return alias + SEPARATOR + tool;
        }
    }

    /// <summary>How to start one child: its alias, its command, its arguments and environment.</summary>
    public class McpChildSpec
    {
        public string Alias { get; private set; }
        public string Command { get; set; }
        /// <summary>
        /// Args and Env cannot be replaced, but their contents can be filled in after construction,
        /// which FromEntries does when it copies a spec.
        /// </summary>
        public List<string> Args { get; private set; }
        public Dictionary<string, string> Env { get; private set; }

        public McpChildSpec(string alias, string command)
        {
            Alias = alias;
            Command = command;
            Args = new List<string>();
            Env = new Dictionary<string, string>();
        }
    }

    public class McpChildOptions
    {
        /// <summary>The name this server gives itself in the child's initialize.</summary>
        public string ClientName { get; set; } = "talvivio-mcp-server";
        /// <summary>
        /// Timeouts in milliseconds. The greeting timeout covers initialize, tools/list and
        /// resources/list at start and at relaunch. The call timeout covers forwarded tool calls,
        /// resource reads and relisting after a change notice.
        /// </summary>
        public int GreetTimeoutMs { get; set; } = 10000;
        public int CallTimeoutMs { get; set; } = 60000;
        /// <summary>Where the children's events are told; null says nothing.</summary>
        public Action<string> Log { get; set; }
    }

    /// <summary>A child that could not be started, with a code a host can map.</summary>
    public class McpChildRejection
    {
        /// <summary>
        /// FromEntries produces the first three codes; LAUNCH_FAILED and NO_GREETING come from
        /// starting the process.
        /// </summary>
        public const string INVALID_SPEC = "invalid_spec";
        public const string COMMAND_NOT_FOUND = "command_not_found";
        public const string INVALID_COMMAND_PATH = "invalid_command_path";
        public const string LAUNCH_FAILED = "launch_failed";
        public const string NO_GREETING = "no_greeting";

        public string Alias { get; private set; }
        public string Code { get; private set; }
        public string Reason { get; private set; }

        public McpChildRejection(string alias, string code, string reason)
        {
            Alias = alias;
            Code = code;
            Reason = reason;
        }
    }

    /// <summary>
    /// The specs that can be started, with their commands resolved against a base folder, and the
    /// rejections of those that cannot.
    /// </summary>
    public class McpChildConfig
    {
        public List<McpChildSpec> Entries { get; private set; } = new List<McpChildSpec>();
        public List<McpChildRejection> Invalid { get; private set; } = new List<McpChildRejection>();

        /// <summary>
        /// Specs are checked in order. A null spec is skipped without a rejection, and when two
        /// specs share a valid alias the first is kept and the later one is rejected.
        /// </summary>
        public static McpChildConfig FromEntries(IEnumerable<McpChildSpec> specs, string baseDir)
        {
            McpChildConfig config = new McpChildConfig();
            HashSet<string> aliases = new HashSet<string>(StringComparer.Ordinal);
            foreach (McpChildSpec spec in specs)
            {
                if (spec == null) continue;
                if (!McpChildToolName.AliasIsValid(spec.Alias) || !aliases.Add(spec.Alias))
                {
                    config.Invalid.Add(new McpChildRejection(spec.Alias, McpChildRejection.INVALID_SPEC, "the alias '" + spec.Alias + "' is not valid or is repeated"));
                    continue;
                }
                if (string.IsNullOrWhiteSpace(spec.Command))
                {
                    config.Invalid.Add(new McpChildRejection(spec.Alias, McpChildRejection.INVALID_SPEC, "the child '" + spec.Alias + "' has no command"));
                    continue;
                }
                string path;
                try
                {
                    // A relative command is combined with baseDir when one is given; otherwise
                    // GetFullPath resolves it against the current folder. A path that GetFullPath
                    // refuses becomes INVALID_COMMAND_PATH. Example: 'bin/child.exe' with baseDir
                    // 'C:\host' resolves to 'C:\host\bin\child.exe'.
                    path = Path.GetFullPath(Path.IsPathRooted(spec.Command) || string.IsNullOrEmpty(baseDir)
                        ? spec.Command : Path.Combine(baseDir, spec.Command));
                }
                catch (Exception ex)
                {
                    config.Invalid.Add(new McpChildRejection(spec.Alias, McpChildRejection.INVALID_COMMAND_PATH, "'" + spec.Command + "' is not a valid path: " + ex.Message));
                    continue;
                }
                // Only existence is checked; whether the file can actually be started shows up
                // later as LAUNCH_FAILED.
                if (!File.Exists(path))
                {
                    config.Invalid.Add(new McpChildRejection(spec.Alias, McpChildRejection.COMMAND_NOT_FOUND, "the command does not exist: " + path));
                    continue;
                }
                // A new spec is built so that the accepted entry holds the resolved path and its
                // own copies of the arguments and environment, unaffected by later changes to the
                // caller's spec.
                McpChildSpec resolved = new McpChildSpec(spec.Alias, path);
                resolved.Args.AddRange(spec.Args);
                foreach (KeyValuePair<string, string> par in spec.Env) resolved.Env[par.Key] = par.Value;
                config.Entries.Add(resolved);
            }
            return config;
        }
    }

    /// <summary>What Status() says of one child.</summary>
    public class McpChildStatus
    {
        public bool Alive { get; set; }
        public int Published { get; set; }
        /// <summary>Why the child is down; null while it is alive.</summary>
        public string Reason { get; set; }
        public bool RelaunchOnNextCall { get; set; }
        public int RelaunchWaitSeconds { get; set; }
    }

    /// <summary>The outcome of reading a resource of a child.</summary>
    public class McpChildResourceRead
    {
        public bool Ok { get; set; }
        public string Code { get; set; }
        public string Reason { get; set; }
        /// <summary>The `contents` array of the child's reply, as it came.</summary>
        public string ContentsJson { get; set; }

        /// <summary>The first text content, or null when there is none.</summary>
        public string FirstText()
        {
            // Empty, malformed or non-array ContentsJson gives null instead of throwing, and items
            // without a text property are skipped.
            JsonArray contents = null;
            try { contents = JsonNode.Parse(ContentsJson ?? "") as JsonArray; } catch (Exception) { }
            if (contents == null) return null;
            foreach (JsonNode item in contents)
            {
                string text = McpArgs.Str(item, "text", null);
                if (text != null) return text;
            }
            return null;
        }
    }

    /// <summary>One running child: its session and what it said of itself.</summary>
    public class McpChild
    {
        /// <summary>
        /// Serialises relaunching, relisting and closing of this child, so two callers never launch
        /// it at the same time.
        /// </summary>
        internal readonly object Lock = new object();
        internal ProcessTransport Transport;
        internal McpSession Session;
        /// <summary>
        /// The raw tools array from the last successful tools/list; it starts empty, so
        /// PublishChild publishes nothing before a launch.
        /// </summary>
        internal string ToolsJson = "[]";
        /// <summary>
        /// Set by a failed relaunch and cleared by a successful launch; while set, Reason reports
        /// it instead of the transport's last error.
        /// </summary>
        internal string DownReason;
        /// <summary>
        /// MinValue means there is no wait; a failed relaunch sets this RELAUNCH_WAIT_SECONDS
        /// ahead.
        /// </summary>
        internal DateTime RelaunchAfter = DateTime.MinValue;
        /// <summary>
        /// Set by Close; a closed child is never relaunched, and the watcher does not log it as
        /// gone down.
        /// </summary>
        internal bool Closed;

        public McpChildSpec Spec { get; private set; }
        public string Instructions { get; internal set; }
        /// <summary>The JSON array of its resources/list, or "" when it lists none.</summary>
        public string Resources { get; internal set; }
        /// <summary>Why its resources/list failed, or null.</summary>
        public string ResourcesProblem { get; internal set; }
        /// <summary>How many of its tools are published.</summary>
        public int Published { get; internal set; }

        internal McpChild(McpChildSpec spec)
        {
            Spec = spec;
            Resources = "";
        }

        public string Alias { get { return Spec.Alias; } }

        public bool IsAlive
        {
            // False before the first launch, after Close, and once the process transport reports
            // it is no longer open.
            get { return !Closed && Transport != null && Transport.IsOpen; }
        }

        /// <summary>Why the child is down, or null while it is alive.</summary>
        public string Reason
        {
            get
            {
                if (IsAlive) return null;
                if (DownReason != null) return DownReason;
                return Transport == null ? "it was not started" : Transport.LastError;
            }
        }
    }

    /// <summary>The children of one host: started together, published, watched and closed.</summary>
    public class McpChildren
    {
        /// <summary>After a relaunch fails, no new one is tried for this long.</summary>
        public const int RELAUNCH_WAIT_SECONDS = 30;
        /// <summary>
        /// How often, in milliseconds, the watcher loop checks each child.
        /// </summary>
        private const int WATCH_POLL_MS = 250;

        private McpChildOptions _options;
        private CancellationTokenSource _watch;

        /// <summary>The children that answered the greeting, alive or gone down since.</summary>
        public List<McpChild> Alive { get; private set; } = new List<McpChild>();
        /// <summary>
        /// Rejections from the config come first, followed by launch failures in config order.
        /// </summary>
        public List<McpChildRejection> Rejected { get; private set; } = new List<McpChildRejection>();

        private McpChildren(McpChildOptions options)
        {
            // Null options fall back to the defaults of McpChildOptions.
            _options = options ?? new McpChildOptions();
        }

        /// <summary>Start, greet and list every child of the config, all at once.</summary>
        public static async Task<McpChildren> StartAsync(McpChildConfig config, McpChildOptions options)
        {
            McpChildren children = new McpChildren(options);
            children.Rejected.AddRange(config.Invalid);
            List<McpChild> started = new List<McpChild>();
            List<Task<McpChildRejection>> tasks = new List<Task<McpChildRejection>>();
            foreach (McpChildSpec spec in config.Entries)
            {
                McpChild child = new McpChild(spec);
                started.Add(child);
                // Each child is launched on its own thread-pool task so the slow greetings
                // overlap, and the start takes about as long as the slowest child rather than the
                // sum of all.
                tasks.Add(Task.Run(() => children.Launch(child)));
            }
            // Task.WhenAll keeps the order of the tasks, so outcomes[i] belongs to started[i]; a
            // null outcome means that launch succeeded.
            McpChildRejection[] outcomes = await Task.WhenAll(tasks);
            for (int i = 0; i < started.Count; i++)
            {
                if (outcomes[i] == null) children.Alive.Add(started[i]);
                else children.Rejected.Add(outcomes[i]);
            }
            return children;
        }

        // Start the process, greet it and list its tools and resources; null when all went well.
        private McpChildRejection Launch(McpChild child)
        {
            // Used both by StartAsync and by EnsureAlive. The child's fields are assigned only
            // after initialize and tools/list both succeed, so a failed attempt leaves the child's
            // earlier transport and session references in place.
            ProcessTransport transport = new ProcessTransport(child.Spec.Command, child.Spec.Args, child.Spec.Env);
            if (!transport.Open())
                return new McpChildRejection(child.Alias, McpChildRejection.LAUNCH_FAILED, transport.LastError);
            McpSession session = new McpSession(transport);
            session.StartReader();
            RpcResponse hello = session.Initialize(_options.ClientName, Build.VERSION, _options.GreetTimeoutMs);
            if (hello.IsError)
            {
                // A process that started but did not greet is stopped here, and the rejection
                // carries the error message.
                Stop(session, transport);
                return new McpChildRejection(child.Alias, McpChildRejection.NO_GREETING, "it did not answer initialize: " + hello.ErrorMessage);
            }
            McpToolList tools = McpTools.List(session, _options.GreetTimeoutMs);
            if (!tools.Ok)
            {
                Stop(session, transport);
                return new McpChildRejection(child.Alias, McpChildRejection.NO_GREETING, "it did not answer tools/list: " + tools.Reason + " " + tools.RpcMessage);
            }
            child.Transport = transport;
            child.Session = session;
            child.DownReason = null;
            child.ToolsJson = tools.ToolsJson;
            child.Instructions = Json.StringProperty(hello.ResultJson, "instructions");
            child.Resources = "";
            child.ResourcesProblem = null;
            // resources/list is requested only when the child declares a resources capability. If
            // that request fails, the failure is recorded in ResourcesProblem and the child is not
            // rejected.
            if (Json.HasProperty(session.Capabilities, "resources"))
            {
                RpcResponse list = session.Request("resources/list", "{}", _options.GreetTimeoutMs);
                if (list.IsError) child.ResourcesProblem = "resources/list failed: " + list.ErrorMessage;
                else child.Resources = Json.RawProperty(list.ResultJson, "resources");
            }
            return null;
        }

        /// <summary>
        /// Used on every path that drops a session: a failed greeting, a relaunch and Close.
        /// </summary>
        private static void Stop(McpSession session, ProcessTransport transport)
        {
            session.StopReader();
            transport.Close();
        }

        private void Log(string text)
        {
            Action<string> log = _options.Log;
            if (log != null) log(text);
        }

        /// <summary>Publish every tool of every live child as `<alias>__<tool>`.</summary>
        public void Publish(McpServer server)
        {
            foreach (McpChild child in Alive) PublishChild(server, child);
        }

        // Replaces the child's published tools with those of its last tools/list; true if the
        // names changed.
        private bool PublishChild(McpServer server, McpChild child)
        {
            // The prefix includes the separator, so alias 'fs' never touches the tools of an alias
            // such as 'fs-x'.
            string prefix = child.Alias + McpChildToolName.SEPARATOR;
            List<string> before = new List<string>();
            // Every tool already published under this alias is removed first, so tools the child
            // no longer lists disappear from the server.
            foreach (McpTool tool in server.Tools())
            {
                if (tool.Name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    before.Add(tool.Name);
                    server.RemoveTool(tool.Name);
                }
            }
            List<string> after = new List<string>();
            JsonArray tools = null;
            try { tools = JsonNode.Parse(child.ToolsJson) as JsonArray; } catch (Exception) { }
            foreach (JsonNode item in tools ?? new JsonArray())
            {
                string name = McpArgs.Str(item, "name", null);
                // Tool names that fail McpTools.IsSafeToolName are left out without a log line.
                if (!McpTools.IsSafeToolName(name)) continue;
                JsonNode schema = item["inputSchema"];
                string published = McpChildToolName.Of(child.Alias, name);
                string description = McpArgs.Str(item, "description", "");
                // A missing or blank description is replaced by one that names the tool and the
                // alias.
                if (string.IsNullOrWhiteSpace(description)) description = "The tool '" + name + "' of the MCP server '" + child.Alias + "'.";
                try
                {
                    // The handler captures the child's own tool name, which is what CallAsync
                    // sends to the child. A tool without an inputSchema is given
                    // McpTool.SIN_ARGUMENTOS.
                    server.AddTool(published, description,
                        schema == null ? McpTool.SIN_ARGUMENTOS : schema.ToJsonString(),
                        McpToolAnnotations.FromJson(item["annotations"]),
                        (args, ct) => CallAsync(server, child, name, args, ct));
                    after.Add(published);
                }
                catch (Exception ex)
                {
                    // A tool the server refuses is logged and skipped; the rest are still
                    // published, and only the accepted ones are counted in Published.
                    Log("the tool " + published + " was not published: " + ex.Message);
                }
            }
            child.Published = after.Count;
            // Both name lists are sorted before they are joined, so only a change in the set of
            // names counts, and changes to descriptions or schemas alone give false. Example:
            // before 'fs__a|fs__b' and after 'fs__a' differ, so the result is true.
            before.Sort(StringComparer.Ordinal);
            after.Sort(StringComparer.Ordinal);
            return string.Join("|", before) != string.Join("|", after);
        }

        private async Task<JsonNode> CallAsync(McpServer server, McpChild child, string tool, JsonNode args, CancellationToken ct)
        {
            // EnsureAlive can relaunch the child and block, so it runs on the thread pool. A
            // non-null answer becomes an error tool result rather than an exception.
            string problem = await Task.Run(() => EnsureAlive(server, child), ct);
            if (problem != null) return McpToolResult.Error(problem);
            // A call without arguments sends an empty JSON object.
            string arguments = args == null ? "{}" : args.ToJsonString();
            McpToolCall call = await Task.Run(() => McpTools.Call(child.Session, tool, arguments, _options.CallTimeoutMs), ct);
            if (!call.Ok)
            {
                // For an RPC error the child's own message is shown; for any other failure, the
                // reason code from McpTools.
                string why = call.Reason == McpTools.RPC_ERROR ? call.RpcMessage : call.Reason;
                return McpToolResult.Error("The MCP server '" + child.Alias + "' did not answer " + tool + ": " + why);
            }
            // On success the child's result JSON is returned unchanged, parsed into a node.
            return JsonNode.Parse(call.ResultJson);
        }

        // Relaunches a child that went down, unless a failed relaunch asks to wait; null when the
        // child is alive at the end, else why it is not.
        private string EnsureAlive(McpServer server, McpChild child)
        {
            bool changed;
            // Holding the child's lock means concurrent calls on a dead child launch it only once:
            // the first caller relaunches it, and the others wait and then find it alive.
            lock (child.Lock)
            {
                if (child.IsAlive) return null;
                if (child.Closed) return "The MCP server '" + child.Alias + "' was closed.";
                // Within the wait after a failed relaunch, calls fail at once; a call made 12 s
                // after a failed relaunch reports 18 s left.
                int wait = WaitSeconds(child);
                if (wait > 0)
                    return "The MCP server '" + child.Alias + "' is down (" + child.Reason + ") and its relaunch failed; it can be tried again in " + wait + " s.";
                // Captured first so the log line names the cause that brought the child down.
                string reason = child.Reason;
                // The old session and process are stopped before a new one is started, so the dead
                // child's reader and transport are released.
                if (child.Session != null) Stop(child.Session, child.Transport);
                Log("relaunching '" + child.Alias + "' (" + reason + ")");
                McpChildRejection failed = Launch(child);
                if (failed != null)
                {
                    child.DownReason = failed.Reason;
                    // A failure starts the RELAUNCH_WAIT_SECONDS wait and becomes the child's
                    // Reason until a launch succeeds.
                    child.RelaunchAfter = DateTime.UtcNow.AddSeconds(RELAUNCH_WAIT_SECONDS);
                    Log("relaunching '" + child.Alias + "' failed: " + failed.Reason);
                    return "The MCP server '" + child.Alias + "' is down and could not be relaunched (" + failed.Code + ": " + failed.Reason + "); it can be tried again in " + RELAUNCH_WAIT_SECONDS + " s.";
                }
                child.RelaunchAfter = DateTime.MinValue;
                // After a relaunch the tools are published again from the fresh tools/list, whose
                // names may differ from the previous ones.
                changed = PublishChild(server, child);
            }
            // Clients are told about tool changes only when the names changed. The notice is sent
            // outside the lock, so a slow notification does not hold up other callers of this
            // child.
            if (changed) server.NotifyToolsChanged().GetAwaiter().GetResult();
            return null;
        }

        private static int WaitSeconds(McpChild child)
        {
            // Rounded up, so 12.3 s left reads as 13. A RelaunchAfter in the past, including
            // MinValue, gives 0.
            double left = (child.RelaunchAfter - DateTime.UtcNow).TotalSeconds;
            return left > 0 ? (int)Math.Ceiling(left) : 0;
        }

        /// <summary>
        /// Follow the children: tell when one goes down, and list its tools again (and tell the
        /// server's clients) when it announces notifications/tools/list_changed.
        /// </summary>
        public void Watch(McpServer server)
        {
            // Only one watcher loop runs per McpChildren, so later calls do nothing; the loop runs
            // until Close cancels it.
            if (_watch != null) return;
            _watch = new CancellationTokenSource();
            CancellationToken ct = _watch.Token;
            Task.Run(async () =>
            {
                // Remembers each child's last state, so going down is logged once, on the change,
                // and not on every poll.
                Dictionary<McpChild, bool> seenDown = new Dictionary<McpChild, bool>();
                while (!ct.IsCancellationRequested)
                {
                    foreach (McpChild child in Alive)
                    {
                        bool down = !child.IsAlive;
                        bool was;
                        seenDown.TryGetValue(child, out was);
                        if (down && !was && !child.Closed) Log("the MCP server '" + child.Alias + "' went down: " + child.Reason);
                        seenDown[child] = down;
                        // Change notices are read only from live children. A notice triggers a
                        // fresh tools/list and, when that succeeds, a notice to the server's
                        // clients.
                        if (!down && ToolsChanged(child) && Relist(server, child))
                            await server.NotifyToolsChanged();
                    }
                    // Cancellation during the delay ends the wait quietly, and the loop condition
                    // then stops the loop.
                    try { await Task.Delay(WATCH_POLL_MS, ct); } catch (OperationCanceledException) { }
                }
            });
        }

        private static bool ToolsChanged(McpChild child)
        {
            bool changed = false;
            string line;
            McpSession session = child.Session;
            // Drains every queued notification on each poll. Notifications of any other method are
            // dropped, and several list_changed notices in one poll count as one.
            while (session != null && session.Notifications.TryDequeue(out line))
            {
                if (Json.StringProperty(line, "method") == "notifications/tools/list_changed") changed = true;
            }
            return changed;
        }

        private bool Relist(McpServer server, McpChild child)
        {
            // Takes the child's lock so a relist never overlaps a relaunch. It returns true
            // whenever the list was read, even when PublishChild found the same names, so clients
            // are told in either case.
            lock (child.Lock)
            {
                McpToolList tools = McpTools.List(child.Session, _options.CallTimeoutMs);
                if (!tools.Ok)
                {
                    Log("listing the tools of '" + child.Alias + "' again failed: " + tools.Reason + " " + tools.RpcMessage);
                    return false;
                }
                child.ToolsJson = tools.ToolsJson;
                PublishChild(server, child);
                return true;
            }
        }

        /// <summary>One status per child.</summary>
        public List<McpChildStatus> Status()
        {
            List<McpChildStatus> list = new List<McpChildStatus>();
            foreach (McpChild child in Alive)
            {
                McpChildStatus status = new McpChildStatus();
                status.Alive = child.IsAlive;
                status.Published = child.Published;
                status.Reason = child.Reason;
                // A live child reports no wait; a down child reports the rounded-up seconds left
                // after a failed relaunch.
                status.RelaunchWaitSeconds = status.Alive ? 0 : WaitSeconds(child);
                // True only for a child that is down, not closed and past any wait, meaning the
                // next call would try a relaunch.
                status.RelaunchOnNextCall = !status.Alive && !child.Closed && status.RelaunchWaitSeconds == 0;
                list.Add(status);
            }
            return list;
        }

        /// <summary>Read a resource of a child, relaunching it first if it went down.</summary>
        public async Task<McpChildResourceRead> ReadResourceAsync(McpChild child, string uri, McpServer server)
        {
            McpChildResourceRead read = new McpChildResourceRead();
            // Goes through EnsureAlive like a tool call, so reading a resource can relaunch the
            // child; a refusal becomes code child_down with the message from EnsureAlive.
            string problem = await Task.Run(() => EnsureAlive(server, child));
            if (problem != null)
            {
                read.Code = "child_down";
                read.Reason = problem;
                return read;
            }
            // The uri is passed through Json.Text to build the request params, and the request is
            // sent outside the child's lock; an RPC error becomes code rpc_error.
            RpcResponse reply = await Task.Run(() => child.Session.Request("resources/read", "{\"uri\":" + Json.Text(uri) + "}", _options.CallTimeoutMs));
            if (reply.IsError)
            {
                read.Code = "rpc_error";
                read.Reason = reply.ErrorMessage;
                return read;
            }
            read.Ok = true;
            // ContentsJson keeps the raw contents array, and FirstText parses it only when called.
            read.ContentsJson = Json.RawProperty(reply.ResultJson, "contents");
            return read;
        }

        /// <summary>End every child process.</summary>
        public void Close()
        {
            // The watcher is cancelled first. Then each child is marked closed and stopped under
            // its lock, so a call racing with Close either completes its relaunch first or sees
            // Closed and does not relaunch.
            if (_watch != null) _watch.Cancel();
            foreach (McpChild child in Alive)
            {
                lock (child.Lock)
                {
                    child.Closed = true;
                    if (child.Session != null) Stop(child.Session, child.Transport);
                }
            }
        }
    }
}
