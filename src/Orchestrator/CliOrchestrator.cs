using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ExcelAiAddin.Utils;

namespace ExcelAiAddin.Orchestrator
{
    /// <summary>
    /// Per-instance state is the request settings, the callbacks and the claude/codex turn buffers;
    /// everything about the running server is static. Because EnsureServerRunning compares the
    /// static running backend with this instance's Backend, switching Backend on any instance and
    /// sending a request tears down the server every other instance is using. Dispose is empty, so
    /// the shared server and its connections outlive instances and are stopped by ShutdownServer.
    /// </summary>
    public class CliOrchestrator : IDisposable
    {
        /// <summary>
        /// Folder for the daily interaction logs written by LogInteraction, under the per-user
        /// local application data folder; LogInteraction creates it on every write, so deleting it
        /// while running does not stop logging.
        /// </summary>
        private static readonly string _interactionLogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ExcelAiAddin", "logs");
        /// <summary>
        /// Home folder under which LoadCodexModels looks for ".codex" and LoadClaudeModels looks
        /// for ".claude".
        /// </summary>
        private static readonly string _userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>
        /// Static, so appends to the shared daily log file are serialized across every instance and
        /// thread, not just within one orchestrator.
        /// </summary>
        private static readonly object _logLock = new object();

        /// <summary>
        /// Set once by the constructor from FindOpenCode and used only when launching "opencode
        /// serve"; a value ending in ".cmd" is run through the command interpreter rather than
        /// directly.
        /// </summary>
        public string CliPath { get; set; }
        /// <summary>
        /// Working folder for every spawned process (opencode server, codex app-server and each
        /// claude run); null or empty falls back to the user profile folder.
        /// </summary>
        public string WorkingDirectory { get; set; }
        /// <summary>
        /// When non-empty, added between the instruction and the user's prompt as a "Current Excel
        /// selection:" line followed by a blank line; null or empty adds nothing.
        /// </summary>
        public string SelectionContext { get; set; }

        /// <summary>
        /// CLI backend to use: "opencode" (default), "codex" or "claude".
        /// </summary>
        public string Backend { get; set; } = "opencode";

        /// <summary>
        /// Selected model provider (e.g. "opencode", "anthropic", "deepseek").
        /// When set together with ModelID, the request will specify the model explicitly.
        /// </summary>
        public string ModelProvider { get; set; }

        /// <summary>
        /// Selected model ID (e.g. "big-pickle", "claude-sonnet-4-6").
        /// </summary>
        public string ModelID { get; set; }

        /// <summary>Instruction prepended to every prompt; falls back to DefaultInstruction when null.</summary>
        public string SystemInstruction { get; set; }

        /// <summary>
        /// Replaced with a fresh source inside each SendPromptAsync run, after the server has been
        /// ensured, so it always refers to the latest request. Cancelling it ends the opencode
        /// wait, sends turn/interrupt to codex, or kills the claude process.
        /// </summary>
        public CancellationTokenSource Cancellation { get; private set; }

        /// <summary>
        /// Static and shared by all instances; used only when SystemInstruction is null, so an
        /// empty SystemInstruction sends no instruction text at all, just the blank-line separator.
        /// </summary>
        public static string DefaultInstruction { get; set; } =
            "You have access to the excel-ai MCP server with these tools:\n" +
            "- read_range - read cell values from the live Excel sheet\n" +
            "- write_range - write values to the live Excel sheet\n" +
            "- get_formats - get cell formatting from the live Excel sheet\n" +
            "- apply_format - apply formatting (font, color, size, alignment, border, etc.) to the live Excel sheet\n" +
            "- get_formulas - read formulas from the live Excel sheet\n" +
            "- execute_actions - batch multiple operations\n" +
            "- get_range_image - render a range as a PNG image (returns base64 image + file path)\n" +
            "- undo - undo the last Excel modification\n\n" +
            "CRITICAL WORKFLOW:\n" +
            "1. If a selection range is provided, FIRST call get_range_image to see the visual state of the range.\n" +
            "2. Analyze the image to understand data layout, formatting, and content.\n" +
            "3. Use read_range / get_formats to get actual cell values and formatting details.\n" +
            "4. Use apply_format / write_range / execute_actions to make changes.\n" +
            "5. After modifications, call get_range_image AGAIN to visually verify the result.\n" +
            "6. If the result doesn't match the request, adjust parameters and retry.\n" +
            "7. Only report success after visual confirmation.\n" +
            "8. If NO selection range is provided, skip get_range_image and proceed directly.\n\n" +
            "Do NOT use the officecli skill. Do NOT modify .xlsx files on disk. Only use the excel-ai MCP tools.";

        /// <summary>
        /// Built from the static port, so it is meaningful only after FindFreePort has chosen a
        /// port during server start; both opencode HTTP clients use it as their base address.
        /// </summary>
        private string BaseUrl => string.Format("http://127.0.0.1:{0}", _serverPort);

        /// <summary>
        /// One serializer shared by all JSON work here. JSON objects come back as
        /// Dictionary&lt;string, object&gt; and arrays are treated as IEnumerable everywhere, while
        /// numbers and booleans come back as their own types, which is why ExtractValue returns
        /// null for them.
        /// </summary>
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Guards server start-up so that two threads calling EnsureServerRunning at once launch
        /// only one server process.
        /// </summary>
        private static readonly object _serverLock = new object();

        /// <summary>
        /// The single server process shared by every instance; null for the claude backend, which
        /// keeps no process between requests.
        /// </summary>
        private static Process _serverProcess;
        /// <summary>
        /// Chosen by FindFreePort at each start: from 52001 to 52100 for opencode, from 52002 to
        /// 52100 for codex.
        /// </summary>
        private static int _serverPort;
        /// <summary>
        /// Null means no backend is prepared; any other value is compared with Backend to decide
        /// between reusing the server and tearing it down.
        /// </summary>
        private static string _serverBackend; // backend of the currently running server
        /// <summary>
        /// REST client for the opencode server with a five-minute timeout; null whenever codex or
        /// claude is active, which LoadOpenCodeModels and the poll methods check before using it.
        /// </summary>
        private static HttpClient _httpClient;
        /// <summary>
        /// Set by the subscription loop on each connection; CleanupServer disposes these two to
        /// unblock a read that is waiting on the open event stream.
        /// </summary>
        private static Stream _sseStream;
        private static StreamReader _sseReader;
        /// <summary>
        /// Cancels the SSE reconnect loop; created just before StartSseSubscription because the
        /// loop reads its token from the first iteration.
        /// </summary>
        private static CancellationTokenSource _sseCts;
        private static Task _sseTask;
        private static HttpClient _sseHttpClient; // dedicated client for SSE (no timeout)

        /// <summary>
        /// Maps an opencode session id to the handler SendPromptAsync registers for the lifetime of
        /// its request. Concurrent because the SSE task reads it while request threads add and
        /// remove entries; a non-zero Count also enables the text and reasoning fallback in
        /// DispatchSseEvent.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Action<SseEvent>> _sessionHandlers =
            new ConcurrentDictionary<string, Action<SseEvent>>();

        /// <summary>Global handler for permission prompts when no session handler is registered.</summary>
        private static Func<string, Task<string>> _globalPermissionCallback;

        /// <summary>Global handler for question prompts when no session handler is registered.</summary>
        private static Func<List<QuestionInfo>, Task<List<List<string>>>> _globalQuestionCallback;

        /// <summary>Global handler for progress updates when no session handler is registered (mid-turn events).</summary>
        private static Action<ProgressInfo> _globalProgressCallback;

        /// <summary>Callback for progress updates (text, thinking, tool use, status, diffs).</summary>
        public Action<ProgressInfo> OnProgress
        {
            get => _onProgress;
            // Setting the instance callback also overwrites the static fallback, so the instance
            // that set it last receives progress for opencode sessions that have no registered
            // handler.
            set { _onProgress = value; _globalProgressCallback = value; }
        }

        private Action<ProgressInfo> _onProgress;

        /// <summary>Callback for permission prompts (Allow/Only this time/No). Returns the user's response.</summary>
        public Func<string, Task<string>> OnPermissionPrompt
        {
            get => _onPermissionPrompt;
            // Also replaces the static fallback that DispatchSseEvent uses to answer permission
            // asks for sessions with no registered handler.
            set { _onPermissionPrompt = value; _globalPermissionCallback = value; }
        }

        private Func<string, Task<string>> _onPermissionPrompt;

        /// <summary>Callback for structured question prompts. Returns user answers (one list per question), or null to decline.</summary>
        public Func<List<QuestionInfo>, Task<List<List<string>>>> OnQuestionPrompt
        {
            get => _onQuestionPrompt;
            // Also replaces the static fallback used by codex user-input requests and claude
            // question detection, which run from static or shared code paths.
            set { _onQuestionPrompt = value; _globalQuestionCallback = value; }
        }

        private Func<List<QuestionInfo>, Task<List<List<string>>>> _onQuestionPrompt;

        /// <summary>
        /// Shared counter for every JSON-RPC request on the codex socket, including turn/start and
        /// turn/interrupt, so ids never repeat on that connection; Interlocked.Increment runs
        /// before first use, so the first id sent is 2.
        /// </summary>
        private static int _nextJsonRpcId = 1;

        // Ids of opencode's user messages, whose text parts echo the prompt and are not the answer.
        private readonly HashSet<string> _userMessageIds = new HashSet<string>();

        // Accumulated reasoning text from Codex reasoning/textDelta notifications, reset at the start of each turn.
        private readonly StringBuilder _codexReasoning = new StringBuilder();

        // Codex app-server connection and conversation thread (shared across requests)
        private static ClientWebSocket _codexWs;
        /// <summary>
        /// Set by EnsureCodexServerRunning from the thread/start reply and cleared by
        /// CleanupServer; every turn is sent to this one thread, so the conversation carries over
        /// between requests until the server is restarted.
        /// </summary>
        private static string _codexThreadId;

        /// <summary>
        /// Resolves the opencode path once per instance; Backend defaults to "opencode" through its
        /// initializer.
        /// </summary>
        public CliOrchestrator()
        {
            CliPath = FindOpenCode();
        }

