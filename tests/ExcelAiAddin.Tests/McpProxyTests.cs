/*
 * Runs the built mcp-proxy.exe under mono the way a CLI does, feeding JSON-RPC lines on standard
 * input and collecting standard output. WriteConfig first publishes the port the proxy should
 * reach. Notifications produce no output line, so each run expects exactly one reply.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ExcelAiAddin.Config;
using Xunit;

namespace ExcelAiAddin.Tests
{
    public class McpProxyTests : IClassFixture<McpServerFixture>
    {
        private readonly McpServerFixture _f;

        public McpProxyTests(McpServerFixture fixture) => _f = fixture;

        /// <summary>Runs mcp-proxy the way a CLI does: messages on its input, replies read from its output.</summary>
        private static List<string> RunProxy(params string[] lines)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "mcp-proxy.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var proc = Process.Start(psi))
            {
                foreach (var line in lines) proc.StandardInput.WriteLine(line);
                // Closing input tells the proxy the messages are over so it can exit. Reading
                // until null waits for its output to close, and then it has 10 seconds to exit.
                proc.StandardInput.Close();
                var output = new List<string>();
                string reply;
                while ((reply = proc.StandardOutput.ReadLine()) != null) output.Add(reply);
                Assert.True(proc.WaitForExit(10000));
                return output;
            }
        }

        [Fact]
        public void ProxyBridgesStdioToThePublishedServer()
        {
            BackendDiscovery.WriteConfig(_f.Port);
            var output = RunProxy(
                "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
                "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"tools/list\"}");
            var reply = Assert.Single(output);
            Assert.Contains("\"id\":7", reply);
            Assert.Contains("read_range", reply);
        }

        [Fact]
        public void UnreachableServerAnswersRequestsWithAnErrorAndNotificationsWithNothing()
        {
            // FreePort returns a port that was just released, so nothing should be listening on
            // it. The request must still get a reply with its own id "x" and an error, while the
            // notification yields nothing.
            BackendDiscovery.WriteConfig(McpServerFixture.FreePort());
            var output = RunProxy(
                "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
                "{\"jsonrpc\":\"2.0\",\"id\":\"x\",\"method\":\"tools/list\"}");
            var reply = Assert.Single(output);
            Assert.Contains("\"id\":\"x\"", reply);
            Assert.Contains("\"error\"", reply);
        }
    }
}
