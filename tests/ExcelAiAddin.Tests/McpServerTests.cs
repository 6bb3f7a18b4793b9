/*
 * Starts one ExcelMcpServer on a free loopback port and sends it JSON-RPC by HTTP POST to /mcp.
 * The tests cover tool listing and dispatch, the standard error codes, notifications, initialize,
 * refusal of posts from web pages and unknown paths. Protocol.TryGetParam is also checked directly
 * on deserialized arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using ExcelAiAddin.Mcp;
using Xunit;

namespace ExcelAiAddin.Tests
{
    /// <summary>
    /// xUnit creates this once for each test class that declares it and disposes it afterwards, so
    /// the server and HttpClient are shared by that class's tests.
    /// </summary>
    public sealed class McpServerFixture : IDisposable
    {
        public readonly int Port;
        public readonly ExcelMcpServer Server;
        public readonly HttpClient Http = new HttpClient();

        public McpServerFixture()
        {
            TestEnvironment.Init();
            Port = FreePort();
            Server = new ExcelMcpServer(Port);
            Assert.True(Server.Start());
        }

        public static int FreePort()
        {
            // Binding port 0 lets the operating system pick a free port. Stopping the listener
            // releases it for the server, or leaves it unused for the unreachable-server proxy
            // test.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// .Result blocks on the request, so the tests stay synchronous.
        /// </summary>
        public HttpResponseMessage Post(string body) =>
            Http.PostAsync($"http://localhost:{Port}/mcp", new StringContent(body, Encoding.UTF8, "application/json")).Result;

        public Dictionary<string, object> Call(string body) =>
            new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Post(body).Content.ReadAsStringAsync().Result);

        public void Dispose()
        {
            Server.Stop();
            Http.Dispose();
        }
    }

    public class McpServerTests : IClassFixture<McpServerFixture>
    {
        private readonly McpServerFixture _f;

        public McpServerTests(McpServerFixture fixture) => _f = fixture;

        /// <summary>
        /// Reads error.code from a JSON-RPC error reply.
        /// </summary>
        private static object ErrorCode(Dictionary<string, object> resp) => ((Dictionary<string, object>)resp["error"])["code"];

        [Fact]
        public void ToolsListOverHttpNamesEveryToolAndEachIsCallable()
        {
            var resp = _f.Call("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}");
            Assert.Equal(1, resp["id"]);
            var tools = ((Dictionary<string, object>)resp["result"])["tools"] as System.Collections.ArrayList;
            var names = tools.Cast<Dictionary<string, object>>().Select(t => (string)t["name"]).ToList();
            // Each of the 20 listed tools is then called with empty arguments. An argument error
            // is allowed, but not "Tool not found", which shows that every listed name dispatches.
            Assert.Equal(20, names.Count);
            Assert.Contains("read_range", names);
            Assert.Contains("create_bubble_chart", names);

            foreach (var name in names)
            {
                var call = _f.Call("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"" + name + "\",\"arguments\":{}}}");
                if (call.TryGetValue("error", out var error))
                    Assert.DoesNotContain("Tool not found", (string)((Dictionary<string, object>)error)["message"]);
            }
        }

        [Fact]
        public void PingAnswersWithTheProductName()
        {
            var text = _f.Http.GetStringAsync($"http://localhost:{_f.Port}/mcp/ping").Result;
            Assert.Contains("ExcelAiAddin", text);
        }

        /// <summary>
        /// The codes follow JSON-RPC 2.0: -32700 for unparsable text, -32600 for a request with no
        /// method, and -32601 for an unknown method or tool name. -32602 is for read_range missing
        /// its range or getting a number for it.
        /// </summary>
        [Theory]
        [InlineData("{not json", -32700)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":3}", -32600)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"resources/list\"}", -32601)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"no_such_tool\"}}", -32601)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"read_range\",\"arguments\":{}}}", -32602)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"read_range\",\"arguments\":{\"range\":5}}}", -32602)]
        public void BadRequestsGetTheirJsonRpcErrorCode(string body, int code)
        {
            Assert.Equal(code, ErrorCode(_f.Call(body)));
        }

        [Fact]
        public void NotificationGets202AndNoBody()
        {
            // A message without an id is a notification, so the server answers 202 Accepted with
            // an empty body.
            var resp = _f.Post("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            Assert.Equal(HttpStatusCode.Accepted, resp.StatusCode);
            Assert.Equal("", resp.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void InitializeEchoesTheClientsProtocolVersion()
        {
            // Both the string id "a" and the client's protocolVersion must come back unchanged.
            var resp = _f.Call("{\"jsonrpc\":\"2.0\",\"id\":\"a\",\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\"}}");
            Assert.Equal("a", resp["id"]);
            Assert.Equal("2025-06-18", ((Dictionary<string, object>)resp["result"])["protocolVersion"]);
        }

        [Fact]
        public void ToolArgumentsConvertAnyJsonNumberButNoOtherType()
        {
            // 120.0 converts to the int 120, but 1e12 is beyond int's range and fails. The string
            // "true" is not accepted as a bool, and a missing key fails too.
            var args = Protocol.Serializer.Deserialize<Dictionary<string, object>>(
                "{\"width\": 120.0, \"left\": 1e12, \"stacked\": \"true\"}");
            Assert.True(Protocol.TryGetParam<int>(args, "width", out var width));
            Assert.Equal(120, width);
            Assert.False(Protocol.TryGetParam<int>(args, "left", out _));
            Assert.False(Protocol.TryGetParam<bool>(args, "stacked", out _));
            Assert.False(Protocol.TryGetParam<int>(args, "height", out _));
        }

        [Fact]
        public void PostFromAWebPageIsRefused()
        {
            // A text/plain body with an Origin header is what a web page can send cross-site
            // without a preflight, and the server must answer 403.
            var req = new HttpRequestMessage(HttpMethod.Post, $"http://localhost:{_f.Port}/mcp")
            {
                Content = new StringContent("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}", Encoding.UTF8, "text/plain")
            };
            req.Headers.Add("Origin", "https://example.com");
            Assert.Equal(HttpStatusCode.Forbidden, _f.Http.SendAsync(req).Result.StatusCode);
        }

        [Fact]
        public void UnknownPathGets404()
        {
            // Paths other than /mcp and /mcp/ping get 404.
            var resp = _f.Http.GetAsync($"http://localhost:{_f.Port}/nothing").Result;
            Assert.Equal(HttpStatusCode.NotFound, resp.StatusCode);
        }
    }
}
