using System.IO;
using ExcelAiAddin.Orchestrator;
using Xunit;

namespace ExcelAiAddin.Tests
{
    public class CodexServerTests
    {
        public CodexServerTests() => TestEnvironment.Init();

        [Fact]
        public void CodexAppServerStartsAndOpensAThread()
        {
            // The native binary goes where the add-in looks for codex.exe first, so that
            // ShutdownServer stops the server itself and not only npm's node launcher.
            string npmCodex = Path.Combine(Path.GetDirectoryName(TestEnvironment.PathWithClis.Split(Path.PathSeparator)[0]), "@openai");
            string exe = Path.Combine(TestEnvironment.DataHome, "OpenAI", "Codex", "bin", "codex.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            // Another test's model catalog would not load as codex's own configuration.
            if (Directory.Exists(Path.Combine(TestEnvironment.Home, ".codex")))
                Directory.Delete(Path.Combine(TestEnvironment.Home, ".codex"), true);
            System.Diagnostics.Process.Start("ln", $"-s \"{Directory.GetFiles(npmCodex, "codex", SearchOption.AllDirectories)[0]}\" \"{exe}\"").WaitForExit();
            try
            {
                new CliOrchestrator { Backend = "codex" }.EnsureServerRunning();
            }
            finally
            {
                CliOrchestrator.ShutdownServer();
                // Left in place, the link would be the codex that CliConfig finds in other tests.
                File.Delete(exe);
            }
        }
    }
}
