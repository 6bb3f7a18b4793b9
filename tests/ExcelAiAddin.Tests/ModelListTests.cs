/*
 * Checks how CliOrchestrator builds the model lists for the opencode, codex and claude backends
 * from config files placed in the isolated test home. Each test writes or deletes files under
 * TestEnvironment.Home, calls a Load...Models method on a fresh orchestrator, and compares the
 * results. Most checks flatten the results into one "provider/id" string with Ids. The opencode
 * test goes through a server that is shut down afterwards.
 */
using System.IO;
using System.Linq;
using ExcelAiAddin.Orchestrator;
using Xunit;

namespace ExcelAiAddin.Tests
{
    public class ModelListTests
    {
        /// <summary>
        /// Runs TestEnvironment's static setup before any orchestrator code, so home-folder lookups
        /// land in the emptied test home.
        /// </summary>
        public ModelListTests() => TestEnvironment.Init();

        /// <summary>
        /// Keeps result order, so a single Equal checks both which models appear and their order,
        /// e.g. "codex/c1,codex/c2".
        /// </summary>
        private static string Ids(System.Collections.Generic.List<Config.ModelInfo> models) =>
            string.Join(",", models.Select(m => m.Provider + "/" + m.ModelId));

        [Fact]
        public void OpenCodeModelsComeFromTheServersConfiguredProviders()
        {
            // The JSON carries a // comment, so the load has to accept JSONC and not just strict
            // JSON.
            TestEnvironment.WriteHomeFile(".config/opencode/opencode.jsonc",
                "{\n  // providers\n  \"provider\": { \"local\": { \"name\": \"Local\", \"models\": { \"m1\": { \"name\": \"Model One\" } } } }\n}");
            try
            {
                // opencode also lists the providers it bundles.
                var models = new CliOrchestrator { Backend = "opencode" }.LoadOpenCodeModels();
                // Picks out the configured provider instead of counting the whole list.
                var local = Assert.Single(models, m => m.Provider == "local");
                Assert.Equal("m1/Model One", local.ModelId + "/" + local.Name);
            }
            finally
            {
                // In finally, so a failed assertion still stops the shared static server before
                // later tests.
                CliOrchestrator.ShutdownServer();
            }
        }

        [Fact]
        public void CodexModelsFollowTheCatalogAndFallBackWithoutOne()
        {
            string codexDir = Path.Combine(TestEnvironment.Home, ".codex");
            // Clears any leftover .codex folder so the first load finds no cache or catalog and
            // uses its fallback list.
            if (Directory.Exists(codexDir)) Directory.Delete(codexDir, true);
            Assert.Contains("codex/gpt-5.1-codex", Ids(new CliOrchestrator().LoadCodexModels()));

            TestEnvironment.WriteHomeFile(".codex/models_cache.json", "{\"models\":[{\"slug\":\"cached\"}]}");
            // Equal, not Contains: once the cache exists, its single entry replaces the fallback
            // list entirely.
            Assert.Equal("codex/cached", Ids(new CliOrchestrator().LoadCodexModels()));

            TestEnvironment.WriteHomeFile(".codex/catalog.json", "{\"models\":[{\"slug\":\"c1\",\"display_name\":\"C One\"},{\"slug\":\"c2\"}]}");
            // The catalog is named by a path relative to .codex, and it takes precedence over the
            // cache file that is still present.
            TestEnvironment.WriteHomeFile(".codex/config.toml", "model = \"c1\"\nmodel_catalog_json = \"catalog.json\"\n");
            var models = new CliOrchestrator().LoadCodexModels();
            Assert.Equal("codex/c1,codex/c2", Ids(models));
            Assert.Equal("C One", models[0].Name);
        }

        [Fact]
        public void ClaudeModelsComeFromTierSettingsAndFallBackWithoutThem()
        {
            string settings = Path.Combine(TestEnvironment.Home, ".claude", "settings.json");
            // File.Delete does not throw on a missing file, so this works on a fresh home.
            File.Delete(settings);
            Assert.Contains("claude/claude-sonnet-4-6", Ids(new CliOrchestrator().LoadClaudeModels()));

            TestEnvironment.WriteHomeFile(".claude/settings.json",
                "{\"env\":{\"ANTHROPIC_DEFAULT_SONNET_MODEL\":\"s1\",\"ANTHROPIC_DEFAULT_HAIKU_MODEL\":\"h1\",\"ANTHROPIC_DEFAULT_HAIKU_MODEL_NAME\":\"Small\"}}");
            var models = new CliOrchestrator().LoadClaudeModels();
            Assert.Equal("claude/s1,claude/h1", Ids(models));
            // The haiku entry's name combines the tier label with the _NAME value.
            Assert.Equal("Haiku (Small)", models[1].Name);
        }
    }
}
