/*
 * Turns JSON-RPC request text into responses for an assistant that works on the workbook.
 * HandleRequest parses the text and answers the handshake and the tool listing itself. It sends
 * tool calls through a name-to-handler table built in the constructor. Each handler checks and
 * converts its arguments, calls ExcelReader, ExcelWriter or UndoManager, and wraps the returned
 * data or status string as text or image content. Handlers leave the response id null, and
 * HandleRequest stamps the request's id onto whatever a handler returns. GetToolsList publishes
 * the schemas separately, so a tool name has to appear both there and in the table to be both
 * advertised and callable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ExcelAiAddin.Interop;
using ExcelAiAddin.Utils;

namespace ExcelAiAddin.Mcp
{
    /// <summary>
    /// Routes protocol requests to workbook operations; the only per-instance state is the dispatch
    /// table, which never changes after construction.
    /// </summary>
    public class ToolHandlers
    {
        /// <summary>
        /// Maps each tool name sent in a tools/call request to the handler that runs it; an exact,
        /// case-sensitive key match is needed, and any name not in this table is answered with a
        /// "Tool not found" error.
        /// </summary>
        private readonly Dictionary<string, Func<Dictionary<string, object>, JsonRpcResponse>> _tools;

        /// <summary>
        /// Fills the dispatch table once; every handler is an instance method bound here, so adding
        /// a tool means adding an entry here as well as a schema in GetToolsList.
        /// </summary>
        public ToolHandlers()
        {
            _tools = new Dictionary<string, Func<Dictionary<string, object>, JsonRpcResponse>>
            {
                {"read_range", HandleReadRange},
                {"write_range", HandleWriteRange},
                {"get_formats", HandleGetFormats},
                {"apply_format", HandleApplyFormat},
                {"get_formulas", HandleGetFormulas},
                {"execute_actions", HandleExecuteActions},
                {"undo", HandleUndo},
                {"get_range_image", HandleGetRangeImage},
                {"create_bar_chart", HandleCreateBarChart},
                {"create_line_chart", HandleCreateLineChart},
                {"create_pie_chart", HandleCreatePieChart},
                {"create_scatter_chart", HandleCreateScatterChart},
                {"create_area_chart", HandleCreateAreaChart},
                {"create_doughnut_chart", HandleCreateDoughnutChart},
                {"create_radar_chart", HandleCreateRadarChart},
                {"create_bubble_chart", HandleCreateBubbleChart},
                {"insert_shape", HandleInsertShape},
                {"insert_hyperlink", HandleInsertHyperlink},
                {"add_comment", HandleAddComment},
                {"clear_comments", HandleClearComments}
            };
        }

        /// <summary>
        /// Builds the tool descriptions returned for tools/list; each call creates a fresh list of
        /// McpTool objects whose inputSchema values are anonymous objects that the serializer turns
        /// into JSON Schema fragments.
        /// </summary>
        public List<McpTool> GetToolsList()
        {
            // The order here differs from the dispatch table and only affects the order the client
            // sees; a name listed here but missing from _tools would be advertised yet fail with
            // "Tool not found".
            var toolsList = new List<McpTool>
            {
                new McpTool
                {
                    // The "required" arrays are advisory to the client only; each handler does its
                    // own checks, and several chart handlers check nothing. The @ prefix lets the
                    // C# keyword "default" serve as a property name.
                    name = "read_range",
                    description = "Read values from a specified range in Excel",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string", description = "Range address (e.g. A1:B10)" },
                            includeFormulas = new { type = "boolean", @default = false },
                            includeStyles = new { type = "boolean", @default = false }
                        },
                        required = new[] { "range" }
                    }
                },
                new McpTool
                {
                    name = "write_range",
                    description = "Write values or formulas to a specified range in Excel",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string", description = "Range address" },
                            values = new { type = "array", items = new { type = "array", items = new { type = "string" } }, description = "2D array of values or formulas (prefix with =) to write" },
                            asFormula = new { type = "boolean", description = "If true, write as formulas instead of values (default false)" }
                        },
                        required = new[] { "range", "values" }
                    }
                },
                new McpTool
                {
                    name = "get_formats",
                    description = "Get format/style information from a range",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string", description = "Range address" }
                        },
                        required = new[] { "range" }
                    }
                },
                new McpTool
                {
                    name = "apply_format",
                    description = "Apply format/style to a range. Supports font, fill, alignment, border, column width, row height, etc.",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string", description = "Range address (e.g. A1:B10 or Sheet1!A1:B10)" },
                            format = new
                            {
                                type = "object",
                                description = "Formatting properties to apply",
                                properties = new
                                {
                                    fontName = new { type = "string", description = "Font family name e.g. Arial" },
                                    fontBold = new { type = "boolean" },
                                    fontItalic = new { type = "boolean" },
                                    fontSize = new { type = "number" },
                                    fontColor = new { type = "string", description = "Font color as hex #RRGGBB" },
                                    fontUnderline = new { type = "string", description = "single, double, or none" },
                                    fontStrikethrough = new { type = "boolean" },
                                    fillColor = new { type = "string", description = "Background color as hex #RRGGBB" },
                                    fillPattern = new { type = "string", description = "solid, none, gray50%, gray25%" },
                                    horizontalAlignment = new { type = "string", description = "left, center, right, fill, justify" },
                                    verticalAlignment = new { type = "string", description = "top, middle, bottom, justify" },
                                    wrapText = new { type = "boolean" },
                                    indentLevel = new { type = "number" },
                                    numberFormat = new { type = "string", description = "Excel number format string e.g. #,##0.00" },
                                    columnWidth = new { type = "number" },
                                    rowHeight = new { type = "number" },
                                    border = new { type = "object", description = "Border settings applied to all edges",
                                        properties = new {
                                            lineStyle = new { type = "string", description = "continuous, dash, dot, dashdot, none" },
                                            weight = new { type = "number", description = "Border weight 1-3" },
                                            color = new { type = "string", description = "Border color as hex #RRGGBB" }
                                        }
                                    }
                                }
                            }
                        },
                        required = new[] { "range", "format" }
                    }
                },
                new McpTool
                {
                    name = "get_formulas",
                    description = "Get formulas from a range",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string" }
                        },
                        required = new[] { "range" }
                    }
                },
                new McpTool
                {
                    name = "create_bar_chart",
                    description = "Create a clustered or stacked bar/column chart",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string", description = "Data range (e.g. A1:B10)" },
                            title = new { type = "string" },
                            stacked = new { type = "boolean", description = "stacked (default false)" },
                            horizontal = new { type = "boolean", description = "horizontal bar (default false = vertical column)" },
                            left = new { type = "number" }, top = new { type = "number" },
                            width = new { type = "number", description = "default 400" }, height = new { type = "number", description = "default 300" }
                        },
                        required = new[] { "range" }
                    }
                },
                new McpTool
                {
                    name = "create_line_chart",
                    description = "Create a line chart",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string", description = "Data range" },
                            title = new { type = "string" },
                            stacked = new { type = "boolean" },
                            left = new { type = "number" }, top = new { type = "number" },
                            width = new { type = "number" }, height = new { type = "number" }
                        },
                        required = new[] { "range" }
                    }
                },
                new McpTool
                {
                    name = "create_pie_chart",
                    description = "Create a pie chart (single data series)",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string", description = "Data range (one row or one column)" },
                            title = new { type = "string" },
                            has3D = new { type = "boolean" },
                            left = new { type = "number" }, top = new { type = "number" },
                            width = new { type = "number" }, height = new { type = "number" }
                        },
                        required = new[] { "range" }
                    }
                },
                new McpTool
                {
                    name = "create_scatter_chart",
                    description = "Create a scatter chart from X and Y data ranges",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            xRange = new { type = "string", description = "X data range" },
                            yRange = new { type = "string", description = "Y data range" },
                            title = new { type = "string" },
                            showLine = new { type = "boolean", description = "connect points with line" },
                            left = new { type = "number" }, top = new { type = "number" },
                            width = new { type = "number" }, height = new { type = "number" }
                        },
                        required = new[] { "xRange", "yRange" }
                    }
                },
                new McpTool
                {
                    name = "create_area_chart",
                    description = "Create an area chart",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string" }, title = new { type = "string" },
                            stacked = new { type = "boolean" },
                            left = new { type = "number" }, top = new { type = "number" },
                            width = new { type = "number" }, height = new { type = "number" }
                        },
                        required = new[] { "range" }
                    }
                },
                new McpTool
                {
                    name = "create_doughnut_chart",
                    description = "Create a doughnut chart (single data series)",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string" }, title = new { type = "string" },
                            left = new { type = "number" }, top = new { type = "number" },
                            width = new { type = "number" }, height = new { type = "number" }
                        },
                        required = new[] { "range" }
                    }
                },
                new McpTool
                {
                    name = "create_radar_chart",
                    description = "Create a radar chart",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string" }, title = new { type = "string" },
                            filled = new { type = "boolean" },
                            left = new { type = "number" }, top = new { type = "number" },
                            width = new { type = "number" }, height = new { type = "number" }
                        },
                        required = new[] { "range" }
                    }
                },
                new McpTool
                {
                    name = "insert_hyperlink",
                    description = "Insert a hyperlink into a cell",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string", description = "Cell address (e.g. A1)" },
                            url = new { type = "string", description = "Hyperlink URL" },
                            displayText = new { type = "string", description = "Display text (optional, uses URL if empty)" },
                            tooltip = new { type = "string", description = "Tooltip text (optional)" }
                        },
                        required = new[] { "range", "url" }
                    }
                },
                new McpTool
                {
                    name = "add_comment",
                    description = "Add a comment/note to a cell",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string", description = "Cell address" },
                            text = new { type = "string", description = "Comment text" }
                        },
                        required = new[] { "range", "text" }
                    }
                },
                new McpTool
                {
                    name = "clear_comments",
                    description = "Clear all comments from a range",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string", description = "Range address" }
                        },
                        required = new[] { "range" }
                    }
                },
                new McpTool
                {
                    name = "insert_shape",
                    description = "Insert a shape (rectangle, oval, arrow, line, textbox, callout, star, etc.) into the active sheet",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            shapeType = new { type = "string", description = "Shape type: rectangle, oval, arrow, line, textbox, callout, diamond, cube, star, lightning, etc." },
                            range = new { type = "string", description = "Position near this range (alternative to left/top)" },
                            text = new { type = "string", description = "Text to display in the shape (for textbox, callout)" },
                            left = new { type = "number", description = "Left position in points" },
                            top = new { type = "number", description = "Top position in points" },
                            width = new { type = "number", description = "Width in points (default 100)" },
                            height = new { type = "number", description = "Height in points (default 100)" },
                            fillColor = new { type = "string", description = "Fill color as hex #RRGGBB" },
                            lineColor = new { type = "string", description = "Line/border color as hex #RRGGBB" }
                        },
                        required = new[] { "shapeType" }
                    }
                },
                new McpTool
                {
                    name = "create_bubble_chart",
                    description = "Create a bubble chart from X, Y, and size data ranges",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            xRange = new { type = "string", description = "X data range" },
                            yRange = new { type = "string", description = "Y data range" },
                            sizeRange = new { type = "string", description = "Bubble size data range" },
                            title = new { type = "string" },
                            left = new { type = "number" }, top = new { type = "number" },
                            width = new { type = "number" }, height = new { type = "number" }
                        },
                        required = new[] { "xRange", "yRange", "sizeRange" }
                    }
                },
                new McpTool
                {
                    name = "get_range_image",
                    description = "Render a range as a PNG image and save to a temp file. Returns the file path.",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            range = new { type = "string", description = "Range address" }
                        },
                        required = new[] { "range" }
                    }
                },
                new McpTool
                {
                    name = "undo",
                    description = "Undo the last Excel modification made by MCP tools",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new { },
                        required = new string[0]
                    }
                },
                new McpTool
                {
                    name = "execute_actions",
                    description = "Execute multiple actions in batch. Action types: setValue, apply_format/setFormat, setFont, setFill, setBorder, clearContents, clearFormats, autoFit, mergeCells, unmergeCells",
                    inputSchema = new
                    {
                        type = "object",
                        properties = new
                        {
                            actions = new
                            {
                                type = "array",
                                items = new
                                {
                                    type = "object",
                                    properties = new
                                    {
                                        type = new { type = "string", description = "Action type: setValue, apply_format, setFont, setFill, setBorder, clearContents, clearFormats, autoFit, mergeCells, unmergeCells" },
                                        range = new { type = "string" },
                                        value = new { type = "string" },
                                        format = new { type = "object" },
                                        font = new { type = "object" },
                                        fill = new { type = "string" },
                                        color = new { type = "string" },
                                        border = new { type = "object" },
                                        style = new { type = "string" }
                                    },
                                    required = new[] { "type", "range" }
                                }
                            }
                        },
                        required = new[] { "actions" }
                    }
                }
            };
            // A new list is built on every call, so callers may change it without affecting later
            // tools/list answers.
            return toolsList;
        }

        /// <summary>
        /// Processes one request text and returns the response to send, or null when nothing should
        /// be sent. Checks run in order: parse, shape, notifications, initialize, tools/list,
        /// tools/call, then unknown methods. A null return must be handled by the caller as "send
        /// nothing".
        /// </summary>
        public JsonRpcResponse HandleRequest(string requestJson)
        {
            // Declared outside the try so the checks that follow can use it after parsing
            // succeeds.
            JsonRpcRequest request;
            // Any exception from parsing becomes JSON-RPC error -32700; the id is null because no
            // request could be read to take one from.
            try
            {
                request = Protocol.ParseRequest(requestJson);
            }
            catch (Exception)
            {
                return JsonRpcResponse.Fail(null, -32700, "Parse error");
            }

            // A parsed request with no method name gets -32600; the null-conditional keeps the id,
            // if there is one, and gives null when the request object itself is null.
            if (request == null || string.IsNullOrEmpty(request.method))
            {
                return JsonRpcResponse.Fail(request?.id, -32600, "Invalid request");
            }

            // MCP notifications — no response needed
            if (request.method == "notifications/initialized" ||
                request.method == "notifications/cancelled" ||
                request.method == "notifications/progress" ||
                request.method == "$/cancelRequest")
            {
                // Returning null here tells the caller to write nothing back, even if the message
                // carried an id.
                return null;
            }

            // The handshake answer echoes the client's requested protocol version, so any version
            // the client sends is accepted as-is; a fixed version string is used only when none is
            // given.
            if (request.method == "initialize")
            {
                string clientProtocolVersion;
                // The bool result is ignored; the fallback below applies whenever this leaves
                // clientProtocolVersion null, for example when params is null or lacks the key.
                Protocol.TryGetParam<string>(request.@params, "protocolVersion", out clientProtocolVersion);

                // Reports only a tools capability with no sub-options, which tells the client that
                // tools/list and tools/call are the calls available.
                return JsonRpcResponse.Success(request.id, new
                {
                    protocolVersion = clientProtocolVersion ?? "2024-11-05",
                    capabilities = new { tools = new { } },
                    serverInfo = new { name = "ExcelAiAddin", version = "1.0" }
                });
            }

            if (request.method == "tools/list")
            {
                // Wraps the list in an object so the result serializes as {"tools": [...]}.
                return JsonRpcResponse.Success(request.id, new { tools = GetToolsList() });
            }

            // Tool calls take the tool name from params.name and its arguments from
            // params.arguments; both are optional here, and a missing name is handled by the
            // lookup check below.
            if (request.method == "tools/call")
            {
                // Start as null so a request without params goes straight to the not-found error.
                string toolName = null;
                Dictionary<string, object> args = null;

                if (request.@params != null)
                {
                    Protocol.TryGetParam<string>(request.@params, "name", out toolName);
                    if (request.@params.ContainsKey("arguments"))
                    {
                        try
                        {
                            // Serializing and deserializing again turns whatever shape the parser
                            // produced for "arguments" into a plain Dictionary<string, object>; a
                            // non-object value such as an array or string makes this throw, and
                            // args then stays null.
                            args = Protocol.Serializer.Deserialize<Dictionary<string, object>>(Protocol.Serializer.Serialize(request.@params["arguments"]));
                        }
                        catch
                        {
                            // A failed conversion is not reported; the handler then runs with an
                            // empty argument dictionary, and required-field checks catch missing
                            // values where a handler has them.
                            args = null;
                        }
                    }
                }

                // An absent, empty or unknown name gives -32601; with a null name the message ends
                // in "Tool not found: " followed by nothing.
                if (string.IsNullOrEmpty(toolName) || !_tools.ContainsKey(toolName))
                {
                    return JsonRpcResponse.Fail(request.id, -32601, "Tool not found: " + toolName);
                }

                try
                {
                    // Handlers get a non-null dictionary, even for missing or unconvertible
                    // arguments, so they can call ContainsKey without null checks.
                    var result = _tools[toolName](args ?? new Dictionary<string, object>());
                    // Every handler builds its response with a null id, and this line supplies the
                    // real one for success and failure responses alike; a handler that returned
                    // null would throw here and be reported through the catch below.
                    result.id = request.id;
                    return result;
                }
                catch (Exception ex)
                {
                    // Any exception from a handler or from Excel is logged with the tool name and
                    // returned as -32603 carrying only the exception message, so one failing call
                    // does not stop the request loop.
                    LogManager.Error($"Tool {toolName} failed", ex);
                    return JsonRpcResponse.Fail(request.id, -32603, ex.Message);
                }
            }

            // Unknown notification (no id) — ignore silently per JSON-RPC spec
            if (request.id == null)
            {
                // Reached only for methods other than the ones handled above, so a known method
                // sent without an id is still answered.
                return null;
            }

            // A request with an id and an unknown method gets -32601 with the method name echoed
            // back.
            return JsonRpcResponse.Fail(request.id, -32601, "Method not found: " + request.method);
        }

        /// <summary>
        /// Returns the range contents as a JSON string inside a text content item, so the client
        /// parses JSON nested within the JSON-RPC result.
        /// </summary>
        private JsonRpcResponse HandleReadRange(Dictionary<string, object> args)
        {
            // Missing, non-string or empty range gives -32602 before any workbook access.
            if (!Protocol.TryGetParam<string>(args, "range", out var range) || string.IsNullOrEmpty(range))
                return JsonRpcResponse.Fail(null, -32602, "range is required");

            // Both flags are optional; when absent they keep the bool default false, so a plain
            // read returns values only.
            Protocol.TryGetParam<bool>(args, "includeFormulas", out var includeFormulas);
            Protocol.TryGetParam<bool>(args, "includeStyles", out var includeStyles);

            // Whatever ExcelReader returns is serialized as-is, so its shape sets the text the
            // client receives.
            var result = ExcelReader.ReadRange(range, includeFormulas, includeStyles);

            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent>
                {
                    new McpContent { type = "text", text = Protocol.Serializer.Serialize(result) }
                }
            });
        }

        /// <summary>
        /// Writes a 2D block of values or formulas and answers with a fixed confirmation; failures
        /// inside the write come back through the exception path in HandleRequest.
        /// </summary>
        private JsonRpcResponse HandleWriteRange(Dictionary<string, object> args)
        {
            if (!Protocol.TryGetParam<string>(args, "range", out var range) || string.IsNullOrEmpty(range))
                return JsonRpcResponse.Fail(null, -32602, "range is required");

            // Only the presence of values is checked here; its shape is checked by the conversion
            // below.
            if (!args.ContainsKey("values"))
                return JsonRpcResponse.Fail(null, -32602, "values is required");
            
            // Optional; false when absent, so the default is to write values.
            Protocol.TryGetParam<bool>(args, "asFormula", out var asFormula);

            var json = Protocol.Serializer.Serialize(args["values"]);
            // The round trip converts the parsed array of arrays into a jagged object[][]; a
            // values field that is not an array of arrays throws here and becomes a -32603 error.
            // Rows may differ in length, since nothing here checks them against the range.
            var values = Protocol.Serializer.Deserialize<object[][]>(json);

            // The range, values and formula flag pass through unchanged; matching the array size
            // to the range is left to ExcelWriter.
            ExcelWriter.WriteRange(range, values, asFormula);

            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = "Write successful" } }
            });
        }

        /// <summary>
        /// Reads format information for a range and returns it serialized as JSON text, on the same
        /// pattern as HandleReadRange.
        /// </summary>
        private JsonRpcResponse HandleGetFormats(Dictionary<string, object> args)
        {
            if (!Protocol.TryGetParam<string>(args, "range", out var range) || string.IsNullOrEmpty(range))
                return JsonRpcResponse.Fail(null, -32602, "range is required");

            var result = ExcelReader.GetFormats(range);

            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent>
                {
                    new McpContent { type = "text", text = Protocol.Serializer.Serialize(result) }
                }
            });
        }

        /// <summary>
        /// Applies formatting to a range; the keys of format, such as fontBold or border, are
        /// passed through unread, and ExcelWriter decides which ones it honors.
        /// </summary>
        private JsonRpcResponse HandleApplyFormat(Dictionary<string, object> args)
        {
            if (!Protocol.TryGetParam<string>(args, "range", out var range) || string.IsNullOrEmpty(range))
                return JsonRpcResponse.Fail(null, -32602, "range is required");

            // Only the presence of format is checked; a format that is not a JSON object throws in
            // the conversion below.
            if (!args.ContainsKey("format"))
                return JsonRpcResponse.Fail(null, -32602, "format is required");

            var json = Protocol.Serializer.Serialize(args["format"]);
            // The round trip turns nested objects such as border into dictionaries ExcelWriter can
            // read by key.
            var format = Protocol.Serializer.Deserialize<Dictionary<string, object>>(json);

            ExcelWriter.ApplyFormat(range, format);

            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = "Format applied" } }
            });
        }

        /// <summary>
        /// Returns the formulas of a range as JSON text; the same result is reachable through
        /// read_range with includeFormulas set.
        /// </summary>
        private JsonRpcResponse HandleGetFormulas(Dictionary<string, object> args)
        {
            if (!Protocol.TryGetParam<string>(args, "range", out var range) || string.IsNullOrEmpty(range))
                return JsonRpcResponse.Fail(null, -32602, "range is required");

            var result = ExcelReader.GetFormulas(range);

            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent>
                {
                    new McpContent { type = "text", text = Protocol.Serializer.Serialize(result) }
                }
            });
        }

        /// <summary>
        /// Reads chart options and forwards them to ExcelWriter; nothing is checked here, so a
        /// missing range reaches CreateBarChart as null and a missing title stays null.
        /// </summary>
        private JsonRpcResponse HandleCreateBarChart(Dictionary<string, object> args)
        {
            Protocol.TryGetParam<string>(args, "range", out var range);
            Protocol.TryGetParam<string>(args, "title", out var title);
            Protocol.TryGetParam<bool>(args, "stacked", out var stacked);
            Protocol.TryGetParam<bool>(args, "horizontal", out var horizontal);
            // Positions and sizes are read as int although the schema declares number; a missing
            // left or top stays 0.
            Protocol.TryGetParam<int>(args, "left", out var left);
            Protocol.TryGetParam<int>(args, "top", out var top);
            Protocol.TryGetParam<int>(args, "width", out var width);
            Protocol.TryGetParam<int>(args, "height", out var height);

            // Sizes that are missing, zero or negative are replaced: width -5 becomes 400, and a
            // missing height becomes 300, while a width of 250 is kept.
            if (width <= 0) width = 400;
            if (height <= 0) height = 300;

            // The string ExcelWriter returns is passed to the client unchanged, so its wording
            // carries both success and failure.
            var result = ExcelWriter.CreateBarChart(range, title, stacked, horizontal, left, top, width, height);
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = result } }
            });
        }

        /// <summary>
        /// Same steps as the bar chart without the horizontal flag; stacked defaults to false.
        /// </summary>
        private JsonRpcResponse HandleCreateLineChart(Dictionary<string, object> args)
        {
            Protocol.TryGetParam<string>(args, "range", out var range);
            Protocol.TryGetParam<string>(args, "title", out var title);
            Protocol.TryGetParam<bool>(args, "stacked", out var stacked);
            Protocol.TryGetParam<int>(args, "left", out var left);
            Protocol.TryGetParam<int>(args, "top", out var top);
            Protocol.TryGetParam<int>(args, "width", out var width);
            Protocol.TryGetParam<int>(args, "height", out var height);

            if (width <= 0) width = 400;
            if (height <= 0) height = 300;

            var result = ExcelWriter.CreateLineChart(range, title, stacked, left, top, width, height);
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = result } }
            });
        }

        /// <summary>
        /// Same steps as the bar chart, with has3D, false when absent, in place of the layout
        /// flags.
        /// </summary>
        private JsonRpcResponse HandleCreatePieChart(Dictionary<string, object> args)
        {
            Protocol.TryGetParam<string>(args, "range", out var range);
            Protocol.TryGetParam<string>(args, "title", out var title);
            Protocol.TryGetParam<bool>(args, "has3D", out var has3D);
            Protocol.TryGetParam<int>(args, "left", out var left);
            Protocol.TryGetParam<int>(args, "top", out var top);
            Protocol.TryGetParam<int>(args, "width", out var width);
            Protocol.TryGetParam<int>(args, "height", out var height);

            if (width <= 0) width = 400;
            if (height <= 0) height = 300;

            var result = ExcelWriter.CreatePieChart(range, title, has3D, left, top, width, height);
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = result } }
            });
        }

        /// <summary>
        /// Takes two ranges, xRange and yRange, in place of a single range; neither is checked here
        /// even though the schema lists both as required.
        /// </summary>
        private JsonRpcResponse HandleCreateScatterChart(Dictionary<string, object> args)
        {
            Protocol.TryGetParam<string>(args, "xRange", out var xRange);
            Protocol.TryGetParam<string>(args, "yRange", out var yRange);
            Protocol.TryGetParam<string>(args, "title", out var title);
            Protocol.TryGetParam<bool>(args, "showLine", out var showLine);
            Protocol.TryGetParam<int>(args, "left", out var left);
            Protocol.TryGetParam<int>(args, "top", out var top);
            Protocol.TryGetParam<int>(args, "width", out var width);
            Protocol.TryGetParam<int>(args, "height", out var height);

            if (width <= 0) width = 400;
            if (height <= 0) height = 300;

            // showLine stays false when absent, so points are drawn unconnected unless asked for.
            var result = ExcelWriter.CreateScatterChart(xRange, yRange, title, showLine, left, top, width, height);
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = result } }
            });
        }

        /// <summary>
        /// Same steps as the line chart; only the ExcelWriter method differs.
        /// </summary>
        private JsonRpcResponse HandleCreateAreaChart(Dictionary<string, object> args)
        {
            Protocol.TryGetParam<string>(args, "range", out var range);
            Protocol.TryGetParam<string>(args, "title", out var title);
            Protocol.TryGetParam<bool>(args, "stacked", out var stacked);
            Protocol.TryGetParam<int>(args, "left", out var left);
            Protocol.TryGetParam<int>(args, "top", out var top);
            Protocol.TryGetParam<int>(args, "width", out var width);
            Protocol.TryGetParam<int>(args, "height", out var height);

            if (width <= 0) width = 400;
            if (height <= 0) height = 300;

            var result = ExcelWriter.CreateAreaChart(range, title, stacked, left, top, width, height);
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = result } }
            });
        }

        /// <summary>
        /// Takes no style flag, so only range, title, position and size are forwarded.
        /// </summary>
        private JsonRpcResponse HandleCreateDoughnutChart(Dictionary<string, object> args)
        {
            Protocol.TryGetParam<string>(args, "range", out var range);
            Protocol.TryGetParam<string>(args, "title", out var title);
            Protocol.TryGetParam<int>(args, "left", out var left);
            Protocol.TryGetParam<int>(args, "top", out var top);
            Protocol.TryGetParam<int>(args, "width", out var width);
            Protocol.TryGetParam<int>(args, "height", out var height);

            if (width <= 0) width = 400;
            if (height <= 0) height = 300;

            var result = ExcelWriter.CreateDoughnutChart(range, title, left, top, width, height);
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = result } }
            });
        }

        /// <summary>
        /// Same steps as the line chart, with filled, false when absent, in place of stacked.
        /// </summary>
        private JsonRpcResponse HandleCreateRadarChart(Dictionary<string, object> args)
        {
            Protocol.TryGetParam<string>(args, "range", out var range);
            Protocol.TryGetParam<string>(args, "title", out var title);
            Protocol.TryGetParam<bool>(args, "filled", out var filled);
            Protocol.TryGetParam<int>(args, "left", out var left);
            Protocol.TryGetParam<int>(args, "top", out var top);
            Protocol.TryGetParam<int>(args, "width", out var width);
            Protocol.TryGetParam<int>(args, "height", out var height);

            if (width <= 0) width = 400;
            if (height <= 0) height = 300;

            var result = ExcelWriter.CreateRadarChart(range, title, filled, left, top, width, height);
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = result } }
            });
        }

        /// <summary>
        /// Checks that range and url are present and not empty; displayText and tooltip are
        /// optional and reach InsertHyperlink as null when missing.
        /// </summary>
        private JsonRpcResponse HandleInsertHyperlink(Dictionary<string, object> args)
        {
            if (!Protocol.TryGetParam<string>(args, "range", out var range) || string.IsNullOrEmpty(range))
                return JsonRpcResponse.Fail(null, -32602, "range is required");
            if (!Protocol.TryGetParam<string>(args, "url", out var url) || string.IsNullOrEmpty(url))
                return JsonRpcResponse.Fail(null, -32602, "url is required");

            Protocol.TryGetParam<string>(args, "displayText", out var displayText);
            Protocol.TryGetParam<string>(args, "tooltip", out var tooltip);

            var result = ExcelWriter.InsertHyperlink(range, url, displayText, tooltip);
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = result } }
            });
        }

        /// <summary>
        /// Both range and text must be present and not empty; an empty note is refused here rather
        /// than sent to Excel.
        /// </summary>
        private JsonRpcResponse HandleAddComment(Dictionary<string, object> args)
        {
            if (!Protocol.TryGetParam<string>(args, "range", out var range) || string.IsNullOrEmpty(range))
                return JsonRpcResponse.Fail(null, -32602, "range is required");
            if (!Protocol.TryGetParam<string>(args, "text", out var text) || string.IsNullOrEmpty(text))
                return JsonRpcResponse.Fail(null, -32602, "text is required");

            var result = ExcelWriter.AddComment(range, text);
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = result } }
            });
        }

        /// <summary>
        /// Removes notes from a range; the string ExcelWriter returns is the whole reply.
        /// </summary>
        private JsonRpcResponse HandleClearComments(Dictionary<string, object> args)
        {
            if (!Protocol.TryGetParam<string>(args, "range", out var range) || string.IsNullOrEmpty(range))
                return JsonRpcResponse.Fail(null, -32602, "range is required");

            var result = ExcelWriter.ClearComments(range);
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = result } }
            });
        }

        /// <summary>
        /// Only shapeType is required; range and the left/top values are both forwarded, and
        /// ExcelWriter decides which one places the shape when both are given.
        /// </summary>
        private JsonRpcResponse HandleInsertShape(Dictionary<string, object> args)
        {
            if (!Protocol.TryGetParam<string>(args, "shapeType", out var shapeType) || string.IsNullOrEmpty(shapeType))
                return JsonRpcResponse.Fail(null, -32602, "shapeType is required");

            // Missing range, text and colors arrive at InsertShape as null; missing left and top
            // arrive as 0.
            Protocol.TryGetParam<string>(args, "range", out var range);
            Protocol.TryGetParam<string>(args, "text", out var text);
            Protocol.TryGetParam<int>(args, "left", out var left);
            Protocol.TryGetParam<int>(args, "top", out var top);
            Protocol.TryGetParam<int>(args, "width", out var width);
            Protocol.TryGetParam<int>(args, "height", out var height);
            Protocol.TryGetParam<string>(args, "fillColor", out var fillColor);
            Protocol.TryGetParam<string>(args, "lineColor", out var lineColor);

            // Shapes default to 100 by 100 points, unlike the 400 by 300 used for charts.
            if (width <= 0) width = 100;
            if (height <= 0) height = 100;

            var result = ExcelWriter.InsertShape(shapeType, range, text, left, top, width, height, fillColor, lineColor);
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = result } }
            });
        }

        /// <summary>
        /// Takes three ranges for x, y and size and forwards them without checks, so any of them
        /// may reach CreateBubbleChart as null.
        /// </summary>
        private JsonRpcResponse HandleCreateBubbleChart(Dictionary<string, object> args)
        {
            Protocol.TryGetParam<string>(args, "xRange", out var xRange);
            Protocol.TryGetParam<string>(args, "yRange", out var yRange);
            Protocol.TryGetParam<string>(args, "sizeRange", out var sizeRange);
            Protocol.TryGetParam<string>(args, "title", out var title);
            Protocol.TryGetParam<int>(args, "left", out var left);
            Protocol.TryGetParam<int>(args, "top", out var top);
            Protocol.TryGetParam<int>(args, "width", out var width);
            Protocol.TryGetParam<int>(args, "height", out var height);

            if (width <= 0) width = 400;
            if (height <= 0) height = 300;

            var result = ExcelWriter.CreateBubbleChart(xRange, yRange, sizeRange, title, left, top, width, height);
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent> { new McpContent { type = "text", text = result } }
            });
        }

        /// <summary>
        /// Renders a range to a PNG file and returns it inline as base64 together with its path;
        /// when rendering or reading the file fails, only the status text is returned.
        /// </summary>
        private JsonRpcResponse HandleGetRangeImage(Dictionary<string, object> args)
        {
            if (!Protocol.TryGetParam<string>(args, "range", out var range) || string.IsNullOrEmpty(range))
                return JsonRpcResponse.Fail(null, -32602, "range is required");

            // Generate a timestamped temp file path
            var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), 
                $"excel_range_{DateTime.Now:yyyyMMdd_HHmmss}.png");

            // The file name has one-second resolution, so two calls in the same second target the
            // same file and the later render takes its place.
            var result = ExcelReader.CopyRangeAsImage(range, tempPath);
            // Success is signalled only by the "ok:" prefix on the returned string; any other
            // string is treated as an error message and goes back as plain text.
            if (result.StartsWith("ok:"))
            {
                try
                {
                    // The whole file is read into memory and base64-encoded into an image content
                    // item; the file is left in the temp folder, and its path is reported in a
                    // second, text item.
                    var bytes = System.IO.File.ReadAllBytes(tempPath);
                    var base64 = Convert.ToBase64String(bytes);
                    return JsonRpcResponse.Success(null, new McpToolResult
                    {
                        content = new List<McpContent>
                        {
                            new McpContent { type = "image", data = base64, mimeType = "image/png" },
                            new McpContent { type = "text", text = $"Image saved to: {tempPath}" }
                        }
                    });
                }
                catch { /* fall through to text-only response */ }
            }

            // Used both for a render that did not report success and for an image file that could
            // not be read; in the second case the client sees the "ok:" status but gets no image.
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent>
                {
                    new McpContent { type = "text", text = result }
                }
            });
        }

        /// <summary>
        /// Ignores its arguments and reverses one step through UndoManager, returning its status
        /// text; what counts as one step is decided there.
        /// </summary>
        private JsonRpcResponse HandleUndo(Dictionary<string, object> args)
        {
            var result = ExcelAiAddin.Interop.UndoManager.Undo();
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent>
                {
                    new McpContent { type = "text", text = result }
                }
            });
        }

        /// <summary>
        /// Runs a list of actions in one call; the list is converted to dictionaries here, and
        /// checking each action's type and range is left to ExecuteActions.
        /// </summary>
        private JsonRpcResponse HandleExecuteActions(Dictionary<string, object> args)
        {
            // Only the presence of actions is checked; an empty list is passed on as-is.
            if (!args.ContainsKey("actions"))
                return JsonRpcResponse.Fail(null, -32602, "actions is required");

            var json = Protocol.Serializer.Serialize(args["actions"]);
            // Each element must be a JSON object; a list holding anything else throws here and
            // comes back as -32603, before any action runs.
            var actions = Protocol.Serializer.Deserialize<List<Dictionary<string, object>>>(json);

            // The result from ExecuteActions is serialized to JSON text, so whatever it reports
            // for each action reaches the client in full.
            var result = ExcelWriter.ExecuteActions(actions);
            return JsonRpcResponse.Success(null, new McpToolResult
            {
                content = new List<McpContent>
                {
                    new McpContent { type = "text", text = Protocol.Serializer.Serialize(result) }
                }
            });
        }
    }
}
