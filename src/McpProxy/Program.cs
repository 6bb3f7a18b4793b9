/*
 * mcp-proxy: the command that each AI CLI launches for the excel-ai tool server. The CLI speaks
 * JSON-RPC over stdio, one message per line; the add-in serves it over HTTP on localhost. The
 * proxy reads the server's URL from the discovery file that BackendDiscovery.WriteConfig writes,
 * posts each input line to {url}/mcp and writes the response body as one output line. A 202
 * answer (a notification) writes nothing. When the server can't be reached, a message that has an
 * id gets a JSON-RPC error with that id. The proxy ends at the end of its input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;

namespace ExcelAiAddin.McpProxy
{
    internal static class Program
    {
        private static readonly string _configFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExcelAiAddin", "mcp-config.json");
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        private static int Main()
        {
            var utf8 = new UTF8Encoding(false);
            var input = new StreamReader(Console.OpenStandardInput(), utf8);
            var output = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true, NewLine = "\n" };

            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string reply = Forward(http, line);
                    if (reply != null) output.WriteLine(reply);
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the line to write, or null when nothing is to be written.
        /// </summary>
        private static string Forward(HttpClient http, string message)
        {
            string url = null;
            try
            {
                url = ReadServerUrl();
                using (var content = new StringContent(message, Encoding.UTF8, "application/json"))
                using (var resp = http.PostAsync(url + "/mcp", content).GetAwaiter().GetResult())
                {
                    if (resp.StatusCode == HttpStatusCode.Accepted) return null;
                    return resp.Content.ReadAsStringAsync().GetAwaiter().GetResult().Trim();
                }
            }
            catch (Exception ex)
            {
                object id = ReadId(message);
                if (id == null) return null;
                return _json.Serialize(new Dictionary<string, object>
                {
                    ["jsonrpc"] = "2.0",
                    ["id"] = id,
                    ["error"] = new { code = -32000, message = "Excel tool server not reachable at " + (url ?? _configFile) + ": " + ex.Message }
                });
            }
        }

        private static string ReadServerUrl()
        {
            var cfg = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(_configFile));
            return cfg["mcpServerUrl"].ToString().TrimEnd('/');
        }

        private static object ReadId(string message)
        {
            try
            {
                var msg = _json.Deserialize<Dictionary<string, object>>(message);
                return msg != null && msg.TryGetValue("id", out var id) ? id : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
