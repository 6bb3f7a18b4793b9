/*
 * Publishes the local tool server address and registers the server in the opencode user
 * configuration. WriteConfig stores a one-line JSON file holding the localhost URL for the given
 * port under the roaming application data folder. RegisterWithOpenCode builds an entry that
 * launches the proxy executable. It either merges that entry under mcp into an existing
 * opencode.jsonc, keeping the other servers there, or writes it as a fresh file, and reformats
 * the result through CliConfig.BeautifyJson. Both methods log and swallow every exception, so
 * callers never see a failure.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace ExcelAiAddin.Config
{
    /// <summary>
    /// Writes MCP and opencode config so that external backends (opencode, Codex, Claude Code)
    /// can discover the localhost MCP server port.
    ///
    /// The opencode config key is "excel-ai" — this must match the tool name prefix
    /// that external backends use to route tool_use events (e.g. mcp__excel-ai__read_cell).
    /// </summary>
    public static class BackendDiscovery
    {
        /// <summary>
        /// Paths are resolved once, at type load, from the current user's folders; the discovery
        /// file lives under roaming data, while the proxy path below uses local data.
        /// </summary>
        private static readonly string _configDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExcelAiAddin");
        private static readonly string _configFile = Path.Combine(_configDir, "mcp-config.json");
        private static readonly string _opencodeConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "opencode");
        private static readonly string _opencodeConfigFile = Path.Combine(_opencodeConfigDir, "opencode.jsonc");

        /// <summary>
        /// Held across the whole read-merge-write of opencode.jsonc so that two registrations
        /// running through this class cannot interleave.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Write the MCP server URL to mcp-config.json.
        /// External backends (opencode, Codex, Claude Code) read this to connect.
        /// </summary>
        public static void WriteConfig(int port)
        {
            try
            {
                Directory.CreateDirectory(_configDir);
                var json = $"{{\"mcpServerUrl\":\"http://localhost:{port}\"}}";
                File.WriteAllText(_configFile, json);
            }
            catch (Exception ex)
            {
                Utils.LogManager.Error("Failed to write MCP config", ex);
            }
        }

        /// <summary>
        /// Register the Excel MCP server in ~/.config/opencode/opencode.jsonc so the
        /// opencode backend picks it up automatically.
        ///
        /// IMPORTANT: The key here ("excel-ai") MUST match the tool name prefix
        /// used for this server's tools (mcp__excel-ai__*).
        /// </summary>
        public static void RegisterWithOpenCode(int port)
        {
            try
            {
                // Registration is skipped rather than forced when the opencode config folder is
                // absent, so this method never creates that directory.
                if (!Directory.Exists(_opencodeConfigDir))
                {
                    Utils.LogManager.Info("opencode config directory not found, skipping MCP registration");
                    return;
                }

                lock (_lock)
                {
                    // Build standalone MCP config (used if opencode.jsonc doesn't exist)
                    string mcpProxyPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ExcelAiAddin", "mcp-proxy.exe");
                    // The anonymous type needs a valid C# identifier, so the key is spelled
                    // excel_ai here and renamed to the hyphenated form after serialization.
                    var mcpConfig = new
                    {
                        mcp = new
                        {
                            excel_ai = new
                            {
                                type = "local",
                                command = new string[] { mcpProxyPath },
                                timeout = 10000
                            }
                        }
                    };
                    var ser = new JavaScriptSerializer();
                    string mcpJson = ser.Serialize(mcpConfig);
                    mcpJson = mcpJson.Replace("\"excel_ai\"", "\"excel-ai\""); // underscore->hyphen for opencode
                    mcpJson = CliConfig.BeautifyJson(mcpJson);

                    // Merge into existing opencode.jsonc if present
                    string existingContent = "";
                    bool fileExists = false;
                    if (File.Exists(_opencodeConfigFile))
                    {
                        existingContent = File.ReadAllText(_opencodeConfigFile).Trim();
                        // Trim runs first, so an empty or whitespace-only file counts as absent,
                        // and so does a file holding a single character.
                        if (existingContent.Length > 1)
                            fileExists = true;
                    }

                    string result;
                    // Content that does not start with a brace falls through, and the file is
                    // overwritten with the standalone config.
                    if (fileExists && existingContent.StartsWith("{"))
                    {
                        // Parse existing config and set "mcp" key (preserves other top-level keys)
                        var existing = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(existingContent);
                        // Round-tripping through the serializer turns the anonymous object into
                        // the same dictionary shape the deserializer produces. Only the excel-ai
                        // entry under mcp is set, so the user's other servers are kept. If the
                        // existing text does not parse, the exception jumps to the catch and the
                        // file is left unwritten.
                        var mcp = existing.TryGetValue("mcp", out var existingMcp) && existingMcp is System.Collections.Generic.Dictionary<string, object> mcpDict
                            ? mcpDict : new System.Collections.Generic.Dictionary<string, object>();
                        mcp["excel-ai"] = ser.Deserialize<object>(ser.Serialize(mcpConfig.mcp.excel_ai));
                        existing["mcp"] = mcp;
                        result = ser.Serialize(existing);
                        result = result.Replace("\"excel_ai\"", "\"excel-ai\""); // underscore->hyphen for opencode
                        result = CliConfig.BeautifyJson(result);
                    }
                    else
                    {
                        result = mcpJson;
                    }

                    File.WriteAllText(_opencodeConfigFile, result);
                    Utils.LogManager.Info("Excel MCP server registered in opencode config");
                }
            }
            catch (Exception ex)
            {
                Utils.LogManager.Error("Failed to register MCP server with opencode", ex);
            }
        }
    }
}
