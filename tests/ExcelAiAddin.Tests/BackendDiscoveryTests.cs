/*
 * Checks the two ways the add-in publishes its local server's port: a JSON file under the test
 * config home that holds the server URL, and an entry merged into the opencode user config,
 * written only when that config folder exists.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using ExcelAiAddin.Config;
using Xunit;

namespace ExcelAiAddin.Tests
{
    public class BackendDiscoveryTests
    {
        /// <summary>
        /// This folder's presence decides whether RegisterWithOpenCode writes anything at all.
        /// </summary>
        private readonly string _opencodeDir = Path.Combine(TestEnvironment.Home, ".config", "opencode");

        public BackendDiscoveryTests() => TestEnvironment.Init();

        [Fact]
        public void WriteConfigPublishesTheServerUrl()
        {
            BackendDiscovery.WriteConfig(52345);
            string json = File.ReadAllText(Path.Combine(TestEnvironment.ConfigHome, "ExcelAiAddin", "mcp-config.json"));
            Assert.Equal("http://localhost:52345", new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json)["mcpServerUrl"]);
        }

        [Fact]
        public void RegisterWithOpenCodeSkipsWithoutAnOpenCodeFolder()
        {
            // Deleting the folder first keeps the skip case valid even after the merge test has
            // created it.
            if (Directory.Exists(_opencodeDir)) Directory.Delete(_opencodeDir, true);
            BackendDiscovery.RegisterWithOpenCode(52000);
            Assert.False(Directory.Exists(_opencodeDir));
        }

        [Fact]
        public void RegisterWithOpenCodeMergesIntoTheUsersConfig()
        {
            // The dir value is C:\data\ with a trailing backslash, so reading it back checks that
            // escaping survives the rewrite, and the other mcp entry must stay beside the new one.
            string path = TestEnvironment.WriteHomeFile(".config/opencode/opencode.jsonc",
                "{\"dir\": \"C:\\\\data\\\\\", \"model\": \"local:m1\", \"mcp\": {\"other\": {\"type\": \"remote\"}}}");
            BackendDiscovery.RegisterWithOpenCode(52000);

            var cfg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            Assert.Equal("C:\\data\\", cfg["dir"]);
            Assert.Equal("local:m1", cfg["model"]);
            Assert.True(((Dictionary<string, object>)cfg["mcp"]).ContainsKey("other"));
            var entry = (Dictionary<string, object>)((Dictionary<string, object>)cfg["mcp"])["excel-ai"];
            Assert.Equal("local", entry["type"]);
            // JavaScriptSerializer returns JSON arrays as ArrayList, and the command's first
            // element must name the proxy executable.
            Assert.EndsWith("mcp-proxy.exe", (string)((System.Collections.ArrayList)entry["command"])[0]);
        }
    }
}
