/*
 * Runs a JSON HTTP endpoint on localhost: GET requests get a ping or status reply, and POST bodies
 * sent to /mcp go to ToolHandlers, whose result is written back. Start opens the listener and
 * starts ListenLoop on a background task. Each request is handled in full before the next is
 * accepted. Stop cancels the token before stopping the listener, so the listener error that ends
 * the pending wait is treated as shutdown rather than logged. When the port is taken, a ping to it
 * tells another instance of this add-in apart from an unknown process.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ExcelAiAddin.Utils;

namespace ExcelAiAddin.Mcp
{
    /// <summary>
    /// Excel MCP Server - HttpListener on localhost:port
    /// Supports JSON-RPC 2.0 over HTTP POST
    /// </summary>
    public class ExcelMcpServer
    {
        private readonly int _port;
        private HttpListener _listener;
        private CancellationTokenSource _cts;
        private ToolHandlers _toolHandlers;

        public ExcelMcpServer(int port)
        {
            _port = port;
            _toolHandlers = new ToolHandlers();
        }

        public bool Start()
        {
            try
            {
                _cts = new CancellationTokenSource();
                _listener = new HttpListener();
                // The host part is localhost, so the listener only matches requests sent to that
                // host name on the given port.
                _listener.Prefixes.Add($"http://localhost:{_port}/");
                _listener.Start();

                LogManager.Info($"MCP Server listening on http://localhost:{_port}/");

                // The task is not awaited, so Start returns true as soon as the listener is open.
                Task.Run(() => ListenLoop(_cts.Token));

                return true;
            }
            catch (HttpListenerException)
            {
                // Port occupied — check if it's another Excel instance with same add-in
                if (PingServer())
                {
                    LogManager.Info(string.Format("MCP Server port {0} occupied by another Excel instance, skipping", _port));
                    return false;
                }
                else
                {
                    LogManager.Error(string.Format("MCP Server port {0} occupied by unknown process", _port), null);
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("MCP Server start failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Check if another Excel instance's MCP server is on this port
        /// </summary>
        private bool PingServer()
        {
            try
            {
                // Any failure, including the 2000 ms timeout or a non-success status, ends in the
                // catch and counts as a foreign process.
                var req = WebRequest.Create($"http://localhost:{_port}/mcp/ping") as HttpWebRequest;
                req.Timeout = 2000;
                using (var resp = req.GetResponse())
                using (var reader = new System.IO.StreamReader(resp.GetResponseStream()))
                {
                    var text = reader.ReadToEnd();
                    // This matches the product field of the pong reply built in ProcessRequest,
                    // which identifies a server of this add-in.
                    return text.Contains("ExcelAiAddin");
                }
            }
            catch
            {
                return false;
            }
        }

        public void Stop()
        {
            LogManager.Info("MCP Server stopping");
            // Cancelling first matters: ListenLoop's exit filter checks the token when the stopped
            // listener ends GetContextAsync.
            _cts?.Cancel();
            _listener?.Stop();
            _listener?.Close();
        }

        private async Task ListenLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // ProcessRequest runs synchronously after each await, so a slow tool call
                    // delays every later request, including pings.
                    var context = await _listener.GetContextAsync();
                    ProcessRequest(context);
                }
                catch (HttpListenerException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    LogManager.Error("MCP Server listen error", ex);
                }
            }
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = context.Request;

                // Handle ping
                if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/mcp/ping")
                {
                    // The ping reply is matched by path and method only, so another instance's
                    // PingServer call gets it here.
                    var pong = "{\"status\":\"pong\",\"product\":\"ExcelAiAddin\"}";
                    WriteJsonResponse(response, 200, pong);
                    return;
                }

                if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/")
                {
                    WriteJsonResponse(response, 200, "{\"status\":\"Excel MCP Server running\"}");
                    return;
                }

                if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/mcp")
                {
                    // Browsers send an Origin header with a web page's requests; mcp-proxy sends
                    // none, so a page open in the user's browser cannot call the tools.
                    if (request.Headers["Origin"] != null)
                    {
                        // Rejected requests are never read or passed to the tool handlers.
                        WriteJsonResponse(response, 403, "{\"error\":\"Forbidden\"}");
                        return;
                    }

                    string body;
                    using (var reader = new System.IO.StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }

                    // A null result gets status 202 and an empty body instead of a JSON reply.
                    var jsonResponse = _toolHandlers.HandleRequest(body);

                    if (jsonResponse != null)
                    {
                        var responseJson = jsonResponse.ToJson();
                        WriteJsonResponse(response, 200, responseJson);
                    }
                    else
                    {
                        response.StatusCode = 202;
                        response.OutputStream.Close();
                    }
                    return;
                }

                WriteJsonResponse(response, 404, "{\"error\":\"Not found\"}");
            }
            catch (Exception ex)
            {
                LogManager.Error("MCP Server request handling error", ex);
                // The inner try covers a response that is already closed or half written, where a
                // second write would throw again.
                try
                {
                    WriteJsonResponse(response, 500,
                        "{\"jsonrpc\":\"2.0\",\"error\":{\"code\":-32603,\"message\":\"Internal error\"}}");
                }
                catch { }
            }
        }

        private void WriteJsonResponse(HttpListenerResponse response, int statusCode, string body)
        {
            response.StatusCode = statusCode;
            response.ContentType = "application/json";

            var bytes = Encoding.UTF8.GetBytes(body);
            // The length is set from the UTF-8 byte count, not the string length, before anything
            // is written.
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }
    }
}
