/*
 * Turns action requests, given as string-keyed dictionaries with a type, a range address and
 * properties, into Excel COM calls on whatever sheet is active. ExecuteActions sends each action
 * to WriteRange, ApplyFormat, or the clear, auto-fit and merge helpers. It records an ok, skipped
 * or error status for every action instead of stopping the batch. ApplyFormat reads optional keys
 * one by one and relies on private parsers that map loose strings, numbers and booleans to Excel
 * enums and BGR color integers, falling back to a default rather than failing. The chart, shape,
 * hyperlink and comment methods are separate entry points that return "ok:" or "error:" text; most
 * of them run their COM work inside a StaHelper.Invoke delegate and pass the outcome back through
 * a captured local.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Core = Microsoft.Office.Core;
using ExcelAiAddin.Utils;

namespace ExcelAiAddin.Interop
{
    /// <summary>
    /// Application-layer Excel writer.
    /// Encapsulates all COM (Microsoft.Office.Interop.Excel) operations.
    /// </summary>
    public static class ExcelWriter
    {
        // -------------------------------------------------------
        // Helpers
        // -------------------------------------------------------

        private static Microsoft.Office.Interop.Excel.Application GetApp()
        {
            // Returns the active Excel Application object from the add-in host.
            try
            {
                // Every caller resolves its range through this Application's ActiveSheet at the
                // moment of the call, so the target is whichever sheet the user has active then,
                // not one fixed when the add-in started.
                return Globals.ThisAddIn?.Application;
            }
            catch
            {
                // Any exception while reading the host's Application is swallowed and turned into
                // null, as is a missing ThisAddIn; callers use the result directly, so a null
                // surfaces later as an exception inside their own try blocks or in ExecuteActions'
                // per-action catch.
                return null;
            }
        }

        // -------------------------------------------------------
        // Range write (value + formula)
        // -------------------------------------------------------

        /// <summary>
        /// Writes a 2‑D values array to the specified range.
        /// If <paramref name="asFormula"/> is true, strings are written as formulas.
        /// If false, strings are written as plain values.
        /// </summary>
        public static void WriteRange(string rangeAddress, object[][] values, bool asFormula = false)
        {
            // Any failure is logged and then rethrown, so when called from ExecuteActions it
            // becomes that action's error status while the remaining actions still run.
            try
            {
                var app = GetApp();
                // Only the top-left cell of this address matters for placement, because the range
                // is resized to the data below; the address is looked up on the sheet that is
                // active now.
                Range target = ((Worksheet)app.ActiveSheet).Range[rangeAddress];
                // An empty outer array throws here because there is no first row to read.
                int rows = values.Length;
                // The column count comes from the first row alone; every row is expected to hold
                // at least that many entries, and entries past that count in longer rows are never
                // copied.
                int cols = values[0].Length;

                // Excel's Value2 and Formula setters take a rectangular 2-D array, so the jagged
                // input is copied cell by cell into one; for example {{1,2},{3,4}} becomes a 2x2
                // array where vals[1,0] is 3.
                object[,] vals = new object[rows, cols];
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        vals[r, c] = values[r][c];

                // Resizing from the target's first cell makes the written block exactly rows by
                // cols, whatever size the address named; writing {{1,2,3}} to "B2" fills B2:D2,
                // and writing it to "B2:F9" still fills only B2:D2.
                Range resized = target.Cells.Resize[rows, cols];

                // With asFormula set, strings go through the Formula property so text like
                // "=A1+B1" is stored as a formula; otherwise the same array is assigned through
                // Value2.
                if (asFormula)
                    resized.Formula = vals;
                else
                    resized.Value2 = vals;
            }
            catch (Exception ex)
            {
                LogManager.Error("WriteRange failed", ex);
                // A bare throw keeps the original exception and its stack trace, so the caller
                // sees the COM error itself rather than a wrapper.
                throw;
            }
        }

        /// <summary>
        /// Turns an action's list value into WriteRange's rows: a list whose first entry is a list
        /// is taken as rows, so [[1,2],[3,4]] gives two rows; any other list is one row.
        /// </summary>
        private static object[][] ToRows(System.Collections.IList list)
        {
            if (list.Count > 0 && list[0] is System.Collections.IList)
                return list.Cast<System.Collections.IList>().Select(row => row.Cast<object>().ToArray()).ToArray();
            return new[] { list.Cast<object>().ToArray() };
        }

        // -------------------------------------------------------
        // Range format
        // -------------------------------------------------------

        /// <summary>
        /// Applies a format dictionary to a range.
        /// Keys: fontName, fontSize, fontBold, fontItalic, fontColor,
        ///       fontUnderline, fontStrikethrough, fillColor, fillPattern,
        ///       fillPatternColor, horizontalAlignment, verticalAlignment,
        ///       wrapText, indentLevel, numberFormat, columnWidth, rowHeight,
        ///       border, borders, borderLineStyle, borderWeight
        /// </summary>
        public static void ApplyFormat(string rangeAddress, Dictionary<string, object> format)
        {
            // Every key is optional and handled on its own, in the fixed order below; an exception
            // on one key stops the rest, leaves earlier keys already applied, and is logged and
            // rethrown.
            try
            {
                var app = GetApp();
                Range r = ((Worksheet)app.ActiveSheet).Range[rangeAddress];
                // Font and Interior are fetched once and reused for all the font and fill keys
                // that follow.
                Font font = r.Font;
                Interior interior = r.Interior;

                // --- Font & Interior (colors as OLE BGR integers via ColorStringToOle) ---

                if (format.TryGetValue("fontName", out var fontName))
                    font.Name = fontName.ToString();
                // Booleans and sizes go through Convert, so both real JSON values and strings such
                // as "true" or "12" are accepted; a string Convert cannot read throws
                // FormatException and ends the whole format call.
                if (format.TryGetValue("fontBold", out var fontBold))
                    font.Bold = Convert.ToBoolean(fontBold);
                if (format.TryGetValue("fontItalic", out var fontItalic))
                    font.Italic = Convert.ToBoolean(fontItalic);
                if (format.TryGetValue("fontSize", out var fontSize))
                    font.Size = Convert.ToDouble(fontSize);

                // ColorStringToOle returns an OLE‑BGR integer compatible with Font.Color
                if (format.TryGetValue("fontColor", out var fontColor))
                {
                    // A color that ColorStringToOle does not recognize comes back as null and
                    // leaves the current font color untouched instead of raising an error.
                    object oleColor = ColorStringToOle(fontColor.ToString());
                    // Text cannot go without a color, so "none" gives the automatic one.
                    if (oleColor is XlColorIndex)
                        font.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                    else if (oleColor != null)
                        font.Color = oleColor;
                }

                // ParseUnderline never fails: any value it does not know becomes a single
                // underline, so a typo still underlines.
                if (format.TryGetValue("fontUnderline", out var underline))
                    font.Underline = ParseUnderline(underline);

                if (format.TryGetValue("fontStrikethrough", out var strikethrough))
                    font.Strikethrough = Convert.ToBoolean(strikethrough);

                // Interior.Color fills the cells; unknown color text is skipped the same way as
                // for the font.
                if (format.TryGetValue("fillColor", out var fillColor))
                {
                    object oleColor = ColorStringToOle(fillColor.ToString());
                    if (oleColor is XlColorIndex)
                        interior.ColorIndex = oleColor;
                    else if (oleColor != null)
                        interior.Color = oleColor;
                }

                // An unknown pattern name falls back to solid, so a bad value still produces a
                // plain visible fill instead of an error.
                if (format.TryGetValue("fillPattern", out var fillPattern))
                    interior.Pattern = ParsePattern(fillPattern);

                if (format.TryGetValue("fillPatternColor", out var patternColor))
                {
                    object oleColor = ColorStringToOle(patternColor.ToString());
                    if (oleColor is XlColorIndex)
                        interior.PatternColorIndex = oleColor;
                    else if (oleColor != null)
                        interior.PatternColor = oleColor;
                }

                // --- Alignment ---
                if (format.TryGetValue("horizontalAlignment", out var hAlign))
                    r.HorizontalAlignment = ParseHAlign(hAlign);
                // Unknown horizontal values become general alignment and unknown vertical ones
                // become bottom, because the parsers fall back instead of throwing.
                if (format.TryGetValue("verticalAlignment", out var vAlign))
                    r.VerticalAlignment = ParseVAlign(vAlign);
                if (format.TryGetValue("wrapText", out var wrapText))
                    r.WrapText = Convert.ToBoolean(wrapText);
                // IndentLevel needs an integer; Convert.ToInt32 rounds a fractional number to the
                // nearest even integer on ties, so 2.5 becomes 2 and 3.5 becomes 4.
                if (format.TryGetValue("indentLevel", out var indentLevel))
                    r.IndentLevel = Convert.ToInt32(indentLevel);

                // --- Number format ---
                if (format.TryGetValue("numberFormat", out var numFmt))
                    r.NumberFormat = numFmt.ToString();

                // --- Column/Row sizing ---
                if (format.TryGetValue("columnWidth", out var cw))
                    r.ColumnWidth = Convert.ToDouble(cw);
                // Width and height are set on the whole range, so every column and every row the
                // range touches gets the same size.
                if (format.TryGetValue("rowHeight", out var rh))
                    r.RowHeight = Convert.ToDouble(rh);

                // --- Borders ---
                if (format.TryGetValue("border", out var border))
                    ApplyBorder(r, border);
                // The single border dictionary runs before the per-side list, so a side named in
                // borders overwrites what border set for that side.
                if (format.TryGetValue("borders", out var borders))
                    ApplyBorders(r, borders);
                // These two flat keys run last and set line style and weight on the range's whole
                // Borders collection, so they can overwrite what border or borders applied just
                // above.
                if (format.TryGetValue("borderLineStyle", out var lineStyle))
                    r.Borders.LineStyle = ParseBorderLineStyle(lineStyle);
                if (format.TryGetValue("borderWeight", out var weight))
                    r.Borders.Weight = ParseBorderWeight(weight);
            }
            catch (Exception ex)
            {
                LogManager.Error("ApplyFormat failed", ex);
                throw;
            }
        }

        // -------------------------------------------------------
        // Clear, AutoFit, Merge helpers
        // -------------------------------------------------------

        public static void ClearContents(string rangeAddress)
        {
            // Unlike WriteRange and ApplyFormat, these small helpers neither log nor catch; any
            // exception goes straight to the caller, where ExecuteActions records it as the
            // action's error.
            var app = GetApp();
            Worksheet ws = (Worksheet)app.ActiveSheet;
            Range r = ws.Range[rangeAddress];
            // ClearContents removes values and formulas but keeps formatting, the opposite of
            // ClearFormats below.
            r.ClearContents();
        }

        public static void ClearFormats(string rangeAddress)
        {
            var app = GetApp();
            Worksheet ws = (Worksheet)app.ActiveSheet;
            Range r = ws.Range[rangeAddress];
            r.ClearFormats();
        }

        public static void AutoFit(string rangeAddress)
        {
            var app = GetApp();
            Worksheet ws = (Worksheet)app.ActiveSheet;
            Range r = ws.Range[rangeAddress];
            // Columns are fitted first; row height for wrapped text depends on column width, so
            // fitting rows second measures them against the final widths.
            r.Columns.AutoFit();
            r.Rows.AutoFit();
        }

        public static void MergeCells(string rangeAddress, bool merge)
        {
            var app = GetApp();
            Worksheet ws = (Worksheet)app.ActiveSheet;
            Range r = ws.Range[rangeAddress];
            // Merge's argument means "merge each row separately", so unmerging takes UnMerge.
            if (merge)
                r.Merge();
            else
                r.UnMerge();
        }

        // -------------------------------------------------------
        // High-level: apply a complete AI action
        // -------------------------------------------------------

        /// <summary>
        /// Applies a list of action dictionaries (type + target range + props).
        /// Returns a list of dictionaries describing each result.
        /// </summary>
        public static List<Dictionary<string, object>> ExecuteActions(List<Dictionary<string, object>> actions)
        {
            // One result dictionary is added per input action, in the same order, so callers can
            // match results to requests by position; an empty action list yields an empty result
            // list.
            var results = new List<Dictionary<string, object>>();

            foreach (var action in actions)
            {
                // An action without a type cannot be dispatched, so it gets an error entry
                // reported as type "unknown" and the loop moves on rather than throwing.
                if (!action.ContainsKey("type"))
                {
                    results.Add(new Dictionary<string, object>
                    {
                        { "type", "unknown" },
                        { "status", "error" },
                        { "error", "missing type field" }
                    });
                    continue;
                }

                // The result echoes the caller's own type value unchanged, so aliases such as
                // "write" and "setValue" are reported exactly as they were sent.
                var res = new Dictionary<string, object>
                {
                    { "type", action["type"] }
                };

                // Every exception raised while handling this action, including those WriteRange
                // and ApplyFormat rethrow, is caught below, so one bad action never stops the rest
                // of the batch.
                try
                {
                    // A missing or null range gives a null address, which is passed on as is to
                    // whichever helper the type selects.
                    string rangeAddr = action.ContainsKey("range") ? action["range"]?.ToString() : null;

                    // Type matching is exact and case-sensitive; several aliases share a branch,
                    // and any other text, or a null type, lands in default as skipped.
                    switch (action["type"]?.ToString())
                    {
                        case "setValue":
                        case "write":
                        {
                            // value can be a 2-D array { {"A1","B2"},{"C3","D4"} } or 1-D { "A1","B2" }
                            object val = action.ContainsKey("value") ? action["value"] : null;
                            // Any list counts (the serializer gives ArrayLists): a list of lists
                            // is rows and columns and a flat list one row, so [1,2,3] written at
                            // "A1" fills A1:C1; anything else is written as its ToString text
                            // into one cell, and a missing value writes an empty string.
                            if (val is System.Collections.IList list)
                                WriteRange(rangeAddr, ToRows(list));
                            else
                                WriteRange(rangeAddr, new[] { new[] { val?.ToString() ?? string.Empty } });
                            res["status"] = "ok";
                            break;
                        }

                        case "setFormula":
                        case "formula":
                        {
                            // value can be a 2-D array { {"=A1+B1","=C4"} } or 1-D { "=A1+B1","=C4" }
                            object val = action.ContainsKey("value") ? action["value"] : null;
                            // Same value-shape rules as the write branch, but with asFormula set,
                            // so a single "=SUM(A1:A3)" becomes one formula cell, a list a row
                            // of formulas and a list of lists rows of them.
                            if (val is System.Collections.IList list)
                                WriteRange(rangeAddr, ToRows(list), true);
                            else
                                WriteRange(rangeAddr, new[] { new[] { val?.ToString() ?? string.Empty } }, true);
                            res["status"] = "ok";
                            break;
                        }

                        case "apply_format":
                        case "setFormat":
                        case "format":
                        {
                            // When the format key is absent nothing is applied, yet the status is
                            // still reported as ok.
                            if (action.TryGetValue("format", out var fmt))
                                ApplyFormat(rangeAddr, fmt as Dictionary<string, object>);
                            res["status"] = "ok";
                            break;
                        }

                        case "setFont":
                        {
                            // The font dictionary is handed whole to ApplyFormat, so it must use
                            // ApplyFormat's key names such as fontName and fontBold; any other
                            // format keys it carries, fills or borders included, are applied too.
                            if (action.TryGetValue("font", out var ft))
                                ApplyFormat(rangeAddr, ft as Dictionary<string, object>);
                            res["status"] = "ok";
                            break;
                        }

                        case "setFill":
                        case "setBackground":
                        {
                            // fill wins over color when both are present; either one is wrapped as
                            // a one-key fillColor format so that color parsing stays in
                            // ColorStringToOle.
                            if (action.TryGetValue("fill", out var fill))
                                ApplyFormat(rangeAddr, new Dictionary<string, object> { { "fillColor", fill } });
                            else if (action.TryGetValue("color", out var color))
                                ApplyFormat(rangeAddr, new Dictionary<string, object> { { "fillColor", color } });
                            res["status"] = "ok";
                            break;
                        }

                        case "borders":
                        case "setBorder":
                        case "border":
                        {
                            // A nested border object is passed through under the border key to
                            // ApplyBorder; otherwise the flat keys are renamed into that same
                            // shape, so {style:"dash", color:"red"} becomes {lineStyle:"dash",
                            // color:"red"}.
                            if (action.TryGetValue("border", out var bd))
                                ApplyFormat(rangeAddr, new Dictionary<string, object> { { "border", bd } });
                            else
                            {
                                // Build border dict from flat keys: lineStyle, weight, color
                                var bdict = new Dictionary<string, object>();
                                if (action.TryGetValue("style", out var st)) bdict["lineStyle"] = st;
                                if (action.TryGetValue("weight", out var wg)) bdict["weight"] = wg;
                                if (action.TryGetValue("color", out var cl)) bdict["color"] = cl;
                                // With none of the flat keys present nothing is applied, and the
                                // action still reports ok.
                                if (bdict.Count > 0)
                                    ApplyFormat(rangeAddr, new Dictionary<string, object> { { "border", bdict } });
                            }
                            res["status"] = "ok";
                            break;
                        }

                        case "clearContents":
                            ClearContents(rangeAddr);
                            res["status"] = "ok";
                            break;

                        case "clearFormats":
                            ClearFormats(rangeAddr);
                            res["status"] = "ok";
                            break;

                        // autoFitColumns shares this branch, so it fits row heights as well as
                        // column widths.
                        case "autoFit":
                        case "autoFitColumns":
                            AutoFit(rangeAddr);
                            res["status"] = "ok";
                            break;

                        case "mergeCells":
                            MergeCells(rangeAddr, true);
                            res["status"] = "ok";
                            break;

                        case "unmergeCells":
                            MergeCells(rangeAddr, false);
                            res["status"] = "ok";
                            break;

                        // Unknown types are reported as skipped with a message rather than as
                        // error, which keeps unsupported requests apart from ones that failed
                        // while running.
                        default:
                            res["status"] = "skipped";
                            res["message"] = $"Unknown action type: {action["type"]}";
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception's message goes into the result; the helpers that log do
                    // so before rethrowing, while the unlogged helpers leave this message as the
                    // only record.
                    res["status"] = "error";
                    res["message"] = ex.Message;
                }

                results.Add(res);
            }

            return results;
        }

        // -------------------------------------------------------
        // Color/OLE conversion helper
        // -------------------------------------------------------

        /// <summary>
        /// Converts a hex color string (e.g. "#FF0000" or "FF0000") or OLE BGR integer
        /// to an OLE‑compatible BGR integer for Excel Font.Color / Interior.Color.
        /// Named colors are also accepted: "red", "blue", "green", "yellow", "black",
        /// "white", "cyan", "magenta", "orange", "gray", "grey", "lightgray", "lightgrey",
        /// "darkgray", "darkgrey", "brown", "pink", "purple", "lime".
        /// "none" and "transparent" return xlColorIndexNone, which callers set as the ColorIndex.
        /// Returns null for unrecognized values.
        /// </summary>
        private static object ColorStringToOle(string color)
        {
            // The return type is object so that null can mean "not recognized"; every caller
            // checks for null and then skips the color assignment.
            if (string.IsNullOrEmpty(color))
                return null;

            // A plain decimal integer is taken as an OLE value already and returned without any
            // byte swap, so "255" stays 255; a '#' prefix keeps a digit-only hex value out of this
            // branch.
            var trimmed = color.Trim();
            //  already an OLE integer
            if (int.TryParse(trimmed, out int oleInt))
                return oleInt;

            // Strip optional '#' prefix for hex strings
            string hex = trimmed.StartsWith("#") ? trimmed.TrimStart('#') : trimmed;

            // Exactly six hex digits are required, so short forms such as "F00" fall through to
            // the named colors and end as null.
            if (hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, null, out int rgb))
            {
                // Stored as RGB hex (e.g. 0xFF0000 = red); Excel OLE uses BGR
                int r = (rgb >> 16) & 0xFF;
                int g = (rgb >> 8) & 0xFF;
                int b = rgb & 0xFF;
                // The red and blue bytes trade places: "#FF6600" gives r=0xFF, g=0x66, b=0x00 and
                // returns 0x0066FF.
                return (b << 16) | (g << 8) | r;
            }

            // Named color support
            switch (trimmed.ToLowerInvariant())
            {
                // Names are matched after ToLowerInvariant, so "Red" and "RED" match too; each
                // value here is already in BGR order and is returned without a swap.
                case "black":      return 0;                      // 0x000000
                case "white":      return 16777215;               // 0xFFFFFF
                case "red":        return 255;                    // 0xFF0000 → OLE 0x0000FF
                case "green":      return 32768;                  // 0x008000 → OLE 0x008000
                case "blue":       return 16711680;               // 0x0000FF → OLE 0xFF0000
                case "yellow":     return 65535;                  // 0xFFFF00 → OLE 0x00FFFF
                case "cyan":       return 16776960;               // 0x00FFFF → OLE 0xFFFF00
                case "magenta":    return 16711935;               // 0xFF00FF → OLE 0xFF00FF
                case "orange":     return 42495;                  // 0xFFA500 → OLE 0x00A5FF
                case "gray":
                case "grey":       return 8421504;                // 0x808080
                case "lightgray":
                case "lightgrey":  return 13882323;               // 0xD3D3D3
                case "darkgray":
                case "darkgrey":   return 11119017;               // 0xA9A9A9
                case "brown":      return 2763429;                // 0xA52A2A → OLE 0x2A2AA5
                case "pink":       return 13353215;               // 0xFFC0CB
                case "purple":     return 8388736;                // 0x800080
                case "lime":       return 65280;                  // 0x00FF00 → OLE 0x00FF00
                case "none":
                case "transparent": return XlColorIndex.xlColorIndexNone;
                default:           return null;
            }
        }

        /// <summary>
        /// Parses underline value: accepts bool, "single", "double", or "none".
        /// </summary>
        private static object ParseUnderline(object value)
        {
            // A real bool is checked before the text switch, so true gives single and false gives
            // none without going through string matching.
            if (value is bool boolVal)
                return boolVal ? XlUnderlineStyle.xlUnderlineStyleSingle : XlUnderlineStyle.xlUnderlineStyleNone;

            switch (value?.ToString()?.ToLower())
            {
                case "single":  return XlUnderlineStyle.xlUnderlineStyleSingle;
                case "double":  return XlUnderlineStyle.xlUnderlineStyleDouble;
                case "none":
                case "false":   return XlUnderlineStyle.xlUnderlineStyleNone;
                default: // "true" and unknown → single
                    return XlUnderlineStyle.xlUnderlineStyleSingle;
            }
        }

        /// <summary>
        /// Matching is on the lowered text; both "gray50" and "gray50%" spellings are accepted, and
        /// null or any unknown value gives solid.
        /// </summary>
        private static object ParsePattern(object value)
        {
            switch (value?.ToString()?.ToLower())
            {
                case "solid": return XlPattern.xlPatternSolid;
                case "none": return XlPattern.xlPatternNone;
                case "gray50":
                case "gray50%": return XlPattern.xlPatternGray50;
                case "gray25":
                case "gray25%": return XlPattern.xlPatternGray25;
                case "gray75":
                case "gray75%": return XlPattern.xlPatternGray75;
                default: return XlPattern.xlPatternSolid;
            }
        }

        /// <summary>
        /// Returns the enum boxed as object because the Range alignment properties are typed
        /// object; null and unknown text give general alignment.
        /// </summary>
        private static object ParseHAlign(object value)
        {
            switch (value?.ToString()?.ToLower())
            {
                case "left": return XlHAlign.xlHAlignLeft;
                case "center": return XlHAlign.xlHAlignCenter;
                case "right": return XlHAlign.xlHAlignRight;
                case "fill": return XlHAlign.xlHAlignFill;
                case "justify": return XlHAlign.xlHAlignJustify;
                default: return XlHAlign.xlHAlignGeneral;
            }
        }

        /// <summary>
        /// Both "center" and "middle" give center; null and unknown values give bottom, the same
        /// result as an explicit "bottom".
        /// </summary>
        private static object ParseVAlign(object value)
        {
            switch (value?.ToString()?.ToLower())
            {
                case "top": return XlVAlign.xlVAlignTop;
                case "center":
                case "middle": return XlVAlign.xlVAlignCenter;
                case "bottom": return XlVAlign.xlVAlignBottom;
                case "justify": return XlVAlign.xlVAlignJustify;
                default: return XlVAlign.xlVAlignBottom;
            }
        }

        /// <summary>
        /// Anything other than a Dictionary&lt;string, object&gt; is ignored without error; the
        /// settings go to the range's whole Borders collection, so all its borders get the same
        /// style, weight and color at once.
        /// </summary>
        private static void ApplyBorder(Range range, object borderObj)
        {
            if (borderObj is Dictionary<string, object> bd)
            {
                // Three spellings of the style key are tried in order and the first one present
                // wins; the same out variable is reused, so style holds that first match.
                if (bd.TryGetValue("lineStyle", out var style) ||
                    bd.TryGetValue("style", out style) ||
                    bd.TryGetValue("linestyle", out style))
                    range.Borders.LineStyle = ParseBorderLineStyle(style);

                if (bd.TryGetValue("weight", out var weight))
                    range.Borders.Weight = ParseBorderWeight(weight);

                if (bd.TryGetValue("color", out var color))
                {
                    object oleColor = ColorStringToOle(color.ToString());
                    if (oleColor is XlColorIndex)
                        range.Borders.ColorIndex = oleColor;
                    else if (oleColor != null)
                        range.Borders.Color = oleColor;
                }
            }
        }

        /// <summary>
        /// Each list entry styles one side, applied in list order, so a later entry for the same
        /// side overwrites an earlier one; anything that is not a list (the serializer gives an
        /// ArrayList), and any entry that is not a dictionary, is skipped silently.
        /// </summary>
        private static void ApplyBorders(Range range, object bordersObj)
        {
            // Applies borders to specific sides: edgeLeft, edgeRight, edgeTop, edgeBottom, insideHorizontal, insideVertical
            if (bordersObj is System.Collections.IList borders)
            {
                foreach (var item in borders)
                {
                    if (item is Dictionary<string, object> bd)
                    {
                        // The side defaults to the left edge, so an entry whose type is missing or
                        // not one of the six names below styles the left edge.
                        XlBordersIndex index = XlBordersIndex.xlEdgeLeft;
                        if (bd.TryGetValue("type", out var t))
                        {
                            switch (t?.ToString()?.ToLower())
                            {
                                case "edgeleft": index = XlBordersIndex.xlEdgeLeft; break;
                                case "edgeright": index = XlBordersIndex.xlEdgeRight; break;
                                case "edgetop": index = XlBordersIndex.xlEdgeTop; break;
                                case "edgebottom": index = XlBordersIndex.xlEdgeBottom; break;
                                case "insidehorizontal": index = XlBordersIndex.xlInsideHorizontal; break;
                                case "insidevertical": index = XlBordersIndex.xlInsideVertical; break;
                            }
                        }

                        Border border = range.Borders[index];

                        // Only style and lineStyle are read here, while ApplyBorder also accepts
                        // the lowercase linestyle.
                        if (bd.TryGetValue("style", out var style) ||
                            bd.TryGetValue("lineStyle", out style))
                            border.LineStyle = ParseBorderLineStyle(style);

                        if (bd.TryGetValue("weight", out var weight))
                            border.Weight = ParseBorderWeight(weight);

                        if (bd.TryGetValue("color", out var color))
                        {
                            object oleColor = ColorStringToOle(color.ToString());
                            if (oleColor is XlColorIndex)
                                border.ColorIndex = oleColor;
                            else if (oleColor != null)
                                border.Color = oleColor;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts a border weight value to a Excel XlBorderWeight enum.
        /// Accepts: 1 / "thin" / "light" → xlThin,
        ///          2 / "medium" / "normal" → xlMedium,
        ///          3 / "bold" / "thick" → xlThick
        /// </summary>
        private static object ParseBorderWeight(object value)
        {
            // A null weight gives thin; boxed int and double values go to the int overload, with a
            // double truncated first, so 2.9 becomes 2 and therefore medium.
            if (value == null) return XlBorderWeight.xlThin;

            // Handle numbers
            if (value is int n)
                return ParseBorderWeight(n);
            if (value is double d)
                return ParseBorderWeight((int)d);

            // Other values, such as strings or a long from parsed JSON, are matched on lowered and
            // trimmed text, so a long 2 becomes "2" and still maps to medium; every unknown word
            // falls back to thin.
            switch (value.ToString().ToLower().Trim())
            {
                case "thin":
                case "light":
                case "1":
                    return XlBorderWeight.xlThin;
                case "medium":
                case "normal":
                case "2":
                    return XlBorderWeight.xlMedium;
                case "bold":
                case "thick":
                case "3":
                    return XlBorderWeight.xlThick;
                case "none":
                case "0":
                    return XlBorderWeight.xlThin;  // weight 0 doesn't exist; use thin
                default:
                    return XlBorderWeight.xlThin;
            }
        }

        /// <summary>
        /// Converts an integer weight to XlBorderWeight.
        /// 1 = thin, 2 = medium, 3 = thick
        /// </summary>
        private static object ParseBorderWeight(int value)
        {
            // Zero and any value outside one to three, negatives included, map to thin, so the
            // result is always a valid XlBorderWeight.
            switch (value)
            {
                case 0:
                case 1: return XlBorderWeight.xlThin;
                case 2: return XlBorderWeight.xlMedium;
                case 3: return XlBorderWeight.xlThick;
                default: return XlBorderWeight.xlThin;
            }
        }

        /// <summary>
        /// Converts a border line style value to a Excel XlLineStyle enum.
        /// Accepts: 1 / "continuous" / "solid" / "thin" → xlContinuous,
        ///          0 / "none" → xlLineStyleNone,
        ///          "dash" / "dashed" → xlDash,
        ///          "dotted" / "dot" → xlDot,
        ///          "dashdot" → xlDashDot
        /// </summary>
        private static object ParseBorderLineStyle(object value)
        {
            // A null style means no line, unlike ParseBorderWeight, where null means thin.
            if (value == null) return XlLineStyle.xlLineStyleNone;

            // Handle doubles
            if (value is double d)
                return d == 0.0 ? XlLineStyle.xlLineStyleNone : XlLineStyle.xlContinuous;
            // For numbers only zero against non-zero matters: 0 gives no line and any other value,
            // such as 2 or 0.5, gives continuous.
            if (value is int n)
                return n == 0 ? XlLineStyle.xlLineStyleNone : XlLineStyle.xlContinuous;

            // Text is lowered but not trimmed, so " dash" with a leading space misses its case and
            // falls to the continuous default; "thin" counts as a line style here as well as a
            // weight.
            switch (value.ToString().ToLower())
            {
                case "continuous":
                case "solid":
                case "thin":
                case "1":
                    return XlLineStyle.xlContinuous;
                case "dash":
                case "dashed":
                    return XlLineStyle.xlDash;
                case "dotted":
                case "dot":
                    return XlLineStyle.xlDot;
                case "dashdot":
                    return XlLineStyle.xlDashDot;
                case "none":
                case "0":
                    return XlLineStyle.xlLineStyleNone;
                default: return XlLineStyle.xlContinuous;
            }
        }

        // -------------------------------------------------------
        // Chart creation (embedded charts)
        // -------------------------------------------------------

        /// <summary>
        /// Creates an embedded chart in the active worksheet.
        /// Returns "ok:chart created at ..." on success, or "error:..." on failure.
        /// </summary>
        public static string CreateChart(string rangeAddress, XlChartType chartType, string title, int left, int top, int width, int height)
        {
            // result is set inside the delegate and read after StaHelper.Invoke returns, so it
            // stays null unless the delegate has run by then; failures inside the delegate come
            // back as "error:" text, not as exceptions.
            string result = null;
            // The Application is fetched outside the delegate, while the sheet and range are
            // resolved inside it, within its try.
            var app = GetApp();
            StaHelper.Invoke(delegate
            {
                try
                {
                    var ws = (Worksheet)app.ActiveSheet;
                    var range = ws.Range[rangeAddress];

                    // Add an embedded chart object at the requested location
                    dynamic chartObjs = ws.ChartObjects();
                    // ChartObjects().Add takes left, top, width and height in points, measured
                    // from the sheet's top-left corner.
                    dynamic chartObj = chartObjs.Add(left, top, width, height);
                    dynamic chart = chartObj.Chart;
                    // The type is set before SetSourceData, and the whole range becomes the
                    // source, with Excel deciding series and categories from its layout.
                    chart.ChartType = chartType;
                    chart.SetSourceData(range);

                    // A null or empty title leaves the chart's own title setting unchanged.
                    if (!string.IsNullOrEmpty(title))
                    {
                        chart.HasTitle = true;
                        chart.ChartTitle.Text = title;
                    }
                    // Only plain pie, doughnut and plain scatter lose the legend; every other type
                    // keeps one, including the 3-D pie that CreatePieChart can request.
                    chart.HasLegend = (chartType != XlChartType.xlPie && chartType != XlChartType.xlDoughnut && chartType != XlChartType.xlXYScatter);

                    // The success text echoes the requested geometry, such as "ok:chart created at
                    // (10,20) size 400x300".
                    result = $"ok:chart created at ({left},{top}) size {width}x{height}";
                }
                catch (Exception ex)
                {
                    LogManager.Error("CreateChart failed", ex);
                    result = "error:" + ex.Message;
                }
            });
            return result;
        }

        public static string CreatePieChart(string rangeAddress, string title, bool has3D, int left, int top, int width, int height)
        {
            // The wrappers differ only in the chart type they choose; title, legend and result
            // text all come from CreateChart.
            var type = has3D ? XlChartType.xl3DPie : XlChartType.xlPie;
            return CreateChart(rangeAddress, type, title, left, top, width, height);
        }

        public static string CreateBarChart(string rangeAddress, string title, bool stacked, bool horizontal, int left, int top, int width, int height)
        {
            XlChartType type;
            // horizontal picks bar types and otherwise column types; within each, stacked picks
            // stacked over clustered.
            if (horizontal)
                type = stacked ? XlChartType.xlBarStacked : XlChartType.xlBarClustered; // xlBarStacked = 58, xlBarClustered = 57
            else
                type = stacked ? XlChartType.xlColumnStacked : XlChartType.xlColumnClustered; // xlColumnStacked = 52, xlColumnClustered = 51

            return CreateChart(rangeAddress, type, title, left, top, width, height);
        }

        public static string CreateLineChart(string rangeAddress, string title, bool stacked, int left, int top, int width, int height)
        {
            var type = stacked ? XlChartType.xlLineStacked : XlChartType.xlLine; // xlLineStacked = 63, xlLine = 4
            return CreateChart(rangeAddress, type, title, left, top, width, height);
        }

        /// <summary>
        /// Builds the series from two separate ranges rather than one source block: the y range is
        /// added as a new series and the x range is then attached as its XValues.
        /// </summary>
        public static string CreateScatterChart(string xRange, string yRange, string title, bool showLine, int left, int top, int width, int height)
        {
            try
            {
                var app = GetApp();
                var ws = (Worksheet)app.ActiveSheet;
                var xR = ws.Range[xRange];
                var yR = ws.Range[yRange];
                dynamic chartObjs = ws.ChartObjects();
                dynamic chartObj = chartObjs.Add(left, top, width, height);
                dynamic chart = chartObj.Chart;
                chart.ChartType = showLine ? XlChartType.xlXYScatterLines : XlChartType.xlXYScatter; // xlXYScatterLines = 74
                chart.SeriesCollection().Add(yR);
                // The x range is attached to series 1, which the code takes to be the series added
                // on the line before.
                chart.SeriesCollection(1).XValues = xR;
                if (!string.IsNullOrEmpty(title))
                {
                    chart.HasTitle = true;
                    chart.ChartTitle.Text = title;
                }
                // The legend is always turned off for this chart, whatever the title or data.
                chart.HasLegend = false;
                return $"ok:scatter chart created at ({left},{top}) size {width}x{height}";
            }
            catch (Exception ex)
            {
                LogManager.Error("CreateScatterChart failed", ex);
                return "error:" + ex.Message;
            }
        }

        public static string CreateAreaChart(string rangeAddress, string title, bool stacked, int left, int top, int width, int height)
        {
            var type = stacked ? XlChartType.xlAreaStacked : XlChartType.xlArea; // xlAreaStacked = 76, xlArea = 1
            return CreateChart(rangeAddress, type, title, left, top, width, height);
        }

        public static string CreateDoughnutChart(string rangeAddress, string title, int left, int top, int width, int height)
            => CreateChart(rangeAddress, XlChartType.xlDoughnut, title, left, top, width, height);

        public static string CreateRadarChart(string rangeAddress, string title, bool filled, int left, int top, int width, int height)
        {
            var type = filled ? XlChartType.xlRadarFilled : XlChartType.xlRadar; // xlRadarFilled = 82
            return CreateChart(rangeAddress, type, title, left, top, width, height);
        }

        /// <summary>
        /// Same steps as the scatter builder plus a third range: y values form series 1, x values
        /// become its XValues and sizeRange its BubbleSizes, so the three ranges are expected to
        /// line up point for point.
        /// </summary>
        public static string CreateBubbleChart(string xRange, string yRange, string sizeRange, string title, int left, int top, int width, int height)
        {
            try
            {
                var app = GetApp();
                var ws = (Worksheet)app.ActiveSheet;
                var xR = ws.Range[xRange];
                var yR = ws.Range[yRange];
                var sR = ws.Range[sizeRange];
                dynamic chartObjs = ws.ChartObjects();
                dynamic chartObj = chartObjs.Add(left, top, width, height);
                dynamic chart = chartObj.Chart;
                // The bubble type is set before any series is added, so the added y range is taken
                // as bubble data.
                chart.ChartType = XlChartType.xlBubble;
                chart.SeriesCollection().Add(yR);
                chart.SeriesCollection(1).XValues = xR;
                chart.SeriesCollection(1).BubbleSizes = sR;
                if (!string.IsNullOrEmpty(title))
                {
                    chart.HasTitle = true;
                    chart.ChartTitle.Text = title;
                }
                chart.HasLegend = false;
                return $"ok:bubble chart created at ({left},{top}) size {width}x{height}";
            }
            catch (Exception ex)
            {
                LogManager.Error("CreateBubbleChart failed", ex);
                return "error:" + ex.Message;
            }
        }

        // -------------------------------------------------------
        // Shapes insertion
        // -------------------------------------------------------

        /// <summary>
        /// Inserts an Excel shape.
        /// Returns "ok:... " on success, or "error:..." on failure.
        /// </summary>
        public static string InsertShape(string shapeType, string rangeAddress, string text,
            int left, int top, int width, int height,
            string fillColor, string lineColor)
        {
            // ParseShapeType maps unknown names to a rectangle, so any shapeType string yields a
            // shape, and the literal "textbox" is told apart from a rectangle by its text because
            // both map to the same type.
            string result = null;
            var app = GetApp();
            StaHelper.Invoke(delegate
            {
                try
                {
                    var ws = (Worksheet)app.ActiveSheet;
                    var msoShape = ParseShapeType(shapeType);

                    // A range places the shape at its top-left corner when left and top are both
                    // left out (they then arrive as 0).
                    if (!string.IsNullOrEmpty(rangeAddress) && left == 0 && top == 0)
                    {
                        var anchor = ws.Range[rangeAddress];
                        left = Convert.ToInt32(anchor.Left);
                        top = Convert.ToInt32(anchor.Top);
                    }

                    // Handle textbox specially
                    if (msoShape == Core.MsoAutoShapeType.msoShapeRectangle && shapeType?.ToLower() == "textbox")
                    {
                        // Both tests are needed because rectangle is also the fallback for unknown
                        // names; only "textbox" in any case reaches this branch, and a textbox
                        // always sets text, fill and line, using the defaults below when no color
                        // parses.
                        var tb = ws.Shapes.AddTextbox(Core.MsoTextOrientation.msoTextOrientationHorizontal, left, top, width, height);
                        tb.TextFrame.Characters().Text = text ?? "";
                        tb.Fill.ForeColor.RGB = ParseColor(fillColor, 0xFFFFFF);  // white fill
                        tb.Line.ForeColor.RGB = ParseColor(lineColor, 0xCCCCCC);
                        result = $"ok:textbox inserted at ({left},{top})";
                        // This return leaves only the delegate, so the textbox result set just
                        // above is what the method returns.
                        return;
                    }

                    var shape = ws.Shapes.AddShape(msoShape, left, top, width, height);

                    if (!string.IsNullOrEmpty(text))
                        shape.TextFrame.Characters().Text = text;

                    // For ordinary shapes fill and line colors are set only when one is given and
                    // read as a color; otherwise the shape keeps the formatting Excel gives a new
                    // shape.
                    if (!string.IsNullOrEmpty(fillColor) && ColorStringToOle(fillColor) is int fillOle)
                        shape.Fill.ForeColor.RGB = fillOle;

                    if (!string.IsNullOrEmpty(lineColor) && ColorStringToOle(lineColor) is int lineOle)
                        shape.Line.ForeColor.RGB = lineOle;

                    // The message repeats shapeType as passed, so an unknown name is reported even
                    // though a rectangle was drawn.
                    result = $"ok:{shapeType} inserted at ({left},{top}) size {width}x{height}";
                }
                catch (Exception ex)
                {
                    LogManager.Error("InsertShape failed", ex);
                    result = "error:" + ex.Message;
                }
            });
            return result;
        }

        /// <summary>
        /// Inserts a hyperlink on a range/cell.
        /// </summary>
        public static string InsertHyperlink(string rangeAddress, string url, string displayText, string tooltip)
        {
            string result = null;
            var app = GetApp();
            StaHelper.Invoke(delegate
            {
                try
                {
                    var ws = (Worksheet)app.ActiveSheet;
                    var r = ws.Range[rangeAddress];

                    // Display text is written into the range first; when none is given, no value
                    // is written here.
                    if (!string.IsNullOrEmpty(displayText))
                        r.Value2 = displayText;

                    // The arguments are anchor, address, an empty sub-address, the screen tip and
                    // empty display text; a missing tooltip falls back to the URL itself.
                    ws.Hyperlinks.Add(r, url, "", tooltip ?? url, "");
                    result = $"ok:hyperlink added to {rangeAddress}";
                }
                catch (Exception ex)
                {
                    LogManager.Error("InsertHyperlink failed", ex);
                    result = "error:" + ex.Message;
                }
            });
            return result;
        }

        /// <summary>
        /// Adds an attached note (comment) to a range.
        /// </summary>
        public static string AddComment(string rangeAddress, string text)
        {
            string result = null;
            var app = GetApp();
            StaHelper.Invoke(delegate
            {
                try
                {
                    var ws = (Worksheet)app.ActiveSheet;
                    var r = ws.Range[rangeAddress];
                    r.AddComment(text);

                    // Set the comment font to Yu Gothic 9pt.
                    try
                    {
                        // This inner try is separate so that a failure while setting the font
                        // still returns ok, since the comment itself was already added.
                        var font = r.Comment.Shape.TextFrame.Characters().Font;
                        font.Name = "Yu Gothic";
                        font.Size = 9;
                    }
                    catch
                    {
                        // Comment shape may not be accessible; ignore.
                    }
                    result = $"ok:comment added to {rangeAddress}";
                }
                catch (Exception ex)
                {
                    LogManager.Error("AddComment failed", ex);
                    result = "error:" + ex.Message;
                }
            });
            return result;
        }

        /// <summary>
        /// Clears all comments on a range.
        /// </summary>
        public static string ClearComments(string rangeAddress)
        {
            // Same delegate pattern as AddComment; success reports the address whether or not the
            // range held any comments to remove.
            string result = null;
            var app = GetApp();
            StaHelper.Invoke(delegate
            {
                try
                {
                    var ws = (Worksheet)app.ActiveSheet;
                    var r = ws.Range[rangeAddress];
                    r.ClearComments();
                    result = $"ok:comments cleared on {rangeAddress}";
                }
                catch (Exception ex)
                {
                    LogManager.Error("ClearComments failed", ex);
                    result = "error:" + ex.Message;
                }
            });
            return result;
        }

        // -------------------------------------------------------
        // Shape/hyperlink/comment helpers
        // -------------------------------------------------------

        /// <summary>
        /// Parses a shape type string (e.g. "rectangle", "oval", "arrow") to Core.MsoAutoShapeType.
        /// </summary>
        private static Core.MsoAutoShapeType ParseShapeType(string type)
        {
            // The name is lowered and trimmed; a null type gives null through the ?. chain and
            // falls to the rectangle default, as does any name not listed.
            switch (type?.ToLower().Trim())
            {
                case "rectangle":
                case "rect": return Core.MsoAutoShapeType.msoShapeRectangle;
                case "roundrect":
                case "rounded rectangle": return Core.MsoAutoShapeType.msoShapeRoundedRectangle;
                case "oval":
                case "circle":
                case "ellipse": return Core.MsoAutoShapeType.msoShapeOval;
                case "arrow":
                case "rightarrow": return Core.MsoAutoShapeType.msoShapeRightArrow;
                case "leftarrow": return Core.MsoAutoShapeType.msoShapeLeftArrow;
                case "uparrow": return Core.MsoAutoShapeType.msoShapeUpArrow;
                case "downarrow": return Core.MsoAutoShapeType.msoShapeDownArrow;
                case "doublearrow":
                case "leftrightarrow": return Core.MsoAutoShapeType.msoShapeLeftRightArrow;
                case "textbox": return Core.MsoAutoShapeType.msoShapeRectangle;  // handled separately
                case "heart": return Core.MsoAutoShapeType.msoShapeHeart;
                case "star":
                case "5pointstar": return Core.MsoAutoShapeType.msoShape5pointStar;
                case "callout":
                case "roundedcallout": return Core.MsoAutoShapeType.msoShapeRoundedRectangularCallout;
                case "cube": return Core.MsoAutoShapeType.msoShapeCube;
                case "diamond": return Core.MsoAutoShapeType.msoShapeDiamond;
                case "hexagon": return Core.MsoAutoShapeType.msoShapeHexagon;
                case "pentagon": return Core.MsoAutoShapeType.msoShapePentagon;
                case "octagon": return Core.MsoAutoShapeType.msoShapeOctagon;
                case "sun": return Core.MsoAutoShapeType.msoShapeSun;
                case "moon": return Core.MsoAutoShapeType.msoShapeMoon;
                case "cloud": return Core.MsoAutoShapeType.msoShapeCloud;
                case "lightning":
                case "lightningbolt": return Core.MsoAutoShapeType.msoShapeLightningBolt;
                case "smiley":
                case "smileyface": return Core.MsoAutoShapeType.msoShapeSmileyFace;
                default: return Core.MsoAutoShapeType.msoShapeRectangle;
            }
        }

        /// <summary>
        /// Parses a hex color string (e.g. "#FF6600") to an OLE‑BGR integer
        /// for shape fill and line colors.
        /// </summary>
        private static int ParseColor(string color, int defaultRgb)
        {
            // Unlike ColorStringToOle, only '#'-prefixed six-digit hex is read here; names, bare
            // hex and decimal integers all give defaultRgb.
            if (string.IsNullOrEmpty(color))
                return defaultRgb;

            try
            {
                // Strip '#' if present
                if (color.StartsWith("#"))
                {
                    string hex = color.TrimStart('#');
                    if (hex.Length == 6 &&
                        int.TryParse(hex, NumberStyles.HexNumber, null, out int rgb))
                    {
                        // RGB → BGR swap
                        int r = (rgb >> 16) & 0xFF;
                        int g = (rgb >> 8) & 0xFF;
                        int b = rgb & 0xFF;
                        // Same red and blue swap as ColorStringToOle: "#336699" gives r=0x33,
                        // g=0x66, b=0x99 and returns 0x996633.
                        return (b << 16) | (g << 8) | r;
                    }
                }
            }
            catch { }

            // Reached for anything that did not parse, so each caller chooses its own fallback
            // through defaultRgb.
            return defaultRgb;
        }
    }
}