        /// <summary>
        /// Search order is the exe inside the global npm package, then the npm ".cmd" shim, then
        /// each PATH entry (exe before cmd within an entry). If nothing is found the bare name
        /// "opencode" is returned and left for process start to resolve.
        /// </summary>
        private static string FindOpenCode()
        {
            string appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm");

            string embedded = Path.Combine(appData, "node_modules", "opencode-ai", "bin", "opencode.exe");
            if (File.Exists(embedded))
                return embedded;

            string cmd = Path.Combine(appData, "opencode.cmd");
            if (File.Exists(cmd))
                return cmd;

            // PATH is split on ';' and each entry trimmed; an entry with invalid path characters
            // makes Path.Combine throw, and the empty catch skips it. An empty entry combines to a
            // bare file name, which File.Exists checks against the current folder.
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
            {
                try
                {
                    string trimmed = dir.Trim();
                    string candidate = Path.Combine(trimmed, "opencode.exe");
                    if (File.Exists(candidate)) return candidate;
                    candidate = Path.Combine(trimmed, "opencode.cmd");
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }

            // The bare name does not end in ".cmd", so EnsureServerRunning starts it directly and
            // relies on the system search of PATH when the process launches.
            return "opencode";
        }

        // Rules for asking the user questions, passed to Claude via --append-system-prompt.
        private const string ClaudeInterviewPrompt =
            "RULES FOR ASKING THE USER:\n" +
            "1. You are a coding agent working WITH the user interactively.\n" +
            "2. The user answers your questions. You must NEVER answer a question you asked to the user.\n" +
            "3. When you need a decision or preference from the user, write a question ending with '?'. Do not provide your own answer.\n" +
            "4. Example: 'Which approach do you prefer?\n1. Option A\n2. Option B'\n5. Stop after the question and wait. The user will respond on the next input.";

        // Separators between a numbered option label and its description (em-dash / en-dash / hyphen / colon).
        private static readonly string[] ClaudeOptionSeparators = new[] { " — ", " – ", " - ", ": " };

        /// <summary>Loads OpenCode models from the running server's /config/providers endpoint.</summary>
        public List<ExcelAiAddin.Config.ModelInfo> LoadOpenCodeModels()
        {
            // Starts whichever backend is selected, so this returns an empty list under codex or
            // claude, where no opencode HTTP client exists. The calls block synchronously on the
            // REST client, so a stalled server can hold the caller for up to its five-minute
            // timeout.
            var result = new List<ExcelAiAddin.Config.ModelInfo>();
            try
            {
                EnsureServerRunning();
                // CleanupServer leaves this null whenever the codex or claude backend is the one
                // running, so those backends get an empty model list here.
                if (_httpClient == null)
                    return result;

                var getResp = _httpClient.GetAsync("/config/providers").GetAwaiter().GetResult();
                getResp.EnsureSuccessStatusCode();
                string body = getResp.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                // /config/providers shape (observed):
                // {"providers":[{"id":"deepseek","models":{"deepseek-v4-flash":{...},"deepseek-v4-pro":{...}},...},...],"default":{...}}
                LogManager.Info(string.Format("[CliOrchestrator] /config/providers -> {0} chars", body.Length));
                // Each provider's "models" object gives one entry per key, named by the model's
                // "name" or else the key. Example: {"id":"p1","models":{"m1":{"name":"M
                // One"},"m2":{}}} gives (p1, m1, "M One") and (p1, m2, "m2"). Providers without a
                // string id are skipped.
                var root = _json.Deserialize<Dictionary<string, object>>(body);
                if (root != null && root.TryGetValue("providers", out var providersObj) && providersObj is System.Collections.IEnumerable arr)
                {
                    foreach (var it in arr)
                    {
                        if (it is Dictionary<string, object> provider)
                        {
                            string providerId = ExtractValue(provider, "id");
                            if (string.IsNullOrEmpty(providerId)) continue;
                            if (provider.TryGetValue("models", out var modelsObj) && modelsObj is Dictionary<string, object> modelsDict)
                            {
                                foreach (var mkv in modelsDict)
                                {
                                    string modelId = mkv.Key;
                                    string name = null;
                                    if (mkv.Value is Dictionary<string, object> mInfo && mInfo.TryGetValue("name", out var nm) && nm != null)
                                        name = nm.ToString();
                                    result.Add(new ExcelAiAddin.Config.ModelInfo { Provider = providerId, ModelId = modelId, Name = name ?? modelId });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a server that cannot start, is logged and the entries
                // collected so far are returned, possibly none; callers never see an exception
                // from here.
                LogManager.Error("[CliOrchestrator] LoadOpenCodeModels failed", ex);
            }
            return result;
        }

        /// <summary>Loads Codex models from the codex CLI's models_cache.json, resolving config.toml's model_catalog_json when present.</summary>
        public List<ExcelAiAddin.Config.ModelInfo> LoadCodexModels()
        {
            // The catalog path defaults to "models_cache.json" in the ".codex" folder and can be
            // redirected by config.toml; if nothing usable is read, a fixed fallback list is
            // returned, so the result is never empty.
            var result = new List<ExcelAiAddin.Config.ModelInfo>();
            try
            {
                string codexDir = Path.Combine(_userProfile, ".codex");
                string cachePath = Path.Combine(codexDir, "models_cache.json");
                string configPath = Path.Combine(codexDir, "config.toml");

                // config.toml is scanned line by line rather than parsed: the first trimmed line
                // starting with model_catalog_json wins, and its value is the text after the first
                // '=' with surrounding quotes removed. A value starting with a backslash or having
                // ':' as its second character is absolute; otherwise it is relative to ".codex",
                // so "cat.json" becomes ".codex\cat.json".
                if (File.Exists(configPath))
                {
                    foreach (var line in File.ReadAllLines(configPath))
                    {
                        var trimmed = line.Trim();
                        if (trimmed.StartsWith("model_catalog_json"))
                        {
                            string val = trimmed.Substring(trimmed.IndexOf('=') + 1).Trim().Trim('"').Trim('\'');
                            if (!string.IsNullOrEmpty(val))
                                cachePath = val.StartsWith("\\") || (val.Length > 1 && val[1] == ':') ? val : Path.Combine(codexDir, val);
                            // The scan stops at the first matching line even when its value is
                            // empty, which keeps the default cache path.
                            break;
                        }
                    }
                }

                Dictionary<string, object> root = null;
                // A missing catalog is logged rather than thrown, leaving root null so the
                // fallback list below is used.
                if (!File.Exists(cachePath))
                    LogManager.Info("[CliOrchestrator] codex model catalog not found: " + cachePath);
                else
                    root = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(cachePath));
                // Each catalog entry needs a string "slug", which becomes the model id;
                // "display_name" is used as the label when present, otherwise the slug.
                if (root != null && root.TryGetValue("models", out var modelsObj) && modelsObj is System.Collections.IEnumerable modelArr)
                {
                    foreach (var item in modelArr)
                    {
                        if (item is Dictionary<string, object> model)
                        {
                            string slug = ExtractValue(model, "slug");
                            if (string.IsNullOrEmpty(slug)) continue;
                            string displayName = ExtractValue(model, "display_name") ?? slug;
                            result.Add(new ExcelAiAddin.Config.ModelInfo { Provider = "codex", ModelId = slug, Name = displayName });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("[CliOrchestrator] LoadCodexModels failed", ex);
            }

            // Fallback when codex CLI hasn't been run (no models_cache.json yet)
            if (result.Count == 0)
            {
                // Reached when the catalog is missing, fails to parse or lists no model with a
                // slug, so the picker always offers codex choices.
                LogManager.Info("[CliOrchestrator] codex catalog empty/missing, using fallback models");
                result.Add(new ExcelAiAddin.Config.ModelInfo { Provider = "codex", ModelId = "gpt-5.4-mini", Name = "GPT-5.4 Mini" });
                result.Add(new ExcelAiAddin.Config.ModelInfo { Provider = "codex", ModelId = "gpt-5.1-codex-mini", Name = "GPT-5.1 Codex Mini" });
                result.Add(new ExcelAiAddin.Config.ModelInfo { Provider = "codex", ModelId = "gpt-5.1-codex", Name = "GPT-5.1 Codex" });
                result.Add(new ExcelAiAddin.Config.ModelInfo { Provider = "codex", ModelId = "gpt-5.5-pro", Name = "GPT-5.5 Pro" });
                result.Add(new ExcelAiAddin.Config.ModelInfo { Provider = "codex", ModelId = "o4-mini", Name = "o4-mini" });
                result.Add(new ExcelAiAddin.Config.ModelInfo { Provider = "codex", ModelId = "gpt-4o", Name = "gpt-4o" });
            }

            return result;
        }

        /// <summary>Loads Claude Code models derived from ~/.claude/settings.json model overrides.</summary>
        public List<ExcelAiAddin.Config.ModelInfo> LoadClaudeModels()
        {
            // Only the "env" object of ~/.claude/settings.json is read; each of the three tiers
            // adds one entry when its model key is set there.
            var result = new List<ExcelAiAddin.Config.ModelInfo>();
            try
            {
                Dictionary<string, object> env = null;
                string settingsPath = Path.Combine(_userProfile, ".claude", "settings.json");
                if (File.Exists(settingsPath))
                {
                    var root = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(settingsPath));
                    if (root != null && root.TryGetValue("env", out var envObj) && envObj is Dictionary<string, object> dict)
                        env = dict;
                }

                // Concrete model IDs from tier overrides.
                AddClaudeModel(result, env, "ANTHROPIC_DEFAULT_OPUS_MODEL", "ANTHROPIC_DEFAULT_OPUS_MODEL_NAME", "Opus");
                AddClaudeModel(result, env, "ANTHROPIC_DEFAULT_SONNET_MODEL", "ANTHROPIC_DEFAULT_SONNET_MODEL_NAME", "Sonnet");
                AddClaudeModel(result, env, "ANTHROPIC_DEFAULT_HAIKU_MODEL", "ANTHROPIC_DEFAULT_HAIKU_MODEL_NAME", "Haiku");

                // This fallback sits inside the try, so it applies when the settings file is
                // missing or sets none of the tier keys, but a settings file that fails to parse
                // returns an empty list instead.
                if (result.Count == 0)
                {
                    // Fallback when ~/.claude/settings.json isn't configured
                    result.Add(new ExcelAiAddin.Config.ModelInfo { Provider = "claude", ModelId = "claude-opus-4-8", Name = "Claude Opus 4.8" });
                    result.Add(new ExcelAiAddin.Config.ModelInfo { Provider = "claude", ModelId = "claude-sonnet-4-6", Name = "Claude Sonnet 4.6" });
                    result.Add(new ExcelAiAddin.Config.ModelInfo { Provider = "claude", ModelId = "claude-haiku-4-5", Name = "Claude Haiku 4.5" });
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("[CliOrchestrator] LoadClaudeModels failed", ex);
            }

            return result;
        }

        /// <summary>
        /// Values are taken with ToString, so a non-string setting still counts; nothing is added
        /// when the model id key is absent or empty. The label is "Tier (name)", falling back to
        /// the id: with only the Sonnet key set to "m1" the entry is ("claude", "m1", "Sonnet
        /// (m1)").
        /// </summary>
        private static void AddClaudeModel(List<ExcelAiAddin.Config.ModelInfo> result, Dictionary<string, object> env,
            string aliasKey, string nameKey, string fallbackTier)
        {
            string modelId = null;
            string displayName = null;
            if (env != null)
            {
                if (env.TryGetValue(aliasKey, out var a) && a != null)
                    modelId = a.ToString();
                if (env.TryGetValue(nameKey, out var n) && n != null)
                    displayName = n.ToString();
            }

            if (string.IsNullOrEmpty(modelId)) return;

            result.Add(new ExcelAiAddin.Config.ModelInfo
            {
                Provider = "claude",
                ModelId = modelId,
                Name = fallbackTier + " (" + (displayName ?? modelId) + ")"
            });
        }

        /// <summary>
        /// A running server for a different backend is torn down first. The alive check is repeated
        /// inside the lock so a thread that waited does not start a second server. The claude
        /// backend has no process, so every call reaches the lock and only records "claude" as the
        /// running backend.
        /// </summary>
        public void EnsureServerRunning()
        {
            // If backend changed, tear down the old server
            if (_serverBackend != null && _serverBackend != Backend)
                CleanupServer();

            // Verify server is still alive
            if (_serverProcess != null && !_serverProcess.HasExited && _serverBackend == Backend)
                return;

            // The fast-path checks above run without the lock; only start-up is serialized here.
            lock (_serverLock)
            {
                // Check again after acquiring lock (another thread may have started the server)
                if (_serverProcess != null && !_serverProcess.HasExited && _serverBackend == Backend)
                    return;

                // The codex branch records its backend only after the socket is connected and a
                // thread created, so a failed start leaves the backend unset and the next request
                // retries.
                if (Backend == "codex")
                {
                    try
                    {
                        EnsureCodexServerRunning();
                    }
                    catch
                    {
                        // The app-server that failed to connect or initialize is stopped, so a
                        // retry does not leave it running.
                        CleanupServer();
                        // Rethrown after cleanup so SendPromptAsync reports the start failure as
                        // an error message.
                        throw;
                    }
                    _serverBackend = "codex";
                    return;
                }

                if (Backend == "claude")
                {
                    // Claude Code has no persistent server; each request spawns `claude --print` directly
                    _serverBackend = "claude";
                    // No process, ports or clients are prepared for claude; SendPromptClaudeAsync
                    // launches its own process per request.
                    return;
                }

                try
                {
                    // Find a free port in range 52001-52100
                    _serverPort = FindFreePort(52001, 52100);

                    // The opencode server is bound to the loopback address only, on the first port
                    // in 52001 to 52100 that could be bound a moment ago.
                    LogManager.Info($"[CliOrchestrator] Starting opencode serve on port {_serverPort}");

                    string exe = CliPath;
                    string cmdArgs = $"serve --port {_serverPort} --hostname 127.0.0.1";

                    // A ".cmd" shim is started through the command interpreter named by ComSpec
                    // (or cmd.exe) with "/c" and the quoted path, so a path with spaces survives.
                    // Example: "C:\n\opencode.cmd" becomes cmd.exe with arguments /c
                    // "C:\n\opencode.cmd" serve --port 52001 --hostname 127.0.0.1.
                    if (CliPath.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase))
                    {
                        exe = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
                        cmdArgs = "/c \"" + CliPath + "\" " + cmdArgs;
                    }

                    LogManager.Info("[CliOrchestrator] Starting: " + exe + " " + cmdArgs);

                    // Only stderr is redirected, and the task below reads it continuously so the
                    // pipe buffer cannot fill and stall the server.
                    var psi = new ProcessStartInfo
                    {
                        FileName = exe,
                        Arguments = cmdArgs,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = false,
                        RedirectStandardError = true,
                        StandardErrorEncoding = Encoding.UTF8,
                        WorkingDirectory = !string.IsNullOrEmpty(WorkingDirectory) ? WorkingDirectory : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                    };

                    _serverProcess = new Process { StartInfo = psi };
                    _serverProcess.Start();

                    // Log serve output asynchronously
                    Task.Run(() =>
                    {
                        // Reads until the server closes stderr, which happens when it exits; read
                        // errors simply end the task.
                        try
                        {
                            using (var reader = _serverProcess.StandardError)
                            {
                                string line;
                                while ((line = reader.ReadLine()) != null)
                                    LogManager.Info("[opencode-serve] " + line);
                            }
                        }
                        catch { }
                    });

                    // Wait for server to be ready (poll /api/health)
                    using (var healthClient = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
                    {
                        // Health is polled up to 30 times; each try can take up to the 2-second
                        // client timeout and is followed by a 1-second pause, so a server that
                        // never answers holds this call for between 30 and about 90 seconds before
                        // the exception.
                        bool ready = false;
                        for (int i = 0; i < 30; i++)
                        {
                            try
                            {
                                var resp = healthClient.GetAsync($"http://127.0.0.1:{_serverPort}/api/health").GetAwaiter().GetResult();
                                if (resp.IsSuccessStatusCode) { ready = true; break; }
                            }
                            catch { }
                            Thread.Sleep(1000);
                        }

                        if (!ready)
                            throw new Exception("opencode serve failed to start within 30s");

                        // Two clients: the REST one uses a five-minute timeout for long replies,
                        // while the event-stream client has none because the stream stays open for
                        // the life of the server.
                        _httpClient = new HttpClient { BaseAddress = new Uri(BaseUrl) };
                        _httpClient.Timeout = TimeSpan.FromMinutes(5);

                        _sseHttpClient = new HttpClient { BaseAddress = new Uri(BaseUrl) };
                        _sseHttpClient.Timeout = Timeout.InfiniteTimeSpan;

                        // The token source must exist before the subscription starts, since the
                        // loop reads its token on the first pass.
                        _sseCts = new CancellationTokenSource();
                        StartSseSubscription();

                        // Marked as running only once health has passed and the event subscription
                        // has started, so a failure earlier leaves the backend unset.
                        _serverBackend = "opencode";
                        LogManager.Info($"[CliOrchestrator] opencode serve ready on port {_serverPort}");
                    }
                }
                catch (Exception ex)
                {
                    // Cleanup kills any half-started process and clears the shared state before
                    // rethrowing, so the next call starts from scratch.
                    LogManager.Error("[CliOrchestrator] Failed to start opencode serve", ex);
                    CleanupServer();
                    _serverBackend = null;
                    throw;
                }
            }
        }

        /// <summary>
        /// Probes each port by binding a loopback listener and releasing it at once, returning the
        /// first that binds; the range is inclusive at both ends, and if every port fails to bind
        /// an exception is thrown.
        /// </summary>
        private static int FindFreePort(int start, int end)
        {
            for (int port = start; port <= end; port++)
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch { continue; }
            }
            throw new Exception("No free port found");
        }

        /// <summary>
        /// Start-up order is: launch the app-server, connect one WebSocket, send "initialize", send
        /// the "initialized" notification, then "thread/start". The connected socket and thread id
        /// become the static state used by every later codex turn.
        /// </summary>
        private void EnsureCodexServerRunning()
        {
            // Codex uses 52002 upward, so a codex start never takes 52001.
            _serverPort = FindFreePort(52002, 52100);
            string exe = FindCodexExe();

            LogManager.Info($"[CliOrchestrator] Starting codex app-server on port {_serverPort}");

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = $"app-server --listen ws://127.0.0.1:{_serverPort}",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = false,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = !string.IsNullOrEmpty(WorkingDirectory) ? WorkingDirectory : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };

            _serverProcess = new Process { StartInfo = psi };
            _serverProcess.Start();

            // Drains app-server stderr into the log so the redirected pipe never fills.
            Task.Run(() =>
            {
                try
                {
                    using (var reader = _serverProcess.StandardError)
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            LogManager.Info("[codex-app-server] " + line);
                    }
                }
                catch { }
            });

            // Wait for WebSocket to accept connections.
            ClientWebSocket testWs = null;
            // Holds the last connection error; it is null only after a successful connect, which
            // is how the loop result is judged below.
            Exception connectEx = null;
            for (int i = 0; i < 30; i++)
            {
                try
                {
                    // A ClientWebSocket connects only once, so each attempt takes a new one.
                    testWs = new ClientWebSocket();
                    // Each try allows 3 seconds to connect and pauses 1 second after failing, for
                    // up to 30 tries; the failed socket is disposed before the next one is made.
                    var cts = new CancellationTokenSource(3000);
                    testWs.ConnectAsync(new Uri($"ws://127.0.0.1:{_serverPort}"), cts.Token).GetAwaiter().GetResult();
                    connectEx = null;
                    break;
                }
                catch (Exception ex)
                {
                    connectEx = ex;
                    testWs.Dispose();
                    // not ready yet
                }
                Thread.Sleep(1000);
            }

            if (connectEx != null)
                throw new Exception("codex app-server failed to start within 30s: " + connectEx.Message);

            // Stored before the handshake because server requests that arrive during SendJsonRpc
            // are answered through the shared socket field, not the local variable.
            _codexWs = testWs;

            // Initialize the app-server session on this connection
            string initResult = SendJsonRpc(testWs, "initialize", new Dictionary<string, object>
            {
                ["clientInfo"] = new Dictionary<string, object> { ["name"] = "excel-ai-addin", ["version"] = "1.0" },
                ["capabilities"] = new Dictionary<string, object> { ["experimentalApi"] = true }
            }).GetAwaiter().GetResult();
            // The initialize request declares the experimental API capability and a client name;
            // the "initialized" notification that follows has no id and expects no reply.
            LogManager.Info("[Codex] Initialized: " + initResult);
            SendJsonRpcNotification(testWs, "initialized", new Dictionary<string, object>()).GetAwaiter().GetResult();

            // Start a conversation thread so threadId is available for turn/start
            string threadResult = SendJsonRpc(testWs, "thread/start", new Dictionary<string, object>
            {
                ["ephemeral"] = false
            }).GetAwaiter().GetResult();
            // The reply to thread/start is read with the dotted path "thread.id"; if it is absent
            // the thread id stays null and turns are sent with a null threadId.
            _codexThreadId = ExtractJsonValue(threadResult, "thread.id");
            LogManager.Info("[Codex] Thread created: " + _codexThreadId);
        }

        /// <summary>
        /// Searches three folders recursively for codex.exe, taking the first file found in each,
        /// then each PATH entry, and finally returns the bare name so process start resolves it.
        /// Folders that do not exist are skipped.
        /// </summary>
        private static string FindCodexExe()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string npmRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Roaming", "npm");
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm");

            string[] searchPaths = new[]
            {
                Path.Combine(localAppData, "OpenAI", "Codex", "bin"),
                npmRoot,
                appData
            };

            foreach (var dir in searchPaths)
            {
                if (!Directory.Exists(dir)) continue;
                var files = Directory.GetFiles(dir, "codex.exe", SearchOption.AllDirectories);
                if (files.Length > 0)
                    return files[0];
            }

            // Try PATH
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
            {
                try
                {
                    var candidate = Path.Combine(dir.Trim(), "codex.exe");
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }

            return "codex";
        }

        /// <summary>
        /// Sends one request with a fresh id and reads the same socket until a message with that id
        /// and no "method" arrives. Its "result" is returned re-serialized, an "error" throws, and
        /// a reply with neither is returned raw. Example: after sending id 5, a notification is
        /// logged and skipped, then {"id":5,"result":{"thread":{"id":"t"}}} returns
        /// {"thread":{"id":"t"}}.
        /// </summary>
        private static async Task<string> SendJsonRpc(ClientWebSocket ws, string method, object paramsObj)
        {
            int id = Interlocked.Increment(ref _nextJsonRpcId);

            // No "jsonrpc" field is sent; the codex app-server accepts messages without it.
            string request = _json.Serialize(new Dictionary<string, object>
            {
                ["id"] = id,
                ["method"] = method,
                ["params"] = paramsObj
            });

            // The codex app-server accepts requests without a "jsonrpc" field, so only id, method
            // and params are sent.
            byte[] data = Encoding.UTF8.GetBytes(request);
            await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None);

            // Read messages until we get a response matching this ID.
            // Log and skip any notifications that arrive before the response.
            while (true)
            {
                // This read loop owns the socket until the reply arrives, so it must not run while
                // SendPromptCodexAsync is reading the same socket.
                string raw = await ReadWebSocketMessage(ws);
                var parsed = _json.Deserialize<Dictionary<string, object>>(raw);
                if (parsed == null) continue;

                // Response must have matching ID and must NOT contain a "method" field
                // (server requests and notifications both use method).
                if (parsed.ContainsKey("id") && !parsed.ContainsKey("method"))
                {
                    // The id comes back as a number object, so both sides are compared as strings;
                    // a reply with another id is logged and dropped.
                    var respId = parsed["id"];
                    if (respId != null && respId.ToString() == id.ToString())
                    {
                        if (parsed.ContainsKey("result"))
                            return _json.Serialize(parsed["result"]);
                        if (parsed.ContainsKey("error"))
                            throw new Exception("JSON-RPC error: " + _json.Serialize(parsed["error"]));
                        return raw;
                    }
                    LogManager.Info($"[Codex] Unexpected response id={respId}, expected={id}");
                }
                else
                {
                    var rpcMethod = ExtractValue(parsed, "method");
                    if (rpcMethod != null && parsed.ContainsKey("id"))
                    {
                        // Server request during SendJsonRpc (e.g. approval during turn/start).
                        // Handle inline so it doesn't get missed.
                        _ = Task.Run(() => HandleCodexServerRequest(parsed, rpcMethod));
                    }
                    else if (rpcMethod != null)
                    {
                        // Messages with a method and an id are server requests and are answered on
                        // a background task so this loop keeps reading; those without an id are
                        // notifications and are only logged.
                        LogManager.Info("[Codex Init] Notification: " + rpcMethod);
                    }
                }
            }
        }

        /// <summary>
        /// A notification carries no id, so the server sends no reply and nothing is read back;
        /// "params" is omitted entirely when null.
        /// </summary>
        private static async Task SendJsonRpcNotification(ClientWebSocket ws, string method, object paramsObj = null)
        {
            var obj = new Dictionary<string, object> { ["method"] = method };
            if (paramsObj != null)
                obj["params"] = paramsObj;

            string request = _json.Serialize(obj);
            byte[] data = Encoding.UTF8.GetBytes(request);
            await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        private static async Task<string> ReadWebSocketMessage(ClientWebSocket ws)
        {
            var buffer = new byte[65536];
            // The bytes of all frames are decoded together, so a character split across frames stays whole.
            var result = new MemoryStream();

            // Receives into a 64 KiB buffer until EndOfMessage, collecting all fragments first so
            // a message larger than the buffer is returned whole.
            WebSocketReceiveResult wsResult;
            do
            {
                wsResult = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                result.Write(buffer, 0, wsResult.Count);
            } while (!wsResult.EndOfMessage);

            return Encoding.UTF8.GetString(result.ToArray());
        }

        /// <summary>
        /// Walks a dot-separated path through parsed JSON objects and returns the leaf as text.
        /// Example: {"result":{"turn":{"id":"abc"}}} with "result.turn.id" gives "abc". A missing
        /// key, a non-object step or unparsable JSON gives null, and a numeric leaf is returned via
        /// ToString.
        /// </summary>
        private static string ExtractJsonValue(string json, string path)
        {
            try
            {
                var dict = _json.Deserialize<Dictionary<string, object>>(json);
                if (dict == null) return null;
                var parts = path.Split('.');
                object current = dict;
                for (int i = 0; i < parts.Length; i++)
                {
                    if (current is Dictionary<string, object> d && d.ContainsKey(parts[i]))
                    {
                        if (i == parts.Length - 1)
                            return d[parts[i]]?.ToString();
                        current = d[parts[i]];
                    }
                    else return null;
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Cancels the event loop first, then disposes the reader and stream to release a read in
        /// progress, closes the codex socket, kills the server and waits up to 5 seconds for it,
        /// and disposes both clients. Each step is wrapped so one failure does not stop the rest,
        /// and the cleared backend makes the next EnsureServerRunning start fresh.
        /// </summary>
        private static void CleanupServer()
        {
            _sseCts?.Cancel();
            try { _sseReader?.Dispose(); } catch { }
            try { _sseStream?.Dispose(); } catch { }
            try { _codexWs?.Dispose(); } catch { }
            _codexWs = null;
            _codexThreadId = null;
            try { _serverProcess?.Kill(); } catch { }
            try { _serverProcess?.WaitForExit(5000); } catch { }
            try { _serverProcess?.Dispose(); } catch { }
            _sseHttpClient?.Dispose();
            _sseHttpClient = null;
            _httpClient?.Dispose();
            _httpClient = null;
            _serverProcess = null;
            _serverBackend = null;
        }

        /// <summary>
        /// Stops the background CLI server process and releases its connections.
        /// </summary>
        public static void ShutdownServer()
        {
            // Static, so it stops the server shared by every instance regardless of which one
            // calls it.
            CleanupServer();
        }

        #region SSE Event Stream

        private void StartSseSubscription()
        {
            // Runs until the token is cancelled: each pass opens GET /event, reads lines, and when
            // the stream ends or fails it connects again. Reading headers only lets the body be
            // consumed as it arrives instead of being buffered.
            _sseTask = Task.Run(async () =>
            {
                while (!_sseCts.Token.IsCancellationRequested)
                {
                    try
                    {
                        var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/event");

                        using (var response = await _sseHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _sseCts.Token))
                        {
                            // A non-success status throws into the catch below, which logs and
                            // retries after 2 seconds.
                            response.EnsureSuccessStatusCode();
                            _sseStream = await response.Content.ReadAsStreamAsync();
                            _sseReader = new StreamReader(_sseStream, Encoding.UTF8);

                            // Per SSE block: "event:" sets the event name, each "data:" line is
                            // trimmed and appended with no separator, a blank line dispatches the
                            // block and resets both, and any other line is logged. Example:
                            // "event: message", "data: {...}", "" dispatches ("message", "{...}").
                            string currentEvent = "";
                            var currentData = new StringBuilder();

                            while (!_sseReader.EndOfStream && !_sseCts.Token.IsCancellationRequested)
                            {
                                string line = await _sseReader.ReadLineAsync();
                                if (line == null) break;

                                if (line.StartsWith("event:"))
                                {
                                    currentEvent = line.Substring(6).Trim();
                                }
                                else if (line.StartsWith("data:"))
                                {
                                    string d = line.Substring(5).Trim();
                                    currentData.Append(d);
                                    if (!string.IsNullOrEmpty(d) && !d.Contains("heartbeat"))
                                        LogManager.Info($"[SSE_RAW] data ({d.Length} chars): {d.Substring(0, Math.Min(d.Length, 120))}");
                                }
                                else if (string.IsNullOrEmpty(line) && currentData.Length > 0)
                                {
                                    // A blank line with no data collected is logged as "other"
                                    // rather than dispatched, so empty blocks never reach
                                    // DispatchSseEvent.
                                    DispatchSseEvent(currentEvent, currentData.ToString());
                                    currentEvent = "";
                                    currentData.Clear();
                                }
                                else
                                {
                                    LogManager.Info("[SSE_RAW] other: '" + line + "'");
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the loop for good; this is how CleanupServer stops it.
                        return;
                    }
                    catch (Exception ex)
                    {
                        LogManager.Error("[SSE] Connection lost, reconnecting...", ex);
                        // The pause uses the same token, so a cancel during it throws out of the
                        // task and ends the loop as well.
                        await Task.Delay(2000, _sseCts.Token);
                    }
                }
            });
        }

        /// <summary>
        /// The event type comes from the JSON "type" field, else the SSE event name. The session id
        /// is looked for in "data", then "properties", then the top level. Routing goes to the
        /// session's handler, else to the global progress callback for a known session without a
        /// handler, else to the fallback that forwards text and reasoning and answers permission
        /// asks.
        /// </summary>
        private void DispatchSseEvent(string eventType, string data)
        {
            try
            {
                var json = _json.Deserialize<Dictionary<string, object>>(data);
                if (json == null) return;

                string type = json.ContainsKey("type") ? json["type"]?.ToString() : eventType;

                string sessionID = null;
                if (json.ContainsKey("data") && json["data"] is Dictionary<string, object> d)
                    sessionID = d.ContainsKey("sessionID") ? d["sessionID"]?.ToString() : null;

                if (sessionID == null && json.ContainsKey("properties") && json["properties"] is Dictionary<string, object> props)
                    sessionID = props.ContainsKey("sessionID") ? props["sessionID"]?.ToString() : null;

                if (sessionID == null && json.ContainsKey("sessionID"))
                    sessionID = json["sessionID"]?.ToString();

                // Heartbeats and delta events are left out of the log to keep it readable; they
                // are still dispatched.
                if (!string.IsNullOrEmpty(type) && !type.Contains("heartbeat") && !type.Contains("delta"))
                    LogManager.Info($"[SSE] {type} session={sessionID ?? "null"}");

                // When a "data" object exists it becomes the event payload; otherwise the whole
                // JSON is passed, so opencode's "properties" wrapper stays inside and
                // HandleSessionEvent unwraps it for the event types that need it.
                Dictionary<string, object> routeData = null;
                if (json.ContainsKey("data") && json["data"] is Dictionary<string, object> dd)
                    routeData = dd;
                else
                    routeData = json;

                var evt = new SseEvent { Type = type, Data = routeData };

                if (sessionID != null && _sessionHandlers.TryGetValue(sessionID, out var handler))
                {
                    // Runs the per-request handler synchronously on the SSE task, so a slow
                    // handler delays every later event.
                    handler(evt);
                }
                else if (sessionID != null && !_sessionHandlers.ContainsKey(sessionID) &&
                         _globalProgressCallback != null && TryExtractDisplayInfo(type, routeData, out var displayInfo))
                {
                    // TryExtractDisplayInfo returns false for permission asks, so those skip this
                    // branch and reach the answering code below.
                    _globalProgressCallback(displayInfo);
                }
                else
                {
                    // Fallback: forward text and reasoning parts while a session handler is active,
                    // and answer permission asks that are not routed to a known session.
                    if (_sessionHandlers.Count > 0 && type == "message.part.updated" && routeData.ContainsKey("part"))
                    {
                        var p = routeData["part"] as Dictionary<string, object>;
                        if (p != null && ExtractValue(p, "type") == "text")
                        {
                            var text = ExtractValue(p, "text");
                            if (!string.IsNullOrEmpty(text))
                                _globalProgressCallback?.Invoke(new ProgressInfo { Type = "text", Text = text });
                        }
                    }
                    if (_sessionHandlers.Count > 0 && type == "message.part.updated" && routeData.ContainsKey("part"))
                    {
                        var p = routeData["part"] as Dictionary<string, object>;
                        if (p != null && ExtractValue(p, "type") == "reasoning")
                        {
                            var text = ExtractValue(p, "text");
                            if (!string.IsNullOrEmpty(text))
                                _globalProgressCallback?.Invoke(new ProgressInfo
                                {
                                    Type = "thinking",
                                    Text = "Thinking...",
                                    Details = text,
                                    IsExpandable = true
                                });
                        }
                    }
                    // A permission ask that reaches this point has no handler for its session, so
                    // it is answered here instead of by HandlePermissionEvent.
                    if (type == "permission.asked" && routeData.ContainsKey("id"))
                    {
                        var permId = routeData["id"]?.ToString();
                        if (!string.IsNullOrEmpty(permId))
                        {
                            var permType = ExtractValue(routeData, "permission") ?? ExtractValue(routeData, "action") ?? "unknown";
                            var patterns = "";
                            if (routeData.ContainsKey("patterns") && routeData["patterns"] is System.Collections.IEnumerable pats)
                            {
                                var pl = new List<string>();
                                foreach (var item in pats) pl.Add(item?.ToString() ?? "");
                                patterns = string.Join(", ", pl);
                            }
                            LogManager.Info($"[SSE] Routing permission {permId} ({permType}) for unknown session {sessionID}");
                            // The answer runs on a background task so the SSE loop keeps reading
                            // while the user decides.
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    string reply;
                                    if (_globalPermissionCallback != null)
                                    {
                                        var userReply = await _globalPermissionCallback(
                                            $"opencode wants to {permType} on {patterns}.");
                                        // The user's reply is lowercased and mapped: "y", "yes" or
                                        // "once" give "once", "a" or "always" give "always", and
                                        // anything else, including null, gives "reject". With no
                                        // global callback the ask is allowed once.
                                        reply = userReply?.ToLower() switch
                                        {
                                            "y" or "yes" or "once" => "once",
                                            "a" or "always" => "always",
                                            _ => "reject"
                                        };
                                        LogManager.Info($"[SSE] User replied {reply} for session {sessionID}");
                                    }
                                    else
                                    {
                                        reply = "once";
                                        LogManager.Info($"[SSE] No global callback, auto-allowing for session {sessionID}");
                                    }

                                    var body = _json.Serialize(new Dictionary<string, object> { ["reply"] = reply });
                                    // Uses the shared REST client; any failure, including a null
                                    // client after shutdown, is logged by the catch.
                                    await _httpClient.PostAsync($"/permission/{permId}/reply",
                                        new StringContent(body, Encoding.UTF8, "application/json"));
                                }
                                catch (Exception ex)
                                {
                                    LogManager.Error($"[SSE] Permission reply failed for {permId}", ex);
                                }
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("[SSE] Error dispatching", ex);
            }
        }

        #endregion

        #region HTTP API Client

        /// <summary>
        /// Each request gets its own session with a title and permission rules that allow the
        /// question tool and deny plan_enter and plan_exit for every pattern. The id is read from
        /// "data.id" or the top-level "id"; when neither exists the raw body is put in the
        /// exception.
        /// </summary>
        private async Task<string> CreateSession()
        {
            var body = _json.Serialize(new Dictionary<string, object>
            {
                ["title"] = "Excel AI - Analysis",
                // Deny the plan-mode tools; leave "question" allowed so question prompts are
                // raised by opencode and can be answered by the user.
                ["permission"] = new object[] {
                    new Dictionary<string, object> { ["permission"] = "question", ["action"] = "allow", ["pattern"] = "*" },
                    new Dictionary<string, object> { ["permission"] = "plan_enter", ["action"] = "deny", ["pattern"] = "*" },
                    new Dictionary<string, object> { ["permission"] = "plan_exit", ["action"] = "deny", ["pattern"] = "*" }
                }
            });

            var resp = await _httpClient.PostAsync("/session",
                new StringContent(body, Encoding.UTF8, "application/json"));

            var json = await resp.Content.ReadAsStringAsync();
            // The body is logged (first 300 characters) before the status check, so error replies
            // still appear in the log.
            LogManager.Info($"[CliOrchestrator] POST /session -> {resp.StatusCode} body({json.Length} chars): {json.Substring(0, Math.Min(json.Length, 300))}");
            resp.EnsureSuccessStatusCode();

            var dict = _json.Deserialize<Dictionary<string, object>>(json);
            if (dict != null && dict.ContainsKey("data") && dict["data"] is Dictionary<string, object> sessionData)
                return sessionData["id"]?.ToString();
            if (dict != null && dict.ContainsKey("id"))
                return dict["id"]?.ToString();

            throw new Exception("Failed to create session: " + json);
        }

        /// <summary>
        /// The whole body runs on the thread pool so the synchronous server start-up and health
        /// polling do not block the caller. Failures and cancellation are turned into "System: ..."
        /// strings rather than thrown. Codex and claude return from their own methods; the opencode
        /// path creates a session, posts the prompt and waits for completion.
        /// </summary>
        public async Task<string> SendPromptAsync(string prompt, List<ImageAttachmentInfo> images = null, int timeoutMs = 0)
        {
            return await Task.Run(async () =>
            {
                var interactionLog = new StringBuilder();
                var startTime = DateTime.Now;

                try
                {
                    EnsureServerRunning();
                    // Created after the server is ensured, so a caller that cancels during server
                    // start-up cancels the previous request's source instead.
                    Cancellation = new CancellationTokenSource();
                    var cancelToken = Cancellation.Token;

                    var sysInstr = SystemInstruction ?? DefaultInstruction;
                    // The prompt is the instruction, a blank line, an optional selection line and
                    // blank line, then the user's text. Example with selection "A1:B2":
                    // instruction + "\n\nCurrent Excel selection: A1:B2\n\n" + prompt.
                    string fullPrompt = sysInstr + "\n\n";

                    if (!string.IsNullOrEmpty(SelectionContext))
                        fullPrompt += "Current Excel selection: " + SelectionContext + "\n\n";
                    fullPrompt += prompt;

                    if (Backend == "codex")
                        return await SendPromptCodexAsync(fullPrompt, images, cancelToken);

                    if (Backend == "claude")
                        return await SendPromptClaudeAsync(fullPrompt, images, cancelToken);

                    // Create a dedicated session
                    string sessionID = await CreateSession();
                    // The session id heads the interaction log entry for this request.
                    interactionLog.AppendLine("Session: " + sessionID);
                    LogManager.Info("[CliOrchestrator] Created session " + sessionID);

                    var responseText = new StringBuilder();
                    var promptDone = new TaskCompletionSource<string>();
                    var pendingPermission = new TaskCompletionSource<string>();

                    // Register handler for this session's SSE events
                    Action<SseEvent> handler = (SseEvent evt) =>
                        HandleSessionEvent(evt, sessionID, responseText, promptDone, pendingPermission);
                    // Registered before the prompt is posted so events produced right after the
                    // post are not missed.
                    _sessionHandlers[sessionID] = handler;
                    LogManager.Info($"[CliOrchestrator] Registered handler for session {sessionID}");

                    try
                    {
                        // Build parts: text first, then image attachments
                        LogManager.Info("[CliOrchestrator] Sending prompt to session " + sessionID);
                        // The text part goes first, followed by one "file" part per image carrying
                        // a data URL such as "data:image/png;base64,<data>".
                        var partsList = new List<object>
                        {
                            new Dictionary<string, object> { ["type"] = "text", ["text"] = fullPrompt }
                        };
                        if (images != null)
                        {
                            foreach (var img in images)
                            {
                                partsList.Add(new Dictionary<string, object>
                                {
                                    ["type"] = "file",
                                    ["mime"] = img.MimeType,
                                    ["url"] = "data:" + img.MimeType + ";base64," + img.Base64
                                });
                            }
                        }
                        var promptBody = new Dictionary<string, object>
                        {
                            ["parts"] = partsList.ToArray()
                        };

                        // If user selected a specific model, send it in the body.
                        if (!string.IsNullOrEmpty(ModelProvider) && !string.IsNullOrEmpty(ModelID))
                        {
                            // The model is sent only when both provider and id are set; otherwise
                            // the server chooses its default.
                            promptBody["model"] = new Dictionary<string, object>
                            {
                                ["providerID"] = ModelProvider,
                                ["modelID"] = ModelID
                            };
                        }

                        var jsonPrompt = _json.Serialize(promptBody);

                        LogManager.Info($"[CliOrchestrator] POST /session/{sessionID}/prompt_async");
                        LogManager.Info($"[CliOrchestrator] Request body ({jsonPrompt.Length} chars)");

                        // prompt_async only queues the prompt; the answer arrives later through
                        // events and the polls.
                        var asyncResp = await _httpClient.PostAsync(
                            "/session/" + sessionID + "/prompt_async",
                            new StringContent(jsonPrompt, Encoding.UTF8, "application/json"),
                            cancelToken);

                        // opencode returns 204 No Content for prompt_async
                        if (asyncResp.StatusCode != HttpStatusCode.NoContent)
                        {
                            var err = await asyncResp.Content.ReadAsStringAsync();
                            throw new Exception($"Prompt async failed ({asyncResp.StatusCode}): {err}");
                        }

                        LogManager.Info("[CliOrchestrator] prompt_async accepted (204)");

                        // Cancelling marks the wait as cancelled, so the await below throws
                        // OperationCanceledException and the request returns "System: Request
                        // cancelled."; the registration is removed when the wait ends.
                        using (cancelToken.Register(() => promptDone.TrySetCanceled()))
                        {
                            // Poll questions, todos and completion as a fallback alongside the SSE events.
                            var questionPoll = PollQuestionsUntilDoneAsync(sessionID, responseText, promptDone, cancelToken);
                            // The poll task was started without awaiting so it runs alongside the
                            // event stream; it is awaited afterwards so its exceptions are
                            // observed, with a cancellation ignored.
                            await promptDone.Task;
                            try { await questionPoll; } catch (OperationCanceledException) { }
                            catch (Exception exQ) { LogManager.Error("[CliOrchestrator] Question poll failed", exQ); }
                        }

                        // The text gathered from events is kept only as a fallback; the message
                        // fetch below replaces it whenever it returns non-empty text.
                        string result = CleanResponse(responseText.ToString());

                        // The SSE-accumulated text reflects unfiltered event stream content. Once done,
                        // fetch the assistant's actual response message via GET /session/:id/message.
                        string final = await FetchFinalAssistantTextAsync(sessionID, cancelToken);
                        if (!string.IsNullOrEmpty(final))
                            result = CleanResponse(final);

                        double duration = (DateTime.Now - startTime).TotalSeconds;
                        interactionLog.AppendLine($"Status: OK ({duration:F1}s)");
                        interactionLog.AppendLine("Response: " + result);
                        LogInteraction(interactionLog.ToString());

                        // An empty final answer is reported as "System: No response from CLI."
                        // rather than an empty string.
                        return string.IsNullOrEmpty(result) ? "System: No response from CLI." : result;
                    }
                    finally
                    {
                        // Removed even on failure, so later events for this session go to the
                        // global paths instead of a finished request.
                        _sessionHandlers.TryRemove(sessionID, out _);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from any backend ends here, because the codex and claude
                    // methods throw OperationCanceledException after their read loops stop.
                    interactionLog.AppendLine("Status: CANCELLED");
                    LogInteraction(interactionLog.ToString());
                    return "System: Request cancelled.";
                }
                catch (Exception ex)
                {
                    interactionLog.AppendLine("Status: ERROR - " + ex.Message);
                    LogInteraction(interactionLog.ToString());
                    LogManager.Error("CliOrchestrator failed", ex);
                    // Every other failure, including server start-up failures, is logged and
                    // returned as text so callers never handle an exception.
                    return "System: Error - " + ex.Message;
                }
            });
        }

        private async Task<string> SendPromptCodexAsync(string fullPrompt, List<ImageAttachmentInfo> images = null, CancellationToken cancelToken = default)
        {
            // turn/start is written by hand instead of through SendJsonRpc because this loop must
            // keep reading the socket after the reply until turn/completed arrives. Only ModelID
            // is sent; ModelProvider has no effect for codex.
            var responseText = new StringBuilder();
            var turnDone = new TaskCompletionSource<string>();

            // Reset reasoning accumulator for this new turn.
            _codexReasoning.Clear();

            // Build turn/start input: array with text + image parts
            var inputArray = new List<object>
            {
                new Dictionary<string, object> { ["type"] = "text", ["text"] = fullPrompt }
            };
            // Images are sent as "image" items with a data URL after the text item.
            if (images != null)
            {
                foreach (var img in images)
                {
                    inputArray.Add(new Dictionary<string, object>
                    {
                        ["type"] = "image",
                        ["url"] = "data:" + img.MimeType + ";base64," + img.Base64
                    });
                }
            }

            // Build turn/start params
            var turnParams = new Dictionary<string, object>
            {
                ["threadId"] = _codexThreadId,
                ["input"] = inputArray.ToArray()
            };
            if (!string.IsNullOrEmpty(ModelID))
                turnParams["model"] = ModelID;

            // The same shared counter is used so this id cannot clash with any other request on
            // the socket.
            int turnId = Interlocked.Increment(ref _nextJsonRpcId);
            var turnRequest = _json.Serialize(new Dictionary<string, object>
            {
                ["id"] = turnId,
                ["method"] = "turn/start",
                ["params"] = turnParams
            });

            byte[] turnData = Encoding.UTF8.GetBytes(turnRequest);
            await _codexWs.SendAsync(new ArraySegment<byte>(turnData), WebSocketMessageType.Text, true, CancellationToken.None);

            // Cancel interrupts the turn, which codex then completes with status interrupted.
            string codexTurnId = null;
            // The cancel callback sends turn/interrupt with the turn id captured from the
            // turn/start reply; the lambda reads the variable when it fires, so a later assignment
            // is seen. Codex then completes the turn, which ends the loop below.
            using var cancelRegistration = cancelToken.Register(() => _ = SendCodexText(_json.Serialize(new Dictionary<string, object>
            {
                ["id"] = Interlocked.Increment(ref _nextJsonRpcId),
                ["method"] = "turn/interrupt",
                ["params"] = new Dictionary<string, object> { ["threadId"] = _codexThreadId, ["turnId"] = codexTurnId }
            })));

            // Read turn notifications until done
            while (!turnDone.Task.IsCompleted)
            {
                // Only this loop reads the socket during a turn; it stops when turn/completed
                // resolves the completion source.
                string raw = await ReadWebSocketMessage(_codexWs);
                var parsed = _json.Deserialize<Dictionary<string, object>>(raw);
                if (parsed == null) continue;

                LogManager.Info("[Codex WS] " + raw);

                // Replies carry an id and no method. The turn/start reply supplies the turn id
                // needed for interruption, and an error reply throws because no turn will run and
                // turn/completed would never come.
                if (parsed.ContainsKey("id") && !parsed.ContainsKey("method"))
                {
                    if (parsed["id"]?.ToString() == turnId.ToString())
                    {
                        // An error answer to turn/start means no turn runs, so no turn/completed follows.
                        if (parsed.ContainsKey("error"))
                            throw new Exception("JSON-RPC error: " + _json.Serialize(parsed["error"]));
                        codexTurnId = ExtractJsonValue(raw, "result.turn.id");
                    }
                    continue; // other responses (ignore)
                }

                // Server notification or request
                string method = ExtractValue(parsed, "method");
                // Messages with a method and an id are server requests awaited inline before
                // reading on; those without an id are notifications.
                if (method != null)
                {
                    if (parsed.ContainsKey("id"))
                    {
                        await HandleCodexServerRequest(parsed, method);
                    }
                    else
                    {
                        HandleCodexNotification(method, parsed, responseText, turnDone);
                    }
                }
            }

            // A cancelled turn still ends normally with turn/completed, so the cancellation is
            // raised here to make SendPromptAsync report it.
            cancelToken.ThrowIfCancellationRequested();
            return CleanResponse(responseText.ToString());
        }

        private void HandleCodexNotification(string method, Dictionary<string, object> parsed,
            StringBuilder responseText, TaskCompletionSource<string> turnDone)
        {
            // Params are null when absent or not an object; each case below copes with that.
            var @params = parsed.ContainsKey("params") ? parsed["params"] as Dictionary<string, object> : null;

            switch (method)
            {
                case "item/agentMessage/delta":
                {
                    // Codex sends response text token-by-token; concatenate each delta into the response buffer.
                    if (@params?.ContainsKey("delta") == true)
                    {
                        // Each non-string delta is ignored; string deltas are appended in arrival
                        // order, building the final answer.
                        var delta = @params["delta"] as string;
                        if (delta != null) responseText.Append(delta);
                    }
                    break;
                }

                case "reasoning/textDelta":
                {
                    // Reasoning arrives as incremental string deltas on params.text.
                    // Accumulate and re-emit the full reasoning text so far.
                    var delta = ExtractValue(@params, "text");
                    // Reasoning is reported as the whole text so far, not the piece. Example:
                    // deltas "Let" then " me" give Details "Let" and then "Let me".
                    if (string.IsNullOrEmpty(delta)) break;
                    _codexReasoning.Append(delta);
                    OnProgress?.Invoke(new ProgressInfo
                    {
                        Type = "thinking",
                        Text = "Thinking...",
                        Details = _codexReasoning.ToString(),
                        IsExpandable = true
                    });
                    break;
                }

                case "turn/diff/updated":
                    // Diff updates are ignored.
                    break;

                case "turn/completed":
                    LogManager.Info("[Codex] Turn completed: " + ExtractValue(@params, "status"));
                    // Completes the turn whatever the status, including interrupted or failed
                    // turns, so the loop always ends on this notification.
                    turnDone.TrySetResult(responseText.ToString());
                    break;


                case "item/started":
                {
                    var item = @params?["item"] as Dictionary<string, object>;
                    if (item == null) break;
                    // Only commandExecution, fileChange and mcpToolCall items produce a
                    // description; other item types are not reported.
                    string desc = BuildCodexToolUseDesc(item);
                    if (string.IsNullOrEmpty(desc)) break;
                    OnProgress?.Invoke(new ProgressInfo { Type = "tool_use", Text = desc });
                    break;
                }

                case "item/completed":
                {
                    var itemC = @params?["item"] as Dictionary<string, object>;
                    if (itemC == null) break;
                    // The finished agent message is shown as a text progress entry; the answer
                    // itself is still built from the deltas.
                    if (ExtractValue(itemC, "type") == "agentMessage")
                    {
                        var completionText = ExtractValue(itemC, "text");
                        if (string.IsNullOrEmpty(completionText)) break;
                        OnProgress?.Invoke(new ProgressInfo { Type = "text", Text = completionText });
                    }
                    break;
                }

                case "turn/started":
                    LogManager.Info("[Codex] Turn started");
                    break;
            }
        }

        /// <summary>
        /// Every server request except a user-input request is accepted automatically: an MCP
        /// elicitation gets action "accept" with null content and meta, and any other request gets
        /// decision "accept". The reply reuses the request's id.
        /// </summary>
        private static async Task HandleCodexServerRequest(Dictionary<string, object> parsed, string method)
        {
            LogManager.Info($"[Codex] Server request: {method}");
            var id = parsed["id"];

            // User input requests are dispatched to the UI question overlay instead of being auto-approved.
            if (method == "item/tool/requestUserInput")
            {
                // User-input requests are sent to the question overlay rather than auto-approved.
                await HandleCodexUserInputRequest(parsed);
                return;
            }

            object result;
            if (method == "mcpServer/elicitation/request")
                result = new Dictionary<string, object> { ["action"] = "accept", ["content"] = null, ["_meta"] = null };
            else
                result = new Dictionary<string, object> { ["decision"] = "accept" };

            var reply = _json.Serialize(new Dictionary<string, object>
            {
                ["id"] = id,
                ["result"] = result
            });
            byte[] replyData = Encoding.UTF8.GetBytes(reply);
            await _codexWs.SendAsync(new ArraySegment<byte>(replyData), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        private static async Task HandleCodexUserInputRequest(Dictionary<string, object> parsed)
        {
            // Questions become QuestionInfo with Custom true unless a boolean "isOther" overrides
            // it; Multiple is never set on this path. An invalid payload or a list with no
            // question objects is answered with an error.
            var replyId = parsed.TryGetValue("id", out var rawId) ? rawId : null;
            var @params = parsed.TryGetValue("params", out var paramsObj) ? paramsObj as Dictionary<string, object> : null;
            if (@params == null || !(@params.TryGetValue("questions", out var questionsObj) && questionsObj is System.Collections.IEnumerable))
            {
                LogManager.Info("[Codex] requestUserInput missing params/questions");
                await SendCodexText(BuildCodexError(replyId, "Invalid requestUserInput payload"));
                return;
            }

            var arr = questionsObj as System.Collections.IEnumerable;
            var questions = new List<QuestionInfo>();
            foreach (var item in arr)
            {
                if (item is Dictionary<string, object> qraw)
                {
                    var q = new QuestionInfo
                    {
                        Id = ExtractValue(qraw, "id"),
                        Header = ExtractValue(qraw, "header"),
                        Question = ExtractValue(qraw, "question"),
                        Custom = true
                    };
                    if (qraw.TryGetValue("isOther", out var isOther) && isOther is bool b) q.Custom = b;
                    if (qraw.TryGetValue("options", out var optsObj) && optsObj is System.Collections.IEnumerable opts)
                    {
                        q.Options = new List<QuestionOptionInfo>();
                        foreach (var o in opts)
                        {
                            if (o is Dictionary<string, object> od)
                            {
                                q.Options.Add(new QuestionOptionInfo
                                {
                                    Label = ExtractValue(od, "label"),
                                    Description = ExtractValue(od, "description")
                                });
                            }
                        }
                    }
                    questions.Add(q);
                }
            }

            if (questions.Count == 0)
            {
                LogManager.Info("[Codex] requestUserInput has no questions");
                await SendCodexText(BuildCodexError(replyId, "No questions in requestUserInput"));
                return;
            }

            LogManager.Info($"[Codex] User input requested: {replyId} ({questions.Count} question(s))");

            // A missing callback, a callback that throws or one that returns null all lead to the
            // "User dismissed the question" error reply.
            List<List<string>> answers = null;
            if (_globalQuestionCallback != null)
            {
                try { answers = await _globalQuestionCallback(questions); }
                catch (Exception ex) { LogManager.Error("[Codex] User input callback failed", ex); }
            }

            if (answers != null)
            {
                string body = BuildCodexUserInputReply(replyId, questions, answers);
                LogManager.Info($"[Codex] User input reply for {replyId}: {body}");
                await SendCodexText(body);
            }
            else
            {
                LogManager.Info($"[Codex] User input rejected for {replyId}");
                await SendCodexText(BuildCodexError(replyId, "User dismissed the question"));
            }
        }

        // Reply shape: `{ "id": <id>, "result": { "answers": { "<question_id>": { "answers": [...] } } } }`.
        // Selecting an option returns the exact option label(s); free-text input not in the options list
        // is wrapped as `user_note: <text>`.
        private static string BuildCodexUserInputReply(object replyId, List<QuestionInfo> questions, List<List<string>> answers)
        {
            // Built by hand. Example: question "color" with options "Red" and "Blue" and answers
            // [["Red","teal"]] gives
            // {"id":7,"result":{"answers":{"color":{"answers":["Red","user_note: teal"]}}}}.
            // Labels match case-sensitively, empty answers are skipped, a missing answer list
            // gives an empty array, and a null question id becomes "".
            var sb = new StringBuilder();
            sb.Append("{\"id\":").Append(_json.Serialize(replyId)).Append(",\"result\":{\"answers\":{");
            for (int i = 0; i < questions.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(_json.Serialize(questions[i].Id ?? "")).Append(":{\"answers\":[");
                var userAnswers = i < answers.Count ? answers[i] : null;
                // Despite its name, this flag is true once a value has been written, so every
                // later value is preceded by a comma.
                bool arrFirst = false;
                if (userAnswers != null)
                {
                    var optLabels = new HashSet<string>(
                        (questions[i].Options ?? new List<QuestionOptionInfo>())
                            .Where(o => !string.IsNullOrEmpty(o.Label))
                            .Select(o => o.Label),
                        StringComparer.Ordinal);
                    foreach (var a in userAnswers)
                    {
                        if (string.IsNullOrEmpty(a)) continue;
                        string value = optLabels.Contains(a) ? a : ("user_note: " + a);
                        if (arrFirst) sb.Append(',');
                        sb.Append(_json.Serialize(value));
                        arrFirst = true;
                    }
                }
                sb.Append("]}");
            }
            sb.Append("}}}");
            return sb.ToString();
        }

        private static string BuildCodexError(object replyId, string message)
        {
            // Error reply that keeps the request id so the app-server matches it to the pending
            // request.
            return _json.Serialize(new Dictionary<string, object>
            {
                ["id"] = replyId,
                ["error"] = new Dictionary<string, object> { ["code"] = -32800, ["message"] = message }
            });
        }

        private static async Task SendCodexText(string text)
        {
            // With no socket the text is silently dropped, for example after CleanupServer.
            if (_codexWs == null) return;
            byte[] d = Encoding.UTF8.GetBytes(text);
            await _codexWs.SendAsync(new ArraySegment<byte>(d), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        #endregion

        #region Claude Code Integration

        // Claude session id from the last run, reused via --resume on later turns.
        private string _claudeSessionId;

        // Accumulates thinking blocks across raw-JSON-assistant lines. Used in SendPromptClaudeAsync only.
        private readonly StringBuilder _claudeThinking = new StringBuilder();

        // Accumulates assistant text so the question detector can inspect it.
        private readonly StringBuilder _claudeFullResponse = new StringBuilder();

        // Guard so we only inject an answer once per stream-json run.
        private bool _claudeQuestionHandled;

        // Set when an answer was written to stdin: claude runs a second turn on it, read to its result.
        private bool _claudeAnswerInjected;

        // Stream-json stdin writer kept for the lifetime of the current Claude subprocess so the
        // question detector can inject answers back.
        private System.IO.StreamWriter _claudeStdin;

        // Tracks Claude task progress: taskId -> "subject|status"
        private readonly Dictionary<string, string> _claudeTasks = new Dictionary<string, string>();

        /// <summary>
        /// Each call starts a fresh claude process, resumed from the last session id when there is
        /// one. One user line is written to stdin and stdout is read line by line: init gives the
        /// session id, assistant blocks give text, thinking and tool progress, user lines carry
        /// tool results, and "result" ends the read unless an injected answer started another turn.
        /// </summary>
        private async Task<string> SendPromptClaudeAsync(string fullPrompt, List<ImageAttachmentInfo> images = null, CancellationToken cancelToken = default)
        {
            var responseText = new StringBuilder();
            var turnDone = new TaskCompletionSource<string>();

            // Reset per-turn state.
            _claudeThinking.Clear();
            // Per-turn buffers are reset here; the session id is kept so the next request resumes
            // the same conversation.
            _claudeFullResponse.Clear();
            _claudeQuestionHandled = false;
            _claudeAnswerInjected = false;
            _claudeStdin = null;

            // Reset task tracking for this turn
            _claudeTasks.Clear();

            // Resolved on every request rather than cached.
            string exe = FindClaudeExe();

            // Append image file paths to prompt text (Claude reads the files directly)
            string claudePrompt = fullPrompt;
            // Images are passed as "@" file references on new lines, so an image without a
            // FilePath is not sent to claude.
            if (images != null)
            {
                foreach (var img in images)
                {
                    if (!string.IsNullOrEmpty(img.FilePath))
                        claudePrompt += "\n@" + img.FilePath;
                }
            }

            // --input-format stream-json reads one user message per stdin line, output-format
            // stream-json emits per-line assistant/tool_use/tool_result events. Each request spawns a
            // `claude --print` subprocess; when a previous session exists it is resumed with `--resume <session_id>`.
            string cmdArgs = "--print " +
                "--input-format stream-json " +
                "--output-format stream-json " +
                "--verbose " +
                // Bypass Claude's built-in permission prompt so it never pauses waiting for approval.
                "--permission-mode bypassPermissions " +
                "--append-system-prompt \"" + EscapeCmdArg(ClaudeInterviewPrompt) + "\" " +
                "--allowedTools \"Read,Edit,Bash,Write,Glob,Grep,WebFetch,Monitor,Agent\"";
            // --resume and then --model are put in front of the base options, so with both set the
            // line starts --model "m" --resume "s" --print.
            if (!string.IsNullOrEmpty(_claudeSessionId))
                cmdArgs = "--resume \"" + EscapeCmdArg(_claudeSessionId) + "\" " + cmdArgs;
            if (!string.IsNullOrEmpty(ModelID))
                cmdArgs = "--model \"" + EscapeCmdArg(ModelID) + "\" " + cmdArgs;

            // Only the first 300 characters are logged, which covers the model and resume options
            // ahead of the long system prompt.
            LogManager.Info("[Claude] Starting: claude " + cmdArgs.Substring(0, Math.Min(cmdArgs.Length, 300)) + "...");

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = cmdArgs,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = !string.IsNullOrEmpty(WorkingDirectory) ? WorkingDirectory : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };

            using (var proc = new Process { StartInfo = psi })
            {
                proc.Start();
                // Cancel stops claude, which ends its output and so the read loop below.
                using var cancelRegistration = cancelToken.Register(() => { try { proc.Kill(); } catch { } });
                // UTF-8 without a byte order mark, so no marker bytes precede the first JSON line;
                // AutoFlush sends each line at once.
                _claudeStdin = new StreamWriter(proc.StandardInput.BaseStream, new System.Text.UTF8Encoding(false)) { AutoFlush = true };

                // Drain stderr so the pipe never fills.
                Task.Run(async () =>
                {
                    // Stderr is drained in the background so the pipe cannot fill and block
                    // claude.
                    try
                    {
                        using (var reader = proc.StandardError)
                        {
                            string errLine;
                            while ((errLine = await reader.ReadLineAsync()) != null)
                                LogManager.Info("[claude-stderr] " + errLine);
                        }
                    }
                    catch { }
                });

                // Write the initial user turn.
                var userMsgLine = "{\"type\":\"user\",\"message\":{\"role\":\"user\",\"content\":"
                                  + _json.Serialize(claudePrompt) + "}}\n";
                // One stream-json line: {"type":"user","message":{"role":"user","content":"..."}}
                // with the content serialized as a JSON string; the newline ends the message. A
                // write failure is only logged, and the read loop then ends when the process
                // exits.
                try
                {
                    await _claudeStdin.WriteAsync(userMsgLine);
                    await _claudeStdin.FlushAsync();
                }
                catch (Exception ex)
                {
                    LogManager.Error("[Claude] Failed to write initial prompt", ex);
                }
                // Keep stdin open for mid-turn answer injection from the question detector; it is closed
                // after the last turn's result.

                // Read stdout line-by-line.
                using (var reader = new StreamReader(proc.StandardOutput.BaseStream, Encoding.UTF8))
                {
                    // Ends at end of output, at the last "result", or when a cancel kills the
                    // process.
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        // Blank lines are skipped; lines that fail to parse are logged by the
                        // catch below and reading continues.
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        try
                        {
                            var json = _json.Deserialize<Dictionary<string, object>>(line);
                            if (json == null) continue;

                            string lineType = ExtractValue(json, "type");

                            if (lineType == "system")
                            {
                                string sub = ExtractValue(json, "subtype");
                                if (sub == "init")
                                {
                                    // Saved on the instance so the next request passes it to
                                    // --resume.
                                    _claudeSessionId = ExtractValue(json, "session_id");
                                    LogManager.Info("[Claude] Session: " + _claudeSessionId);
                                }
                                continue;
                            }

                            if (lineType == "assistant" && json.ContainsKey("message") &&
                                json["message"] is Dictionary<string, object> msg &&
                                msg.TryGetValue("content", out var contentObj) &&
                                contentObj is System.Collections.IEnumerable contentItems)
                            {
                                foreach (var item in contentItems)
                                {
                                    if (!(item is Dictionary<string, object> blk)) continue;
                                    string bt = ExtractValue(blk, "type");
                                    if (bt == "text")
                                    {
                                        var chunk = ExtractValue(blk, "text");
                                        if (string.IsNullOrEmpty(chunk)) continue;
                                        responseText.Append(chunk);
                                        OnProgress?.Invoke(new ProgressInfo { Type = "text", Text = chunk });
                                        _claudeFullResponse.Append(chunk);
                                        var fullSoFar = _claudeFullResponse.ToString();
                                        // Question detection: when the text so far is at most 400
                                        // characters, ends in '?' and no question has been handled
                                        // this run. Example: "Which format do you prefer?"
                                        // triggers it, a 401-character text never does. The
                                        // handler is awaited, so reading pauses until the user
                                        // answers.
                                        if (fullSoFar.Length <= 400 &&
                                            fullSoFar.TrimEnd().EndsWith("?") &&
                                            !_claudeQuestionHandled)
                                        {
                                            await HandleClaudeQuestionAsync(fullSoFar);
                                        }
                                        continue;
                                    }
                                    if (bt == "thinking")
                                    {
                                        var thought = ExtractValue(blk, "thinking");
                                        if (string.IsNullOrEmpty(thought)) continue;
                                        // Thinking text accumulates over the run and is reported
                                        // in full each time, like the codex reasoning path.
                                        _claudeThinking.Append(thought);
                                        OnProgress?.Invoke(new ProgressInfo
                                        {
                                            Type = "thinking",
                                            Text = "Thinking...",
                                            Details = _claudeThinking.ToString(),
                                            IsExpandable = true
                                        });
                                        continue;
                                    }
                                    if (bt == "tool_use")
                                    {
                                        var toolDesc = BuildClaudeToolUseDesc(blk);
                                        if (!string.IsNullOrEmpty(toolDesc))
                                            OnProgress?.Invoke(new ProgressInfo { Type = "tool_use", Text = toolDesc });
                                        continue;
                                    }
                                }
                                continue;
                            }

                            if (lineType == "user" && json.TryGetValue("tool_use_result", out var toolUseResultObj) &&
                                toolUseResultObj is Dictionary<string, object> toolUseResult)
                            {
                                // Task results come as {"task": {...}} with no content/text/result fields — extract before generic handling.
                                if (toolUseResult.ContainsKey("task"))
                                {
                                    HandleClaudeTodoResult(toolUseResult);
                                    continue;
                                }

                                // The shown text is the first of "result", "content" or "text"
                                // that is a string, else the first string field, else the whole
                                // object serialized, cut to 2000 characters plus "...".
                                string bestText = ExtractValue(toolUseResult, "result")
                                               ?? ExtractValue(toolUseResult, "content")
                                               ?? ExtractValue(toolUseResult, "text")
                                               ?? "";
                                if (string.IsNullOrEmpty(bestText))
                                {
                                    foreach (var kv in toolUseResult)
                                    {
                                        if (kv.Value is string s && !string.IsNullOrEmpty(s)) { bestText = s; break; }
                                    }
                                }
                                if (string.IsNullOrEmpty(bestText))
                                    bestText = _json.Serialize(toolUseResult);
                                if (bestText.Length > 2000) bestText = bestText.Substring(0, 2000) + "...";
                                OnProgress?.Invoke(new ProgressInfo { Type = "tool", Text = "Tool result", Details = bestText, IsExpandable = true });
                                continue;
                            }

                            if (lineType == "result")
                            {
                                // After an injected answer claude runs a second turn; the first
                                // "result" is skipped and the flag cleared so the next one ends
                                // the read.
                                if (_claudeAnswerInjected) { _claudeAnswerInjected = false; continue; }
                                turnDone.TrySetResult(responseText.ToString());
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogManager.Error("[Claude] Parse error: " + ex.Message, null);
                        }
                    }

                    // Closing stdin after the final result lets claude exit; the wait runs on the
                    // thread pool so this async method does not block a thread.
                    try { proc.StandardInput.Close(); } catch { }
                    await Task.Run(() => proc.WaitForExit());

                    // Covers output that ended without a "result", such as a killed or crashed
                    // process: the text gathered so far is used.
                    if (!turnDone.Task.IsCompleted)
                        turnDone.TrySetResult(responseText.ToString());

                    // A cancel kills the process, ending the read; this turns that into
                    // OperationCanceledException for SendPromptAsync.
                    cancelToken.ThrowIfCancellationRequested();
                    return CleanResponse(responseText.ToString());
                }
            }
        }

        private async Task HandleClaudeQuestionAsync(string questionText)
        {
            // Marked handled before parsing, so a text without a question line is not retried
            // later in the run.
            _claudeQuestionHandled = true;
            LogManager.Info("[Claude] Detected question: " + questionText.Substring(0, Math.Min(questionText.Length, 400)));

            // Parse options like "- Label - description", "1. Label - Description" or "a) Label"
            var q = new QuestionInfo { Id = "q1", Header = "Question", Custom = true, Options = new List<QuestionOptionInfo>() };
            // Each non-empty line is either an option or, if it contains '?', the question; only
            // the first question line is kept. Option markers are a digit, '-', '*' or a bullet
            // character followed by an optional '.' or ')', or a letter followed by '.' or ')'.
            foreach (var rawLine in questionText.Split('\n'))
            {
                var trimmed = rawLine.Trim();
                if (trimmed.Length == 0) continue;

                // Pull the leading "- " / "* " / "N) " / "N. " off.
                string label = null;
                // The first character is dropped, then a following '.' or ')'. Example: "1.
                // **Table** — rows and columns" becomes "**Table** — rows and columns" before the
                // next steps.
                if (trimmed.Length >= 3 &&
                    (char.IsDigit(trimmed[0]) || trimmed[0] == '-' || trimmed[0] == '*' || trimmed[0] == '\u2022'))
                {
                    label = trimmed.Substring(1).Trim();
                    if (label.Length >= 2 && (label[0] == '.' || label[0] == ')'))
                        label = label.Substring(1).Trim();
                }
                // Letter-led lines such as "a) Chart" take the text after the second character;
                // this check runs after the one above and replaces its label when it matches.
                if (trimmed.Length >= 3 && char.IsLetter(trimmed[0]) && trimmed.Length >= 2)
                {
                    if (trimmed[1] == '.' || trimmed[1] == ')')
                        label = trimmed.Substring(2).Trim();
                }

                if (!string.IsNullOrEmpty(label))
                {
                    // Bold markers are removed, and the label ends at the first separator found,
                    // tried in list order, so "**Table** — rows and columns" becomes "Table".
                    label = label.Replace("**", "");
                    foreach (var sep in ClaudeOptionSeparators)
                    {
                        int pos = label.IndexOf(sep, StringComparison.Ordinal);
                        if (pos >= 0) { label = label.Substring(0, pos).Trim(); break; }
                    }
                    if (!string.IsNullOrEmpty(label))
                        q.Options.Add(new QuestionOptionInfo { Label = label, Description = "" });
                }
                else if (trimmed.IndexOf('?') >= 0 && string.IsNullOrEmpty(q.Question))
                {
                    q.Question = trimmed;
                }
            }

            // Without a question line nothing is asked and nothing is written back to claude.
            if (string.IsNullOrEmpty(q.Question)) return;

            List<List<string>> answers = null;
            if (_globalQuestionCallback != null)
            {
                try { answers = await _globalQuestionCallback(new List<QuestionInfo> { q }); }
                catch (Exception ex) { LogManager.Error("[Claude] Question callback failed", ex); }
            }

            string userAnswer;
            // The answer line is "User answer: A, B" for selections, "User answer: No answer" for
            // an empty or null first list, and the decline text when the callback returned null,
            // threw or is not set.
            if (answers != null && answers.Count > 0 && answers[0] != null && answers[0].Count > 0)
                userAnswer = "User answer: " + string.Join(", ", answers[0]);
            else if (answers != null)
                userAnswer = "User answer: No answer";
            else
                userAnswer = "User declined to answer the questions.";

            var injectedMsg = "{\"type\":\"user\",\"message\":{\"role\":\"user\",\"content\":"
                              + _json.Serialize(userAnswer) + "}}\n";
            LogManager.Info("[Claude] Injecting answer: " + injectedMsg);

            try
            {
                if (_claudeStdin != null)
                {
                    await _claudeStdin.WriteAsync(injectedMsg);
                    await _claudeStdin.FlushAsync();
                    // Set only after a successful write, so the reader skips the result of the
                    // turn the answer interrupts.
                    _claudeAnswerInjected = true;
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("[Claude] Failed to inject answer", ex);
            }
        }

        /// <summary>
        /// Prepares text for a double-quoted command-line argument: backslashes are doubled, then
        /// quotes escaped, then line breaks become spaces so the argument stays on one line.
        /// Example: C:\a"b becomes C:\\a\"b. Null gives an empty string.
        /// </summary>
        private static string EscapeCmdArg(string s)
        {
            if (s == null) return "";
            // Escape backslashes first so they're doubled before we escape quotes;
            // otherwise a trailing backslash would escape the closing quote.
            s = s.Replace("\\", "\\\\");
            s = s.Replace("\"", "\\\"");
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s;
        }

        /// <summary>
        /// Builds "name|running|target" plus up to three "key=value" input details joined by ';'.
        /// The target is the first preferred key present; collections are skipped as details.
        /// Example: Read with {"file_path":"C:\a.txt","limit":10} gives
        /// "Read|running|C:\a.txt|file_path=C:\a.txt;limit=10". A block without a name gives null.
        /// </summary>
        private static string BuildClaudeToolUseDesc(Dictionary<string, object> toolUse)
        {
            string name = ExtractValue(toolUse, "name");
            if (string.IsNullOrEmpty(name)) return null;

            string target = "";
            var details = new List<string>();
            object inputObj;
            if (toolUse.TryGetValue("input", out inputObj) && inputObj is Dictionary<string, object> input)
            {
                string[] preferredKeys = new[] { "file_path", "filePath", "path", "pattern", "url", "command" };
                foreach (var key in preferredKeys)
                {
                    if (input.TryGetValue(key, out var val) && val != null)
                    {
                        target = val.ToString();
                        break;
                    }
                }

                foreach (var kv in input)
                {
                    if (kv.Value == null) continue;
                    if (kv.Value is System.Collections.IEnumerable && !(kv.Value is string)) continue;
                    string val = kv.Value.ToString();
                    if (string.IsNullOrEmpty(val)) continue;
                    details.Add(kv.Key + "=" + val);
                    if (details.Count >= 3) break;
                }
            }

            // Format: "name|status|target"
            string s = name + "|running|" + target;
            if (details.Count > 0)
                s = s + "|" + string.Join(";", details);
            return s;
        }

        // Extracts a human-readable tool description from a Codex app-server item.
        // Codex sends tool items via "item/started" and "item/completed" with item.type discriminating the tool.
        // e.g. "commandExecution" {type:"commandExecution", command:"dir", cwd:"C:\\src"}
        // e.g. "fileChange" {type:"fileChange", changes:[{path:"...", kind:{type:"add|update|delete"}}]}
        // e.g. "mcpToolCall" {type:"mcpToolCall", server:"...", tool:"excel-ai::read_range", arguments:{}}
        private static string BuildCodexToolUseDesc(Dictionary<string, object> item)
        {
            // Gives "name|status|target" plus an optional fourth field, or null for other item
            // types. Example:
            // {type:"commandExecution",command:"dir",cwd:"C:\src",status:"inProgress"} gives
            // "bash|inProgress|dir|cwd=C:\src". A missing status becomes "completed".
            if (item == null) return null;
            string type = ExtractValue(item, "type");
            string status = ExtractValue(item, "status");
            string name = "";
            string target = "";
            string extra = "";

            if (type == "commandExecution")
            {
                name = "bash";
                target = ExtractValue(item, "command") ?? "";
                string cwd = ExtractValue(item, "cwd");
                if (!string.IsNullOrEmpty(cwd)) extra = "cwd=" + cwd;
            }
            else if (type == "fileChange")
            {
                name = "fileChange";
                if (item.TryGetValue("changes", out var changesObj) && changesObj is System.Collections.IEnumerable changes)
                {
                    foreach (var ch in changes)
                    {
                        if (ch is Dictionary<string, object> change)
                        {
                            string path = ExtractValue(change, "path");
                            // Only the first change object is used and only its file name, not the
                            // full path.
                            if (!string.IsNullOrEmpty(path)) target = System.IO.Path.GetFileName(path);
                            if (change.TryGetValue("kind", out var kindObj) && kindObj is Dictionary<string, object> kind)
                                extra = "kind=" + ExtractValue(kind, "type");
                            break; // first file change only
                        }
                    }
                }
            }
            else if (type == "mcpToolCall")
            {
                name = ExtractValue(item, "tool") ?? "";
                if (string.IsNullOrEmpty(name)) name = ExtractValue(item, "server") ?? "";
                if (item.TryGetValue("arguments", out var args))
                {
                    // MCP arguments are shown as JSON cut to 200 characters; a missing tool name
                    // falls back to the server name and then to the item type.
                    extra = _json.Serialize(args);
                    if (extra.Length > 200) extra = extra.Substring(0, 200);
                }
            }
            else
            {
                return null;
            }

            if (string.IsNullOrEmpty(name)) name = type;
            if (string.IsNullOrEmpty(status)) status = "completed";
            // Format: "name|status|target"
            string s = name + "|" + status + "|" + target;
            if (!string.IsNullOrEmpty(extra)) s = s + "|" + extra;
            return s;
        }

        /// <summary>
        /// Merges one task result into the per-run table keyed by task id and reports the whole
        /// list as a JSON array of content, status and a fixed "medium" priority. Status comes from
        /// the result, then the task, else "pending". Example: {"task":{"id":"1","subject":"Read
        /// data"},"status":"in_progress"} gives [{"content":"Read
        /// data","status":"in_progress","priority":"medium"}].
        /// </summary>
        private void HandleClaudeTodoResult(Dictionary<string, object> toolUseResult)
        {
            try
            {
                object taskResult;
                if (toolUseResult == null || !toolUseResult.TryGetValue("task", out taskResult) || !(taskResult is Dictionary<string, object> task))
                    return;

                string taskId = ExtractValue(task, "id");
                if (string.IsNullOrEmpty(taskId)) return;

                string subject = ExtractValue(task, "subject") ?? "";
                string status = "pending";
                if (toolUseResult.TryGetValue("status", out var tStatus) && tStatus != null)
                {
                    status = tStatus.ToString();
                }
                else if (task.TryGetValue("status", out var tStatus2) && tStatus2 != null)
                {
                    status = tStatus2.ToString();
                }

                // Store: taskId -> "subject|status"
                _claudeTasks[taskId] = subject + "|" + status;

                // Build JSON array of all tracked tasks
                var sb = new StringBuilder("[");
                // Entries are split at the last '|', so a subject containing '|' stays whole and
                // only the status after it is separated.
                bool first = true;
                foreach (var kvp in _claudeTasks)
                {
                    int sepIndex = kvp.Value.LastIndexOf('|');
                    string taskSubject = sepIndex >= 0 ? kvp.Value.Substring(0, sepIndex) : kvp.Value;
                    string taskStatus = sepIndex >= 0 ? kvp.Value.Substring(sepIndex + 1) : "pending";
                    if (!first) sb.Append(',');
                    sb.Append("{\"content\":").Append(_json.Serialize(taskSubject))
                      .Append(",\"status\":\"").Append(taskStatus).Append("\",\"priority\":\"medium\"}");
                    first = false;
                }
                sb.Append("]");

                OnProgress?.Invoke(new ProgressInfo { Type = "todo", Text = sb.ToString() });
            }
            catch (Exception ex)
            {
                LogManager.Error("[Claude] Todo handling failed", ex);
            }
        }

        /// <summary>
        /// Checks three fixed install locations, then each PATH entry, and finally returns the bare
        /// name for process start to resolve.
        /// </summary>
        private static string FindClaudeExe()
        {
            string[] searchPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "WinGet", "Packages", "Anthropic.ClaudeCode_Microsoft.Winget.Source_8wekyb3d8bbwe", "claude.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "AppData", "Roaming", "npm", "claude.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "claude.exe"),
            };

            foreach (var path in searchPaths)
            {
                if (File.Exists(path)) return path;
            }

            // Try PATH
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
            {
                try
                {
                    var candidate = Path.Combine(dir.Trim(), "claude.exe");
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }

            return "claude";
        }

        #endregion

        #region Event Processing

        /// <summary>
        /// Processes SSE events for a specific session.
        /// Runs on the SSE background thread.
        /// </summary>
        private void HandleSessionEvent(SseEvent evt, string sessionID,
            StringBuilder responseText, TaskCompletionSource<string> promptDone,
            TaskCompletionSource<string> pendingPermission)
        {
            try
            {
                var data = evt.Data;
                if (data == null) return;
                // The status and diff are read from inside opencode's "properties" wrapper.
                if ((evt.Type == "session.status" || evt.Type == "session.diff") &&
                    data.TryGetValue("properties", out var wrapped) && wrapped is Dictionary<string, object> props) data = props;

                // Runs on the SSE task. For status and diff events the payload is swapped for its
                // "properties" object first; other types are handled on the payload as routed.
                LogManager.Info("[Session:" + sessionID + "] Event: " + evt.Type);

                switch (evt.Type)
                {
                    case "message.part.updated":
                        HandleMessagePart(data, responseText);
                        break;

                    case "message.updated":
                        HandleMessageUpdated(data, responseText, promptDone);
                        break;

                    case "permission.asked":
                        // This may arrive directly or wrapped in properties
                        HandlePermissionEvent(data, pendingPermission);
                        break;

                    // The status may be a string or an object with a "type"; "idle" completes the
                    // prompt. Example: {"status":{"type":"idle"}} resolves the wait. Every status
                    // is also reported as progress.
                    case "session.status":
                        string status = null;
                        if (data.ContainsKey("status"))
                        {
                            var sObj = data["status"];
                            if (sObj is string s) status = s;
                            else if (sObj is Dictionary<string, object> sd)
                                status = sd.ContainsKey("type") ? sd["type"]?.ToString() : null;
                        }
                        if (status == "idle")
                            promptDone.TrySetResult(responseText.ToString());
                        LogManager.Info("[Session] Status update: " + status);
                        OnProgress?.Invoke(new ProgressInfo { Type = "status", Text = status });
                        break;

                    // Diff arrays become one line per entry, "<symbol> file (+added/-deleted)
                    // [status]", with a patch under 300 characters added indented below. Example:
                    // {"file":"a.txt","additions":3,"deletions":1} gives "... a.txt (+3/-1)". A
                    // string diff or a "text" field is used otherwise.
                    case "session.diff":
                        string diff = null;
                        if (data.ContainsKey("diff"))
                        {
                            var diffObj = data["diff"];
                            if (diffObj is System.Collections.IEnumerable diffItems)
                            {
                                var parts = new List<string>();
                                foreach (var item in diffItems)
                                {
                                    if (item is Dictionary<string, object> entry)
                                    {
                                        string file = ExtractValue(entry, "file") ?? "?";
                                        string add = entry.ContainsKey("additions") ? entry["additions"]?.ToString() : "0";
                                        string del = entry.ContainsKey("deletions") ? entry["deletions"]?.ToString() : "0";
                                        string patch = ExtractValue(entry, "patch");
                                        string diffStatus = ExtractValue(entry, "status");

                                        string part = "\U0001F4C4 " + file + " (+" + add + "/-" + del + ")";
                                        if (!string.IsNullOrEmpty(diffStatus))
                                            part += " [" + diffStatus + "]";
                                        parts.Add(part);

                                        if (!string.IsNullOrEmpty(patch) && patch.Length < 300)
                                            parts.Add("  " + patch.Replace("\n", "\n  "));
                                    }
                                }
                                if (parts.Count > 0)
                                    diff = string.Join("\n", parts);
                            }
                            else if (diffObj is string ds) diff = ds;
                        }
                        if (string.IsNullOrEmpty(diff))
                        {
                            if (data.ContainsKey("diff"))
                            {
                                var diffObj = data["diff"];
                                if (diffObj is string ds) diff = ds;
                            }
                        }
                        if (string.IsNullOrEmpty(diff))
                            diff = ExtractValue(data, "text");
                        if (string.IsNullOrEmpty(diff)) break;
                        // Diff text goes into the gathered response as well as progress, so it
                        // appears in the fallback answer.
                        responseText.AppendLine(diff);
                        OnProgress?.Invoke(new ProgressInfo { Type = "diff", Text = diff });
                        break;

                    case "session.updated":
                        // Extract any text that might be in the session info
                        if (data.ContainsKey("info") && data["info"] is Dictionary<string, object> infoObj)
                        {
                            // Session text is shown as progress only and never added to the
                            // response.
                            var sb = new StringBuilder();
                            ExtractResponseText(infoObj, sb);
                            string text = sb.ToString();
                            if (!string.IsNullOrEmpty(text))
                                OnProgress?.Invoke(new ProgressInfo { Type = "text", Text = text });
                        }
                        break;

                    case "session.error":
                        // Check inside properties for error info; the error is an object whose
                        // data carries the message.
                        string errText = ExtractNested(data, "properties", "error", "data", "message")
                                         ?? ExtractNested(data, "properties", "error");
                        // The payload is not unwrapped for this type, so the message is looked for
                        // under properties.error.data.message, then properties.error itself;
                        // errors are added to the response so a failed run still returns text.
                        if (!string.IsNullOrEmpty(errText))
                        {
                            responseText.AppendLine("Error: " + errText);
                            OnProgress?.Invoke(new ProgressInfo { Type = "error", Text = errText });
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("[Session] Error processing " + evt.Type, ex);
            }
        }

        private void HandleMessagePart(Dictionary<string, object> data, StringBuilder responseText)
        {
            // Get part from data directly, or from properties
            Dictionary<string, object> part = null;
            // The part may sit on the payload or inside "properties". Text parts belonging to user
            // messages are skipped; that relies on message.updated for the user message arriving
            // before its parts.
            if (data.ContainsKey("part"))
                part = data["part"] as Dictionary<string, object>;
            else if (data.ContainsKey("properties") && data["properties"] is Dictionary<string, object> props &&
                     props.ContainsKey("part"))
                part = props["part"] as Dictionary<string, object>;
            if (part == null) return;

            string partType = ExtractValue(part, "type");

            if (partType == "text" && !_userMessageIds.Contains(ExtractValue(part, "messageID")))
            {
                string text = ExtractValue(part, "text");
                if (!string.IsNullOrEmpty(text))
                {
                    responseText.AppendLine(text);
                    OnProgress?.Invoke(new ProgressInfo { Type = "text", Text = text });
                }
            }
            else if (partType == "tool")
            {
                string tool = ExtractValue(part, "tool");
                string status = ExtractNested(part, "state", "status");
                string desc = "Tool: " + tool;
                if (status == "running") desc += " (running)";
                else if (status == "completed") desc += " (completed)";
                else if (status == "error")
                {
                    string err = ExtractNested(part, "state", "error");
                    desc += " (error: " + err + ")";
                }

                var details = new StringBuilder();
                if (part.ContainsKey("state") && part["state"] is Dictionary<string, object> state)
                {
                    if (state.ContainsKey("input") && state["input"] is Dictionary<string, object> inp)
                    {
                        details.AppendLine("Input:");
                        foreach (var kv in inp)
                        {
                            // Strings are shown as is, arrays and objects (both enumerable) as
                            // JSON, other values via ToString.
                            string val = kv.Value as string ?? (kv.Value is System.Collections.IEnumerable ? _json.Serialize(kv.Value) : kv.Value?.ToString());
                            details.AppendLine("  " + kv.Key + ": " + val);
                        }
                    }
                    if (status == "completed")
                    {
                        string output = ExtractNested(part, "state", "output") ?? ExtractNested(part, "state", "result");
                        if (!string.IsNullOrEmpty(output))
                        {
                            details.AppendLine("Output:");
                            details.AppendLine("  " + output);
                        }
                    }
                    if (status == "error")
                    {
                        string error = ExtractNested(part, "state", "error");
                        if (!string.IsNullOrEmpty(error))
                        {
                            details.AppendLine("Error:");
                            details.AppendLine("  " + error);
                        }
                    }
                }

                // A tool part is reported on every update, with details only when input, output or
                // error text exists.
                OnProgress?.Invoke(new ProgressInfo
                {
                    Type = "tool",
                    Text = desc,
                    Details = details.ToString(),
                    IsExpandable = details.Length > 0
                });

                // Only short completed outputs, under 500 characters, are added to the response,
                // prefixed with the tool name.
                if (status == "completed")
                {
                    string output = ExtractNested(part, "state", "output") ?? ExtractNested(part, "state", "result");
                    if (!string.IsNullOrEmpty(output) && output.Length < 500)
                        responseText.AppendLine("[" + tool + "] " + output);
                }
            }
            else if (partType == "reasoning")
            {
                // Reasoning is reported as given, without accumulation, unlike the codex and
                // claude paths.
                string text = ExtractValue(part, "text");
                if (string.IsNullOrEmpty(text)) return;
                OnProgress?.Invoke(new ProgressInfo
                {
                    Type = "thinking",
                    Text = "Thinking...",
                    Details = text,
                    IsExpandable = true
                });
            }
        }

        private void HandleMessageUpdated(Dictionary<string, object> data, StringBuilder responseText,
            TaskCompletionSource<string> promptDone)
        {
            Dictionary<string, object> info = null;
            if (data.ContainsKey("info") && data["info"] is Dictionary<string, object> i)
                info = i;
            else if (data.ContainsKey("properties") && data["properties"] is Dictionary<string, object> props && props.ContainsKey("info") &&
                     props["info"] is Dictionary<string, object> pi)
                info = pi;
            if (info == null) return;
            // User message ids are recorded so their echoed prompt text is not treated as the
            // answer.
            if (ExtractValue(info, "role") == "user") _userMessageIds.Add(ExtractValue(info, "id"));

            if (info.ContainsKey("parts") && info["parts"] is System.Collections.IEnumerable parts)
            {
                foreach (var p in parts)
                {
                    if (p is Dictionary<string, object> pd && ExtractValue(pd, "type") == "text")
                    {
                        string text = ExtractValue(pd, "text");
                        if (!string.IsNullOrEmpty(text)) responseText.AppendLine(text);
                    }
                }
            }

            // opencode's finish flow: role=assistant with a finish value means done.
            // finish="tool-calls" means the assistant will make more calls — do NOT resolve early.
            if (ExtractValue(info, "role") == "assistant" &&
                info.ContainsKey("finish") && info["finish"] != null)
            {
                // Any finish other than "tool-calls" completes the prompt. Example: finish "stop"
                // resolves the wait; "tool-calls" keeps waiting for the next step.
                string finish = info["finish"].ToString();
                if (finish == "tool-calls")
                {
                    LogManager.Info("[Session] Tool calls made, waiting for results...");
                    return;
                }
                LogManager.Info("[Session] Assistant response done (finish: " + finish + ")");
                promptDone.TrySetResult(responseText.ToString());
            }
        }

        /// <summary>
        /// Uses the "properties" object when present. The question runs on a background task so the
        /// SSE loop is not held while the user decides; with no overlay the request is allowed
        /// once, and a failing overlay results in "reject".
        /// </summary>
        private void HandlePermissionEvent(Dictionary<string, object> data, TaskCompletionSource<string> pendingPermission)
        {
            Dictionary<string, object> info = data;
            if (data.ContainsKey("properties") && data["properties"] is Dictionary<string, object> props) info = props;

            string requestID = ExtractValue(info, "id");
            string permissionType = ExtractValue(info, "permission") ?? ExtractValue(info, "action") ?? "unknown";

            string patterns = "";
            if (info.ContainsKey("patterns") && info["patterns"] is System.Collections.IEnumerable patsIterable)
            {
                var pl = new List<string>();
                foreach (var p in patsIterable) pl.Add(p?.ToString() ?? "");
                patterns = string.Join(", ", pl);
            }

            // Without a request id there is nothing to reply to, so the ask is dropped before any
            // progress is shown.
            if (string.IsNullOrEmpty(requestID)) return;

            LogManager.Info("[Permission] Asked: " + permissionType + " on [" + patterns + "] (id=" + requestID + ")");
            OnProgress?.Invoke(new ProgressInfo { Type = "permission", Text = "Permission requested: " + permissionType + " (" + patterns + ")" });

            Task.Run(async () =>
            {
                if (OnPermissionPrompt == null)
                {
                    LogManager.Info("[Permission] No UI handler, auto-allowing once");
                    await ReplyPermission(requestID, "once");
                    return;
                }

                try
                {
                    LogManager.Info("[Permission] Asking user via overlay...");
                    var userReply = await OnPermissionPrompt($"opencode wants to {permissionType} on {patterns}.");
                    string reply = userReply?.ToLower() switch
                    {
                        "y" or "yes" or "once" => "once",
                        "a" or "always" => "always",
                        _ => "reject"
                    };
                    LogManager.Info("[Permission] User replied: " + reply);
                    await ReplyPermission(requestID, reply);
                }
                catch (Exception ex)
                {
                    LogManager.Error("[Permission] Failed to process permission", ex);
                    await ReplyPermission(requestID, "reject");
                }
            });
        }

        private async Task ReplyPermission(string requestID, string reply)
        {
            try
            {
                // Posts the reply for one permission request; failures, including a non-success
                // status, are logged and not rethrown.
                var body = _json.Serialize(new Dictionary<string, object> { ["reply"] = reply });
                var resp = await _httpClient.PostAsync(
                    "/permission/" + requestID + "/reply",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                resp.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                LogManager.Error("[Permission] Reply failed for " + requestID, ex);
            }
        }

        // --- Poll-based supervision for opencode (fallback alongside SSE) ---

        // Every second while the prompt is in flight: answer pending questions, forward todo list
        // changes, and detect session completion.
        private async Task PollQuestionsUntilDoneAsync(string sessionID, StringBuilder responseText, TaskCompletionSource<string> promptDone, CancellationToken cancelToken)
        {
            string lastTodoFingerprint = null;
            while (!promptDone.Task.IsCompleted && !cancelToken.IsCancellationRequested)
            {
                try
                {
                    await PollOpenCodeQuestionsAsync(sessionID, cancelToken);
                }
                catch (Exception ex)
                {
                    LogManager.Error("[CliOrchestrator] PollOpenCodeQuestions failed", ex);
                }

                try
                {
                    lastTodoFingerprint = await PollOpenCodeTodosAsync(sessionID, lastTodoFingerprint, cancelToken);
                }
                catch (Exception ex)
                {
                    LogManager.Error("[CliOrchestrator] PollOpenCodeTodos failed", ex);
                }

                try
                {
                    await PollOpenCodeCompletionAsync(sessionID, responseText, promptDone, cancelToken);
                }
                catch (Exception ex)
                {
                    LogManager.Error("[CliOrchestrator] PollOpenCodeCompletion failed", ex);
                }

                await Task.Delay(1000, cancelToken);
            }
        }

        // Fetches /session/{id}/todo and fires a ProgressInfo with Type="todo" whenever the todo list changes.
        private async Task<string> PollOpenCodeTodosAsync(string sessionID, string lastFingerprint, CancellationToken cancelToken)
        {
            // The raw body is the fingerprint, so any textual change is reported; an empty body or
            // "[]" is ignored and leaves the previous fingerprint in place.
            if (_httpClient == null) return lastFingerprint;
            var resp = await _httpClient.GetAsync("/session/" + sessionID + "/todo", cancelToken);
            if (!resp.IsSuccessStatusCode) return lastFingerprint;

            string body = await resp.Content.ReadAsStringAsync();
            if (string.IsNullOrEmpty(body) || body.Trim() == "[]" || body == lastFingerprint) return lastFingerprint;

            OnProgress?.Invoke(new ProgressInfo { Type = "todo", Text = body });
            return body;
        }

        private async Task PollOpenCodeQuestionsAsync(string sessionID, CancellationToken cancelToken)
        {
            if (_httpClient == null) return;

            // The endpoint lists pending questions for every session; a non-success status throws
            // and is logged by the poll loop.
            var resp = await _httpClient.GetAsync("/question", cancelToken);
            resp.EnsureSuccessStatusCode();
            string body = await resp.Content.ReadAsStringAsync();
            if (string.IsNullOrEmpty(body) || body == "[]") return;

            var items = _json.Deserialize<List<Dictionary<string, object>>>(body);
            if (items == null) return;

            foreach (var req in items)
            {
                var sid = ExtractValue(req, "sessionID");
                if (sid == null)
                {
                    // No top-level sessionID — accept the request only if it mentions this session.
                    string raw = _json.Serialize(req);
                    // Without a top-level sessionID the serialized request must contain the quoted
                    // session id somewhere to be accepted.
                    if (raw == null || !raw.Contains("\"" + sessionID + "\""))
                        continue;
                }
                else if (sid != sessionID)
                {
                    // Question for another session — ignore.
                    continue;
                }

                // Awaited, so the poll loop pauses while the user answers and the same pending
                // question is not shown twice.
                await HandleOpenCodeQuestionAsync(req, cancelToken);
            }
        }

        private async Task HandleOpenCodeQuestionAsync(Dictionary<string, object> req, CancellationToken cancelToken)
        {
            // Requires an id and a "questions" list; Multiple and Custom are taken from booleans
            // when present, with Custom defaulting to true.
            string requestId = ExtractValue(req, "id");
            if (string.IsNullOrEmpty(requestId) || !req.TryGetValue("questions", out var questionsObj) ||
                !(questionsObj is System.Collections.IEnumerable)) return;

            var arr = questionsObj as System.Collections.IEnumerable;
            var questions = new List<QuestionInfo>();
            foreach (var item in arr)
            {
                if (item is Dictionary<string, object> qraw)
                {
                    var q = new QuestionInfo
                    {
                        Id = ExtractValue(qraw, "id"),
                        Header = ExtractValue(qraw, "header"),
                        Question = ExtractValue(qraw, "question"),
                        Custom = true
                    };
                    if (qraw.TryGetValue("multiple", out var mv) && mv is bool mb) q.Multiple = mb;
                    if (qraw.TryGetValue("custom", out var cv) && cv is bool cb) q.Custom = cb;
                    if (qraw.TryGetValue("options", out var optsObj) && optsObj is System.Collections.IEnumerable opts)
                    {
                        q.Options = new List<QuestionOptionInfo>();
                        foreach (var o in opts)
                        {
                            if (o is Dictionary<string, object> od)
                            {
                                q.Options.Add(new QuestionOptionInfo
                                {
                                    Label = ExtractValue(od, "label"),
                                    Description = ExtractValue(od, "description")
                                });
                            }
                        }
                    }
                    questions.Add(q);
                }
            }

            if (questions.Count == 0) return;

            LogManager.Info($"[CliOrchestrator] Question asked: {requestId} ({questions.Count} question(s))");

            // Dispatch to UI and wait for the user. Answers are one array per question; no answer means reject.
            // If the request is cancelled while waiting, neither reply nor reject is sent.
            List<List<string>> answers = null;
            // The prompt task races an infinite delay that completes only on cancel. On cancel
            // nothing is posted; a null answer, missing handler or failing handler leads to a
            // reject.
            if (OnQuestionPrompt != null)
            {
                try
                {
                    var promptTask = OnQuestionPrompt(questions);
                    var waitTask = Task.Delay(Timeout.Infinite, cancelToken);
                    var finished = await Task.WhenAny(promptTask, waitTask);
                    if (finished == promptTask)
                        answers = await promptTask;
                    else
                        return;
                }
                catch (Exception ex) { LogManager.Error("[CliOrchestrator] Question prompt handler failed", ex); }
            }

            if (answers != null)
            {
                // Answers are posted as one array per question, in question order.
                var bodyStr = BuildQuestionReplyBody(answers);
                LogManager.Info("[CliOrchestrator] Sending question reply for " + requestId + ": " + bodyStr);
                var respReply = await _httpClient.PostAsync("/question/" + requestId + "/reply",
                    new StringContent(bodyStr, Encoding.UTF8, "application/json"));
                LogManager.Info($"[CliOrchestrator] Question reply status: {respReply.StatusCode}");
            }
            else
            {
                LogManager.Info("[CliOrchestrator] Rejecting question " + requestId);
                var respReject = await _httpClient.PostAsync("/question/" + requestId + "/reject",
                    new StringContent("", Encoding.UTF8, "application/json"));
                LogManager.Info($"[CliOrchestrator] Question reject status: {respReject.StatusCode}");
            }
        }

        /// <summary>
        /// Example: [["A"],["B","C"]] gives {"answers":[["A"],["B","C"]]}. A null inner list gives
        /// [], a null string gives "", and a null outer list gives {"answers":[]}.
        /// </summary>
        private static string BuildQuestionReplyBody(List<List<string>> answers)
        {
            var sb = new StringBuilder("{\"answers\":[");
            if (answers != null)
            {
                for (int i = 0; i < answers.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('[');
                    var ans = answers[i];
                    if (ans != null)
                    {
                        for (int j = 0; j < ans.Count; j++)
                        {
                            if (j > 0) sb.Append(',');
                            sb.Append(_json.Serialize(ans[j] ?? ""));
                        }
                    }
                    sb.Append(']');
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private async Task<string> FetchFinalAssistantTextAsync(string sessionID, CancellationToken cancelToken)
        {
            // Fetches the messages up to six times, 500 ms apart, keeping the longest text and
            // stopping once two fetches in a row match. Example: "Do", "Done", "Done" stops at the
            // third fetch and returns "Done". A failed fetch or cancel ends early with the best so
            // far.
            string best = "";
            string last = null;
            // Poll /session/:id/message a few times so the assistant's final text has time to flush through.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    if (_httpClient == null) return best;
                    var resp = await _httpClient.GetAsync("/session/" + sessionID + "/message", cancelToken);
                    if (!resp.IsSuccessStatusCode) break;
                    string text = ExtractAssistantText(await resp.Content.ReadAsStringAsync());
                    if (!string.IsNullOrEmpty(text) && text.Length > best.Length) best = text;
                    if (last != null && text == last) break;
                    last = text;
                    await Task.Delay(500, cancelToken);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { LogManager.Error("[CliOrchestrator] FetchFinalAssistantText failed", ex); break; }
            }
            return best;
        }

        private async Task PollOpenCodeCompletionAsync(string sessionID, StringBuilder responseText, TaskCompletionSource<string> promptDone, CancellationToken cancelToken)
        {
            // Fallback completion check: the last assistant message's step-finish reason completes
            // the prompt unless it is "tool-calls". The gathered text is replaced only when still
            // empty.
            if (_httpClient == null || promptDone.Task.IsCompleted) return;
            var resp = await _httpClient.GetAsync("/session/" + sessionID + "/message", cancelToken);
            if (!resp.IsSuccessStatusCode) return;
            string body = await resp.Content.ReadAsStringAsync();
            if (string.IsNullOrEmpty(body)) return;

            string reason = GetSessionFinishReason(body);
            if (string.IsNullOrEmpty(reason)) return;
            if (reason == "tool-calls") return;

            if (responseText.Length == 0)
            {
                string text = ExtractAssistantText(body);
                if (!string.IsNullOrEmpty(text)) responseText.Append(text);
            }
            LogManager.Info("[CliOrchestrator] Poll detected session finish: " + reason);
            promptDone.TrySetResult(responseText.ToString());
        }

        /// <summary>
        /// Walks back to the last message with assistant info and reads only that one, returning
        /// the reason of its first step-finish part. Returns "" when there is none or parsing
        /// fails.
        /// </summary>
        private static string GetSessionFinishReason(string messagesJson)
        {
            try
            {
                var msgs = _json.Deserialize<List<Dictionary<string, object>>>(messagesJson);
                if (msgs == null) return "";
                for (int i = msgs.Count - 1; i >= 0; i--)
                {
                    var message = msgs[i]; if (message == null) continue;
                    if (!message.TryGetValue("info", out var infoObj) || !(infoObj is Dictionary<string, object> info)) continue;
                    if (ExtractValue(info, "role") != "assistant") continue;
                    if (!message.TryGetValue("parts", out var partsObj) || !(partsObj is System.Collections.IEnumerable parts)) break;
                    foreach (var part in parts)
                    {
                        if (!(part is Dictionary<string, object> pd)) continue;
                        if (ExtractValue(pd, "type") != "step-finish") continue;
                        string reason = ExtractValue(pd, "reason");
                        if (!string.IsNullOrEmpty(reason)) return reason;
                    }
                    break;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Joins the text parts of the last assistant message with line breaks and trims the
        /// result; anything unparsable gives "".
        /// </summary>
        private static string ExtractAssistantText(string messagesJson)
        {
            var sb = new StringBuilder();
            try
            {
                var msgs = _json.Deserialize<List<Dictionary<string, object>>>(messagesJson);
                if (msgs == null) return "";
                for (int i = msgs.Count - 1; i >= 0; i--)
                {
                    var message = msgs[i]; if (message == null) continue;
                    if (!message.TryGetValue("info", out var infoObj) || !(infoObj is Dictionary<string, object> info)) continue;
                    if (ExtractValue(info, "role") != "assistant") continue;
                    if (!message.TryGetValue("parts", out var partsObj) || !(partsObj is System.Collections.IEnumerable parts)) break;
                    foreach (var part in parts)
                    {
                        if (part is Dictionary<string, object> pd && ExtractValue(pd, "type") == "text")
                        {
                            string t = ExtractValue(pd, "text");
                            if (!string.IsNullOrEmpty(t)) sb.AppendLine(t);
                        }
                    }
                    break;
                }
            }
            catch { }
            return sb.ToString().Trim();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Removes ANSI CSI escape sequences, then trims. Example: "\x1B[32mOK\x1B[0m " gives "OK".
        /// Null or empty gives "".
        /// </summary>
        private static string CleanResponse(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return Regex.Replace(text, @"\x1B\[[0-?]*[ -/]*[@-~]", "").Trim();
        }

        /// <summary>
        /// Returns the value only when it is a string; numbers, booleans, objects and a null
        /// dictionary all give null.
        /// </summary>
        private static string ExtractValue(Dictionary<string, object> dict, string key)
        {
            if (dict?.ContainsKey(key) == true)
            {
                var val = dict[key];
                if (val is string s) return s;
            }
            return null;
        }

        /// <summary>
        /// Mirrors the extraction logic in the session event processors so that events
        /// for sessions that aren't explicitly observed still produce visible progress.
        /// </summary>
        private static bool TryExtractDisplayInfo(string type, Dictionary<string, object> data, out ProgressInfo info)
        {
            info = null;
            // Permission asks return false so DispatchSseEvent's fallback can answer them;
            // heartbeats are ignored.
            if (data == null || type == "permission.asked" || type == "heartbeat")
                return false;

            string extracted = null;

            switch (type)
            {
                // The status is only reported here; nothing completes because no request is
                // waiting on this session.
                case "session.status":
                    if (data.ContainsKey("status"))
                    {
                        var v = data["status"];
                        if (v is string s) extracted = s;
                        else if (v is Dictionary<string, object> d)
                            extracted = d.ContainsKey("type") ? d["type"]?.ToString() : null;
                    }
                    if (!string.IsNullOrEmpty(extracted))
                    {
                        info = new ProgressInfo { Type = "status", Text = extracted };
                        return true;
                    }
                    break;

                // Same diff formatting as HandleSessionEvent, on the payload as routed.
                case "session.diff":
                    if (data.ContainsKey("diff") && data["diff"] is System.Collections.IEnumerable diffItems)
                    {
                        var parts = new List<string>();
                        foreach (var item in diffItems)
                        {
                            if (item is Dictionary<string, object> entry)
                            {
                                string file = ExtractValue(entry, "file") ?? "?";
                                string add = entry.ContainsKey("additions") ? entry["additions"]?.ToString() : "0";
                                string del = entry.ContainsKey("deletions") ? entry["deletions"]?.ToString() : "0";
                                string patch = ExtractValue(entry, "patch");
                                string dStatus = ExtractValue(entry, "status");
                                string part = "\U0001F4C4 " + file + " (+" + add + "/-" + del + ")";
                                if (!string.IsNullOrEmpty(dStatus)) part += " [" + dStatus + "]";
                                parts.Add(part);
                                if (!string.IsNullOrEmpty(patch) && patch.Length < 300)
                                    parts.Add("  " + patch.Replace("\n", "\n  "));
                            }
                        }
                        if (parts.Count > 0)
                        {
                            info = new ProgressInfo { Type = "diff", Text = string.Join("\n", parts) };
                            return true;
                        }
                    }
                    if (data.ContainsKey("diff") && data["diff"] is string ds && !string.IsNullOrEmpty(ds))
                    {
                        info = new ProgressInfo { Type = "diff", Text = ds };
                        return true;
                    }
                    extracted = ExtractValue(data, "text");
                    if (!string.IsNullOrEmpty(extracted))
                    {
                        info = new ProgressInfo { Type = "diff", Text = extracted };
                        return true;
                    }
                    break;

                // A string "error", or its "message" or "text", is tried first, then the
                // properties path.
                case "session.error":
                    if (data.ContainsKey("error"))
                    {
                        var eObj = data["error"];
                        if (eObj is string es) extracted = es;
                        else if (eObj is Dictionary<string, object> ed)
                            extracted = ExtractValue(ed, "message") ?? ExtractValue(ed, "text");
                    }
                    if (string.IsNullOrEmpty(extracted))
                        extracted = ExtractNested(data, "properties", "error", "data", "message")
                                    ?? ExtractNested(data, "properties", "error");
                    if (!string.IsNullOrEmpty(extracted))
                    {
                        info = new ProgressInfo { Type = "error", Text = extracted };
                        return true;
                    }
                    break;

                // Text is gathered from "info"; without it a role label such as "[assistant]
                // (finish: stop)" is shown, built from top-level role and finish.
                case "message.updated":
                case "session.updated":
                    if (data.ContainsKey("info") && data["info"] is Dictionary<string, object> infoObj)
                    {
                        var sb = new StringBuilder();
                        ExtractResponseText(infoObj, sb);
                        extracted = sb.ToString();
                    }
                    if (string.IsNullOrEmpty(extracted))
                    {
                        string role = ExtractValue(data, "role");
                        string finish = ExtractValue(data, "finish");
                        if (!string.IsNullOrEmpty(role))
                            extracted = "[" + role + "]" + (finish != null ? " (finish: " + finish + ")" : "");
                    }
                    if (!string.IsNullOrEmpty(extracted))
                    {
                        info = new ProgressInfo { Type = "text", Text = extracted };
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Example: keys "state", "status" on {"state":{"status":"running"}} give "running". A
        /// missing key or non-object step gives null, and the leaf is returned via ToString.
        /// </summary>
        private static string ExtractNested(Dictionary<string, object> dict, params string[] keys)
        {
            if (dict == null || keys.Length == 0) return null;
            object current = dict;
            for (int i = 0; i < keys.Length; i++)
            {
                if (current is Dictionary<string, object> d && d.ContainsKey(keys[i]))
                {
                    if (i == keys.Length - 1)
                        return d[keys[i]]?.ToString();
                    current = d[keys[i]];
                }
                else return null;
            }
            return null;
        }

        /// <summary>
        /// Recursive. A node whose type is set and is neither "text" nor "tool_use" only descends
        /// into "info" and "data". Other nodes append their "text" and stop, or else descend into
        /// "parts", "content", "info" and "data". Example: parts
        /// [{"type":"text","text":"Hi"},{"type":"tool","text":"x"}] give "Hi".
        /// </summary>
        private static void ExtractResponseText(Dictionary<string, object> json, StringBuilder output)
        {
            if (json == null) return;

            string type = ExtractValue(json, "type");
            if (type != null && type != "text" && type != "tool_use")
            {
                if (json.ContainsKey("info") && json["info"] is Dictionary<string, object> info)
                    ExtractResponseText(info, output);
                if (json.ContainsKey("data") && json["data"] is Dictionary<string, object> data)
                    ExtractResponseText(data, output);
                return;
            }

            string text = ExtractValue(json, "text");
            if (!string.IsNullOrEmpty(text))
            {
                output.AppendLine(text);
                return;
            }

            if (json.ContainsKey("parts") && json["parts"] is System.Collections.IEnumerable parts)
            {
                foreach (var item in parts)
                    if (item is Dictionary<string, object> part)
                        ExtractResponseText(part, output);
            }

            if (json.ContainsKey("content") && json["content"] is System.Collections.IEnumerable content)
            {
                foreach (var item in content)
                    if (item is Dictionary<string, object> child)
                        ExtractResponseText(child, output);
            }

            if (json.ContainsKey("info") && json["info"] is Dictionary<string, object> infoObj)
                ExtractResponseText(infoObj, output);

            if (json.ContainsKey("data") && json["data"] is Dictionary<string, object> dataObj)
                ExtractResponseText(dataObj, output);
        }

        #endregion

        #region Interaction Log

        private void LogInteraction(string entry)
        {
            try
            {
                Directory.CreateDirectory(_interactionLogDir);
                // One file per local date; each entry gets a millisecond timestamp line before it
                // and a "---" line after it. Any failure is ignored so logging never breaks a
                // request.
                string logPath = Path.Combine(_interactionLogDir, $"interactions-{DateTime.Now:yyyy-MM-dd}.log");

                lock (_logLock)
                {
                    File.AppendAllText(logPath,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}{Environment.NewLine}{entry}{Environment.NewLine}---{Environment.NewLine}",
                        Encoding.UTF8);
                }
            }
            catch { }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Releases nothing: the server, clients and socket are static and are stopped by
        /// ShutdownServer.
        /// </summary>
        public void Dispose() { }

        #endregion

        #region SSE Event Data Model

        /// <summary>
        /// Type is the resolved event type; Data is the event's "data" object, or the whole event
        /// JSON when it has none.
        /// </summary>
        private class SseEvent
        {
            public string Type { get; set; }
            public Dictionary<string, object> Data { get; set; }
        }

        #endregion
    }
}
