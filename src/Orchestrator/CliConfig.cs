/*
 * Keeps the user's choice of command-line assistant and models, finds where each assistant is
 * installed, and registers the local tool server with the chosen one. The AvailableClis table is
 * built at type load by probing install folders and PATH. Current lazily loads cli-config.json on
 * its first read, and every setter writes the whole state back through Save.
 * RegisterMcpWithCurrentCli dispatches on the chosen entry's config format: opencode gets a merged
 * JSON file, while claude and codex are driven through their own mcp add commands via
 * RunCliCommand. A holder for image attachments to multimodal prompts sits in the same file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ExcelAiAddin.Orchestrator
{
    /// <summary>
    /// Information about an image attachment for multimodal prompts.
    /// Holds both the rendered thumbnail/preview and the file path / data needed for sending.
    /// </summary>
    public class ImageAttachmentInfo
    {
        /// <summary>Absolute path to the image file on disk (if file-based).</summary>
        public string FilePath { get; set; }
        /// <summary>Display name shown in thumbnail UI.</summary>
        public string FileName { get; set; }
        /// <summary>MIME type (e.g. "image/png", "image/jpeg") for data URI encoding.</summary>
        public string MimeType { get; set; }
        /// <summary>Base64-encoded data for non-file images (clipboard, etc.).</summary>
        public string Base64 { get; set; }
        /// <summary>Thumbnail for the attachment chip.</summary>
        public System.Windows.Media.Imaging.BitmapSource Thumbnail { get; set; }
        /// <summary>Full-size image for preview, or null.</summary>
        public System.Windows.Media.Imaging.BitmapSource FullImage { get; set; }
    }
}

namespace ExcelAiAddin.Config
{
    /// <summary>
    /// Describes one assistant backend; McpConfigFormat selects both the registration path and the
    /// check used by IsMcpRegistered.
    /// </summary>
    public class CliInfo
    {
        public string Name { get; set; }          // "opencode", "claude", "codex"
        public string DisplayName { get; set; }   // "opencode", "Claude Code", "Codex CLI"
        public string ExePath { get; set; }
        /// <summary>Additional CLI args to run a prompt, e.g. "run".</summary>
        public string RunCommand { get; set; }
        /// <summary>Path to this CLI's MCP config file.</summary>
        public string McpConfigPath { get; set; }
        /// <summary>JSON format expected by this CLI ("opencode", "claude", "codex").</summary>
        public string McpConfigFormat { get; set; }
        /// <summary>
        /// A bare command name such as "opencode" counts as available without touching the disk,
        /// because the Find methods fall back to such names when no file was found. A full path
        /// must exist on disk.
        /// </summary>
        public bool Available
        {
            get
            {
                if (string.IsNullOrEmpty(ExePath)) return false;
                if (ExePath.IndexOf(Path.DirectorySeparatorChar) < 0) return true; // bare command on PATH
                return File.Exists(ExePath);
            }
        }
    }

    /// <summary>
    /// Plain holder for a provider and model pair; ToString gives, for example, local/m1 (Model
    /// One).
    /// </summary>
    public class ModelInfo
    {
        public string Provider { get; set; }
        public string ModelId { get; set; }
        public string Name { get; set; }
        public override string ToString()
        {
            return Provider + "/" + ModelId + " (" + Name + ")";
        }
    }

    /// <summary>
    /// User-selected external CLI and model preferences.
    /// Defaults to opencode. Can be switched to Claude Code or Codex.
    /// </summary>
    public static class CliConfig
    {
        /// <summary>
        /// Unlike the discovery file in BackendDiscovery, this state file lives under local, not
        /// roaming, application data.
        /// </summary>
        private static readonly string _configDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExcelAiAddin");
        private static readonly string _configFile = Path.Combine(_configDir, "cli-config.json");
        /// <summary>
        /// These three folders must stay declared above AvailableClis: static field initializers
        /// run in textual order, and the Find methods called from that array read them.
        /// </summary>
        private static readonly string _appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        private static readonly string _localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static readonly string _userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        /// <summary>
        /// Index 0 is the default backend, returned by Load when nothing valid is saved. Executable
        /// paths are probed once, at type initialization, not each time an entry is read.
        /// </summary>
        public static readonly CliInfo[] AvailableClis = new CliInfo[]
        {
            new CliInfo
            {
                Name            = "opencode",
                DisplayName     = "opencode",
                ExePath         = FindOpenCode(),
                RunCommand      = "run",
                McpConfigPath   = Path.Combine(_userProfile, ".config", "opencode", "opencode.jsonc"),
                McpConfigFormat = "opencode"
            },
            new CliInfo
            {
                Name            = "claude",
                DisplayName     = "Claude Code",
                ExePath         = FindClaude(),
                RunCommand      = "",
                McpConfigPath   = Path.Combine(_userProfile, ".claude.json"),
                McpConfigFormat = "claude"
            },
            new CliInfo
            {
                Name            = "codex",
                DisplayName     = "Codex CLI",
                ExePath         = FindCodex(),
                RunCommand      = "",
                McpConfigPath   = Path.Combine(_userProfile, ".codex", "config.toml"),
                McpConfigFormat = "codex"
            },
        };

        /// <summary>
        /// Keys join backend and provider with a dot, so a model saved for backend opencode and
        /// provider local lives under opencode.local.
        /// </summary>
        private static readonly Dictionary<string, string> _modelMap = new Dictionary<string, string>(); // "backend.provider" → modelId
        private static readonly object _lock = new object();

        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        // ── Persisted state ───────────────────────────────────────
        private static CliInfo _current;
        /// <summary>
        /// These are filled only by Load, which runs on the first read of Current, so read Current
        /// before these properties to see the saved values.
        /// </summary>
        private static string _modelProvider;
        private static string _modelId;

        /// <summary>
        /// The getter loads once and caches the result; every setter persists the full state
        /// immediately, including the per-backend model map.
        /// </summary>
        public static CliInfo Current
        {
            get { if (_current == null) _current = Load(); return _current; }
            set { _current = value; Save(); }
        }

        public static string ModelProvider
        {
            get { return _modelProvider; }
            set { _modelProvider = value; Save(); }
        }

        public static string ModelID
        {
            get { return _modelId; }
            set { _modelId = value; Save(); }
        }

        /// <summary>
        /// Reads cli-config.json and sets the cached fields as a side effect. A cli name with no
        /// matching entry, a missing file, or any read or parse error leaves the default in place,
        /// and errors are only logged.
        /// </summary>
        private static CliInfo Load()
        {
            try
            {
                if (File.Exists(_configFile))
                {
                    string json = File.ReadAllText(_configFile);
                    var cfg = _json.Deserialize<Dictionary<string, object>>(json);
                    if (cfg != null)
                    {
                        if (cfg.ContainsKey("cli"))
                        {
                            var name = cfg["cli"]?.ToString();
                            foreach (var c in AvailableClis)
                                if (c.Name == name) { _current = c; break; }
                        }
                        if (cfg.ContainsKey("model"))
                        {
                            // JavaScriptSerializer returns nested JSON objects as dictionaries, so
                            // a model value that is not an object is ignored instead of failing.
                            var model = cfg["model"] as Dictionary<string, object>;
                            if (model != null)
                            {
                                _modelProvider = model.ContainsKey("provider") ? model["provider"]?.ToString() : null;
                                _modelId = model.ContainsKey("id") ? model["id"]?.ToString() : null;
                            }
                        }
                        if (cfg.ContainsKey("models"))
                        {
                            var models = cfg["models"] as Dictionary<string, object>;
                            if (models != null)
                            {
                                // The map is cleared only when a models object is present, and
                                // null values are skipped rather than stored.
                                _modelMap.Clear();
                                foreach (var kv in models)
                                    if (kv.Value != null)
                                        _modelMap[kv.Key] = kv.Value.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogManager.Error("[CliConfig] Load failed", ex);
            }
            return _current ?? AvailableClis[0];
        }

        /// <summary>
        /// Rebuilds the file from memory every time, so all three sections are written together. A
        /// null current backend is stored as opencode, and the model section is omitted while both
        /// provider and id are empty.
        /// </summary>
        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(_configDir);
                var cfg = new Dictionary<string, object>
                {
                    ["cli"] = _current?.Name ?? "opencode"
                };
                if (!string.IsNullOrEmpty(_modelProvider) || !string.IsNullOrEmpty(_modelId))
                    cfg["model"] = new Dictionary<string, object>
                    {
                        ["provider"] = _modelProvider ?? "",
                        ["id"] = _modelId ?? ""
                    };
                if (_modelMap.Count > 0)
                {
                    var modelsDict = new Dictionary<string, object>();
                    foreach (var kv in _modelMap)
                        modelsDict[kv.Key] = kv.Value;
                    cfg["models"] = modelsDict;
                }
                lock (_lock)
                    File.WriteAllText(_configFile, _json.Serialize(cfg));
            }
            catch (Exception ex)
            {
                Utils.LogManager.Error("[CliConfig] Save failed", ex);
            }
        }

        /// <summary>Get the model ID configured for this backend+provider, or null.</summary>
        public static string GetModel(string backend, string provider)
        {
            // Empty or null inputs return null instead of building a partial key; an unknown pair
            // also returns null, because TryGetValue leaves id at its default.
            if (string.IsNullOrEmpty(backend) || string.IsNullOrEmpty(provider)) return null;
            string id;
            _modelMap.TryGetValue(ModelKey(backend, provider), out id);
            return id;
        }

        /// <summary>Set the model ID for a backend+provider pair.</summary>
        public static void SetModel(string backend, string provider, string modelId)
        {
            // A missing part makes the call a no-op, so an empty model id can never be stored or
            // clear an existing one.
            if (string.IsNullOrEmpty(backend) || string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(modelId)) return;
            _modelMap[ModelKey(backend, provider)] = modelId;
            Save();
        }

        /// <summary>
        /// Get "providerID=modelID" for a backend's currently saved model.
        /// Searches _modelMap for any key starting with "backend.".
        /// </summary>
        public static string GetSavedModelEntry(string backend)
        {
            // Scans every key with the backend prefix and keeps the last match in enumeration
            // order. For example, key opencode.local with value m1 gives local=m1 for backend
            // opencode; with no match the result is an empty string.
            if (string.IsNullOrEmpty(backend)) return "";
            string prefix = backend + ".";
            string foundKey = null, foundId = null;
            lock (_lock)
            {
                foreach (var kv in _modelMap)
                    if (kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        // Everything after the backend prefix is taken as the provider, so a
                        // provider name containing dots is kept whole.
                        foundKey = kv.Key.Substring(prefix.Length);
                        foundId = kv.Value;
                    }
            }
            if (!string.IsNullOrEmpty(foundKey))
                return foundKey + "=" + foundId;
            return "";
        }

        private static string ModelKey(string backend, string provider)
        {
            return backend + "." + provider;
        }

        // ── Find CLI executables ──────────────────────────────────

        private static string FindOpenCode()
        {
            // Check well-known install locations first, then PATH.
            string[] paths = new string[]
            {
                Path.Combine(_localAppData, "Programs", "opencode", "opencode.cmd"),
                Path.Combine(_appData, "npm", "opencode.cmd"),
                Path.Combine(_appData, "npm", "node_modules", "opencode-ai", "bin", "opencode.exe"),
            };
            // The first existing well-known file wins; PATH is searched only after all of them
            // miss.
            foreach (string p in paths)
                if (File.Exists(p)) return p;
            // Tries the .cmd shim first, then an exact opencode file, and finally returns the bare
            // name, so Available reports it as usable and the normal executable search resolves it
            // at launch.
            return FindOnPath("opencode.cmd") ?? FindOnPath("opencode") ?? "opencode";
        }

        private static string FindClaude()
        {
            // Uses the same order: listed locations first, then claude.exe on PATH, then the bare
            // name.
            string[] paths = new string[]
            {
                Path.Combine(_localAppData, "Microsoft", "WinGet", "Packages",
                    "Anthropic.ClaudeCode_Microsoft.Winget.Source_8wekyb3d8bbwe", "claude.exe"),
                Path.Combine(_appData, "npm", "claude.exe"),
                Path.Combine(_userProfile, "AppData", "Roaming", "npm", "claude.exe"),
            };
            foreach (string p in paths)
                if (File.Exists(p)) return p;
            return FindOnPath("claude.exe") ?? "claude";
        }

        private static string FindCodex()
        {
            // Candidate install locations.
            string[] paths = new string[]
            {
                Path.Combine(_userProfile, ".codex", "codex.exe"),
                Path.Combine(_userProfile, ".codex", "codex"),
                Path.Combine(_localAppData, "OpenAI", "Codex", "bin", "codex.exe"),
                Path.Combine(_localAppData, "Programs", "OpenAI", "Codex", "bin", "codex.exe"),
                Path.Combine(_appData, "Python", "Scripts", "codex.exe"),
                Path.Combine(_appData, "npm", "codex.exe"),
            };
            foreach (string p in paths)
                if (File.Exists(p)) return p;
            return FindOnPath("codex.exe") ?? "codex";
        }

        /// <summary>
        /// Splits PATH on semicolons and returns the first directory that contains exeName, or
        /// null. Blank entries are skipped, and an entry that Path.Combine rejects, such as one
        /// with invalid characters, throws inside the try and is passed over.
        /// </summary>
        private static string FindOnPath(string exeName)
        {
            string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
            string[] parts = pathEnv.Split(';');
            foreach (string part in parts)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(part)) continue;
                    string full = Path.Combine(part.Trim(), exeName);
                    if (File.Exists(full)) return full;
                }
                catch { }
            }
            return null;
        }

        // ── MCP registration for different CLIs ────────────────────

        public static string RegisterMcpWithCurrentCli(int port, string mcpProxyPath)
        {
            // Reads Current first, so this call triggers Load if nothing has been loaded yet.
            var cli = Current;
            try
            {
                // The returned text names the backend and its config path for display; for claude
                // and codex the path is only reported, since their own commands do the writing. An
                // unknown format returns an empty string, and any failure is logged and rethrown
                // to the caller.
                switch (cli.McpConfigFormat)
                {
                    case "opencode":   RegisterWithOpenCode(cli.McpConfigPath, mcpProxyPath); return "opencode -> " + cli.McpConfigPath;
                    case "claude":     RegisterWithClaude(cli.ExePath, mcpProxyPath); return "claude -> " + cli.McpConfigPath;
                    case "codex":      RegisterWithCodex(cli.ExePath, mcpProxyPath); return "codex -> " + cli.McpConfigPath;
                }
            }
            catch (Exception ex)
            {
                Utils.LogManager.Error("Failed to register MCP with " + cli.DisplayName, ex);
                throw;
            }
            return "";
        }

        /// <summary>
        /// Detects registration by a plain substring search for the excel-ai key in the config
        /// file, with claude also requiring an mcpServers section. A missing file, a read error or
        /// an unknown format all yield false.
        /// </summary>
        public static bool IsMcpRegistered(CliInfo cli = null)
        {
            cli = cli ?? Current;
            try
            {
                if (!File.Exists(cli.McpConfigPath)) return false;
                var content = File.ReadAllText(cli.McpConfigPath);
                switch (cli.McpConfigFormat)
                {
                    case "opencode": return content.Contains("excel-ai");
                    case "claude":   return content.Contains("mcpServers") && content.Contains("excel-ai");
                    case "codex":    return content.Contains("excel-ai");
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Parses opencode.jsonc after stripping comments, adds or replaces only the excel-ai entry
        /// under mcp, and writes the whole config back without comments. A file that fails to parse
        /// is left as it is and the error goes to the caller.
        /// </summary>
        private static void RegisterWithOpenCode(string configPath, string proxyPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            lock (_lock)
            {
                // Start from full existing config (preserve mcp, permission, model, etc.)
                var config = new Dictionary<string, object>();
                if (File.Exists(configPath))
                {
                    string raw = File.ReadAllText(configPath);
                    string stripped = StripJsonComments(raw);
                    try
                    {
                        var parsed = _json.Deserialize<Dictionary<string, object>>(stripped);
                        if (parsed != null) config = parsed;
                    }
                    catch (Exception ex)
                    {
                        Utils.LogManager.Warn("[CliConfig] opencode.jsonc parse failed (left unchanged): " + ex.Message);
                        throw;
                    }
                }

                // opencode schema: mcp.<name> = { type: local|remote, command: string[], ... }
                string[] commandArr = proxyPath.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                    ? new string[] { "cmd", "/c", proxyPath }
                    : new string[] { proxyPath };
                // The timeout here is 15000, while BackendDiscovery writes 10000 under the same
                // key, so the stored value depends on which method ran last.
                object mcpEntry = new Dictionary<string, object>
                {
                    ["type"]    = "local",
                    ["command"] = commandArr,
                    ["timeout"] = 15000
                };

                // Merge into existing "mcp" key (preserves other MCP servers)
                object existingMcp;
                Dictionary<string, object> existingMcpDict = null;
                // If mcp exists but is not an object, it is replaced; otherwise other servers
                // under mcp are left in place.
                if (config.TryGetValue("mcp", out existingMcp))
                    existingMcpDict = existingMcp as Dictionary<string, object>;
                if (existingMcpDict != null)
                    existingMcpDict["excel-ai"] = mcpEntry;
                else
                    config["mcp"] = new Dictionary<string, object> { ["excel-ai"] = mcpEntry };

                // Runs inside the lock, so the read, merge and write form one step for callers of
                // this class.
                File.WriteAllText(configPath, BeautifyJson(_json.Serialize(config)));
            }
            Utils.LogManager.Info("Registered MCP with opencode at " + configPath);
        }

        /// <summary>
        /// Register via Claude Code's official CLI: `claude mcp add`.
        /// Runs `&lt;claudePath&gt; mcp add --scope user excel-ai -- cmd /c "&lt;proxyPath&gt;"`.
        /// Idempotent: removes existing excel-ai registration first.
        /// </summary>
        private static void RegisterWithClaude(string claudePath, string proxyPath)
        {
            // Remove stale registration first (ignore errors — may not exist).
            RunCliCommand(claudePath, "mcp remove excel-ai", timeoutMs: 30000);

            // Uses the default 30-second timeout. Everything after -- is the command the CLI will
            // launch, here cmd /c with the proxy path quoted so that paths containing spaces
            // survive.
            var (exitCode, stdout, stderr) = RunCliCommand(
                claudePath,
                "mcp add --scope user excel-ai -- cmd /c \"" + proxyPath + "\"");

            // A nonzero code, including the -1 from a timeout or launch failure, becomes an
            // exception carrying up to 400 characters of combined output.
            if (exitCode != 0)
                throw new Exception(String.Format(
                    "claude mcp add failed (exit={0}): {1}",
                    exitCode, TrimOutput(stderr + " " + stdout)));

            Utils.LogManager.Info("Registered MCP with claude via `claude mcp add`");
        }

        /// <summary>
        /// Register via Codex CLI: `codex mcp add excel-ai -- cmd /c "&lt;proxyPath&gt;"`.
        /// </summary>
        private static void RegisterWithCodex(string codexPath, string proxyPath)
        {
            // No removal step runs first here, unlike the claude path.
            var (exitCode, stdout, stderr) = RunCliCommand(
                codexPath,
                "mcp add excel-ai -- cmd /c \"" + proxyPath + "\"");

            if (exitCode != 0)
                throw new Exception(String.Format(
                    "codex mcp add failed (exit={0}): {1}",
                    exitCode, TrimOutput(stderr + " " + stdout)));

            Utils.LogManager.Info("Registered MCP with codex via `codex mcp add`");
        }

        /// <summary>
        /// Run an external CLI command, capture stdout/stderr, enforce a timeout.
        /// Uses async stdout/stderr reads + WaitForExit(timeout) to avoid
        /// the classic ReadToEnd-then-WaitForExit deadlock when output fills the pipe buffer.
        /// </summary>
        private static (int exitCode, string stdout, string stderr) RunCliCommand(
            string exePath, string arguments, int timeoutMs = 30000)
        {
            // Any exception from starting or waiting, such as a missing executable, becomes exit
            // code -1 with the message as stderr, so callers only need to check the code.
            try
            {
                using (var proc = Process.Start(new ProcessStartInfo
                {
                    FileName               = exePath,
                    Arguments              = arguments,
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                }))
                {
                    // If pipes fill with no reader, the child blocks. Do NOT read synchronously
                    // before WaitForExit. Instead: fire async reads, then WaitForExit with timeout.
                    Task<string> stdoutTask = proc.StandardOutput.ReadToEndAsync();
                    Task<string> stderrTask = proc.StandardError.ReadToEndAsync();

                    // On timeout the process is killed and -1 is returned; reading Result then
                    // waits for both read tasks, which finish once the killed process's pipes
                    // close.
                    if (!proc.WaitForExit(timeoutMs))
                    {
                        try { proc.Kill(); } catch { }
                        Utils.LogManager.Warn(String.Format(
                            "[CliConfig] {0} {1} timed out after {2}ms",
                            exePath, arguments, timeoutMs));
                        return (-1, stdoutTask.Result ?? "", stderrTask.Result ?? "");
                    }

                    // Waiting on both tasks after exit makes sure the trailing output is fully
                    // drained before ExitCode and the text are used.
                    Task.WaitAll(stdoutTask, stderrTask);
                    string stdout = stdoutTask.Result ?? "";
                    string stderr = stderrTask.Result ?? "";
                    Utils.LogManager.Info(String.Format(
                        "[CliConfig] {0} {1} -> exit={2}",
                        exePath, arguments, proc.ExitCode));
                    if (proc.ExitCode != 0)
                        Utils.LogManager.Warn("[CliConfig] stderr: " + stderr);
                    return (proc.ExitCode, stdout, stderr);
                }
            }
            catch (Exception ex)
            {
                Utils.LogManager.Error("[CliConfig] Failed to run " + exePath, ex);
                return (-1, "", ex.Message);
            }
        }

        /// <summary>
        /// Null becomes empty; for example, a 500-character message keeps its first 400 characters
        /// and gains ... at the end.
        /// </summary>
        private static string TrimOutput(string s, int maxLen = 400)
        {
            s = (s ?? "").Trim();
            if (s.Length > maxLen) s = s.Substring(0, maxLen) + "...";
            return s;
        }

        // ── JSON helpers ───────────────────────────────────────────

        /// <summary>
        /// Simple JSONC comment stripper. Handles // line comments and /* */ block comments,
        /// leaving string literals untouched.
        /// </summary>
        public static string StripJsonComments(string s)
        {
            // Simple state-machine JSONC comment stripper.
            // Handles // line comments and /* */ block comments,
            // but preserves both inside "..." string literals.
            var sb = new StringBuilder(s.Length);
            bool inString = false;
            int i = 0;
            int len = s.Length;
            while (i < len)
            {
                char c = s[i];
                if (inString)
                {
                    sb.Append(c);
                    if (c == '\\' && i + 1 < len)
                    {
                        sb.Append(s[i + 1]);
                        i++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    i++;
                    continue;
                }
                // A line comment is removed up to, but not including, its line break, so the line
                // structure is kept.
                if (c == '/' && i + 1 < len && s[i + 1] == '/')
                {
                    while (i < len && s[i] != '\n' && s[i] != '\r') i++;
                    continue;
                }
                if (c == '/' && i + 1 < len && s[i + 1] == '*')
                {
                    // Skips the opening marker, scans to the closing marker and steps past it; an
                    // unterminated block comment drops the rest of the input.
                    i += 2;
                    while (i + 1 < len && !(s[i] == '*' && s[i + 1] == '/')) i++;
                    i += 2;
                    continue;
                }
                if (c == '"') inString = true;
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// The indenter for both opencode registrations, here and in BackendDiscovery: quote
        /// tracking decides whether braces, brackets, commas and colons are reformatted. For {"a":[1,2]} it yields {, then "a": [ on
        /// an indented line, then 1, and 2 on deeper lines, then ] and } closing outward.
        /// </summary>
        internal static string BeautifyJson(string json)
        {
            int indent = 0;
            string result = "";
            bool inString = false;
            bool escaped = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '"' && !escaped)
                    inString = !inString;
                // A backslash inside a string escapes the next character, unless it is itself escaped.
                escaped = inString && c == '\\' && !escaped;
                if (!inString)
                {
                    if (c == '{' || c == '[') { result += c + "\n" + new string(' ', (indent + 1) * 2); indent++; continue; }
                    // The indent is lowered before the newline so that the closing character lines
                    // up with the line that opened it.
                    if (c == '}' || c == ']') { indent--; result += "\n" + new string(' ', indent * 2) + c; continue; }
                    if (c == ',') { result += ",\n" + new string(' ', indent * 2); continue; }
                    if (c == ':') { result += ": "; continue; }
                }
                result += c;
            }
            return result;
        }
    }
}
