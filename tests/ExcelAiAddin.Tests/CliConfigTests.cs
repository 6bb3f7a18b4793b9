/*
 * Drives CliConfig for each listed CLI. Registration happens in one of two ways: merging into a
 * JSON-with-comments file, or running the CLI found on PATH. Each test then checks
 * IsMcpRegistered, or checks that the chosen CLI and per-backend models are saved.
 * CliConfig.Current is static, so every test sets it before calling, and TestEnvironment.Init runs
 * before each one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using ExcelAiAddin.Config;
using Xunit;

namespace ExcelAiAddin.Tests
{
    public class CliConfigTests
    {
        /// <summary>
        /// The space in this path lets the assertions show that it stays one command element
        /// instead of being split.
        /// </summary>
        private const string Proxy = "/opt/excel ai/mcp-proxy.exe";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public CliConfigTests() => TestEnvironment.Init();

        /// <summary>
        /// Array.Find yields null for a name that is not in AvailableClis.
        /// </summary>
        private static CliInfo Cli(string name) => Array.Find(CliConfig.AvailableClis, c => c.Name == name);

        [Fact]
        public void RegisterMcpMergesIntoOpenCodeConfigWithComments()
        {
            string path = TestEnvironment.WriteHomeFile(".config/opencode/opencode.jsonc",
                "{\n  \"dir\": \"C:\\\\data\\\\\",\n  // the user's model\n  \"model\": \"local:m1\",\n  /* other servers */\n  \"mcp\": { \"other\": { \"type\": \"remote\" } }\n}");
            CliConfig.Current = Cli("opencode");

            CliConfig.RegisterMcpWithCurrentCli(52000, Proxy);

            Assert.True(CliConfig.IsMcpRegistered());
            var cfg = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            Assert.Equal("C:\\data\\", cfg["dir"]);
            Assert.Equal("local:m1", cfg["model"]);
            var mcp = (Dictionary<string, object>)cfg["mcp"];
            Assert.True(mcp.ContainsKey("other"));
            // The command must be exactly one element, the proxy path with its space intact.
            Assert.Equal(new object[] { Proxy }, ((System.Collections.ArrayList)((Dictionary<string, object>)mcp["excel-ai"])["command"]).ToArray());
        }

        [Fact]
        public void RegisterMcpLeavesAnOpenCodeConfigThatDoesNotParse()
        {
            // The trailing comma makes this invalid JSON. Registering must throw and leave the
            // file's text exactly as it was.
            string path = TestEnvironment.WriteHomeFile(".config/opencode/opencode.jsonc", "{ \"model\": \"local/m1\", }");
            CliConfig.Current = Cli("opencode");

            Assert.ThrowsAny<Exception>(() => CliConfig.RegisterMcpWithCurrentCli(52000, Proxy));

            Assert.Equal("{ \"model\": \"local/m1\", }", File.ReadAllText(path));
        }

        [Theory]
        [InlineData("claude")]
        [InlineData("codex")]
        public void RegisterMcpRunsTheCliAndIsThenRegistered(string name)
        {
            // Deleting the CLI's MCP config first makes the false-then-true check show that this
            // call did the registering.
            File.Delete(Cli(name).McpConfigPath);
            CliConfig.Current = Cli(name);
            Assert.False(CliConfig.IsMcpRegistered());

            CliConfig.RegisterMcpWithCurrentCli(52000, Proxy);

            Assert.True(CliConfig.IsMcpRegistered());
            Assert.Contains(Proxy, File.ReadAllText(Cli(name).McpConfigPath));
        }

        [Fact]
        public void RegisterMcpThrowsWhenTheCliCannotBeRun()
        {
            CliConfig.Current = Cli("codex");
            // With PATH pointing nowhere the CLI cannot start, so the call must throw. The finally
            // block restores the PATH that later tests need to find the CLIs.
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            try
            {
                Assert.ThrowsAny<Exception>(() => CliConfig.RegisterMcpWithCurrentCli(52000, Proxy));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", TestEnvironment.PathWithClis);
            }
        }

        [Fact]
        public void ChosenCliAndModelsPerBackendAreSavedInCliConfigJson()
        {
            CliConfig.Current = Cli("codex");
            // Models are stored under the two names joined by a dot, for example codex.codex.
            // GetSavedModelEntry renders a saved model as name=model and returns an empty string
            // for a CLI with none.
            CliConfig.SetModel("codex", "codex", "o4-mini");
            CliConfig.SetModel("claude", "claude", "claude-haiku-4-5");

            // The chosen CLI and all models are written together to cli-config.json under the data
            // home.
            var saved = Json.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(Path.Combine(TestEnvironment.DataHome, "ExcelAiAddin", "cli-config.json")));
            Assert.Equal("codex", saved["cli"]);
            Assert.Equal("o4-mini", ((Dictionary<string, object>)saved["models"])["codex.codex"]);
            Assert.Equal("codex=o4-mini", CliConfig.GetSavedModelEntry("codex"));
            Assert.Equal("claude=claude-haiku-4-5", CliConfig.GetSavedModelEntry("claude"));
            Assert.Equal("", CliConfig.GetSavedModelEntry("opencode"));
        }
    }
}
