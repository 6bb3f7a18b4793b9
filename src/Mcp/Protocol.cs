/*
 * JSON-RPC 2.0 message classes and the MCP result shapes that ToolHandlers builds, with the one
 * serializer both directions share. Property names are lower-case because the serializer writes
 * them as they are spelled, and they are the names the protocol uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace ExcelAiAddin.Mcp
{
    public class JsonRpcRequest
    {
        public string jsonrpc { get; set; }
        /// <summary>A number or a string; null for a notification.</summary>
        public object id { get; set; }
        public string method { get; set; }
        public Dictionary<string, object> @params { get; set; }
    }

    public class JsonRpcResponse
    {
        public object id { get; set; }
        public object result { get; set; }
        public object error { get; set; }

        public static JsonRpcResponse Success(object id, object result)
        {
            return new JsonRpcResponse { id = id, result = result };
        }

        public static JsonRpcResponse Fail(object id, int code, string message)
        {
            return new JsonRpcResponse { id = id, error = new { code, message } };
        }

        /// <summary>
        /// A response carries either result or error, never both; the id is always written, as
        /// null when the request's id could not be read.
        /// </summary>
        public string ToJson()
        {
            var message = new Dictionary<string, object> { ["jsonrpc"] = "2.0", ["id"] = id };
            if (error != null)
                message["error"] = error;
            else
                message["result"] = result;
            return Protocol.Serializer.Serialize(message);
        }
    }

    public class McpTool
    {
        public string name { get; set; }
        public string description { get; set; }
        public object inputSchema { get; set; }
    }

    public class McpToolResult
    {
        public List<McpContent> content { get; set; }
    }

    /// <summary>
    /// type "text" uses text; type "image" uses data (base64) and mimeType.
    /// </summary>
    public class McpContent
    {
        public string type { get; set; }
        public string text { get; set; }
        public string data { get; set; }
        public string mimeType { get; set; }
    }

    public static class Protocol
    {
        /// <summary>
        /// The length limit is lifted so that get_range_image's base64 payload fits.
        /// </summary>
        public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Throws on text that is not a JSON-RPC object; JSON null gives null.
        /// </summary>
        public static JsonRpcRequest ParseRequest(string json)
        {
            return Serializer.Deserialize<JsonRpcRequest>(json);
        }

        /// <summary>
        /// True only when the key is present and its value is a T. For a numeric T any JSON number
        /// is converted, e.g. 120.0 gives 120 for an int; a number that does not fit gives false.
        /// </summary>
        public static bool TryGetParam<T>(Dictionary<string, object> args, string key, out T value)
        {
            value = default(T);
            if (args == null || !args.TryGetValue(key, out var raw) || raw == null)
                return false;
            if (raw is T typed)
            {
                value = typed;
                return true;
            }
            if (IsNumeric(raw.GetType()) && IsNumeric(typeof(T)))
            {
                try
                {
                    value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                    return true;
                }
                catch (OverflowException) { }
            }
            return false;
        }

        private static bool IsNumeric(Type type)
        {
            var code = Type.GetTypeCode(type);
            return code >= TypeCode.SByte && code <= TypeCode.Decimal;
        }
    }
}
