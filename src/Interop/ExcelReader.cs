/*
 * Reads from the active worksheet of the running Excel application. ReadRange, GetFormats and
 * GetFormulas never throw: each returns a dictionary holding either its result under "values",
 * "formats" or "formulas", or the exception message under "error". CopyRangeAsImage copies a
 * bitmap of a range to the clipboard and saves it as a PNG, and reports the outcome as a string.
 * All of them obtain Excel through GetApp, so a missing application surfaces as an exception caught
 * on each method's error path.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Microsoft.Office.Interop.Excel;
using ExcelAiAddin.Utils;

namespace ExcelAiAddin.Interop
{
    /// <summary>
    /// Excel reading helpers.
    /// </summary>
    public static class ExcelReader
    {
        /// <summary>
        /// Returns null when the add-in global or its Application cannot be read; callers then fail
        /// at app.ActiveSheet, and their own catch turns that into an error result.
        /// </summary>
        private static Application GetApp()
        {
            try { return Globals.ThisAddIn?.Application; }
            catch { return null; }
        }

        /// <summary>
        /// Read cell values from a range as a 2D jagged array under "values", adding the formulas
        /// under "formulas" and the formatting under "styles" when asked.
        /// </summary>
        public static Dictionary<string, object> ReadRange(string rangeAddress, bool includeFormulas, bool includeStyles)
        {
            var result = new Dictionary<string, object>();
            try
            {
                var app = GetApp();
                Range range = ((Worksheet)app.ActiveSheet).Range[rangeAddress];
                result["values"] = ConvertToJaggedArray(range.Value2);
                if (includeFormulas)
                    result["formulas"] = ConvertToJaggedArray(range.Formula);
                if (includeStyles)
                    result["styles"] = ExtractStyles(range);
            }
            catch (Exception ex)
            {
                LogManager.Error("ReadRange failed", ex);
                result["error"] = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Extract formatting (font, color, fill, alignment, borders) from an Excel range.
        /// </summary>
        public static Dictionary<string, object> GetFormats(string rangeAddress)
        {
            var result = new Dictionary<string, object>();
            try
            {
                var app = GetApp();
                // The address is resolved against whichever sheet is active at call time. An
                // invalid address throws and is caught below.
                Range range = ((Worksheet)app.ActiveSheet).Range[rangeAddress];
                result["formats"] = ExtractStyles(range);
            }
            catch (Exception ex)
            {
                LogManager.Error("GetFormats failed", ex);
                // Only the message reaches the caller; the full exception goes to the log.
                result["error"] = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Read formula strings from a range as a 2D jagged array.
        /// </summary>
        public static Dictionary<string, object> GetFormulas(string rangeAddress)
        {
            var result = new Dictionary<string, object>();
            try
            {
                var app = GetApp();
                Range range = ((Worksheet)app.ActiveSheet).Range[rangeAddress];
                // Excel returns a single value for one cell and a 1-based two-dimensional array
                // for several cells, and ConvertToJaggedArray handles both shapes.
                result["formulas"] = ConvertToJaggedArray(range.Formula);
            }
            catch (Exception ex)
            {
                LogManager.Error("GetFormulas failed", ex);
                result["error"] = ex.Message;
            }
            return result;
        }

        private static object[][] ConvertToJaggedArray(object value)
        {
            // A null value yields an array with no rows.
            if (value == null)
                return new object[0][];
            if (value is object[,] arr)
            {
                int rows = arr.GetLength(0);
                int cols = arr.GetLength(1);
                var jagged = new object[rows][];
                for (int i = 0; i < rows; i++)
                {
                    jagged[i] = new object[cols];
                    for (int j = 0; j < cols; j++)
                        jagged[i][j] = arr[i + 1, j + 1] ?? "";
                }
                return jagged;
            }
            // A single cell becomes a one-by-one array holding its string form, e.g. "=A1+1" gives
            // [["=A1+1"]].
            return new object[][] { new object[] { value?.ToString() ?? "" } };
        }

        private static Dictionary<string, object> ExtractStyles(Range range)
        {
            var styles = new Dictionary<string, object>();
            // If any property read throws, the empty catch keeps only the groups stored before the
            // failure, and GetFormats still returns them under "formats" with no error entry.
            try
            {
                styles["font"] = new Dictionary<string, object>
                {
                    { "bold", range.Font.Bold },
                    { "italic", range.Font.Italic },
                    { "size", range.Font.Size },
                    { "name", range.Font.Name },
                    { "color", range.Font.Color?.ToString() }
                };

                styles["fill"] = new Dictionary<string, object>
                {
                    { "color", range.Interior.Color?.ToString() },
                    { "pattern", range.Interior.Pattern?.ToString() }
                };

                styles["alignment"] = new Dictionary<string, object>
                {
                    { "horizontal", range.HorizontalAlignment?.ToString() },
                    { "vertical", range.VerticalAlignment?.ToString() },
                    { "wrapText", range.WrapText }
                };

                styles["border"] = new Dictionary<string, object>
                {
                    { "weight", range.Borders.LineStyle?.ToString() }
                };

                styles["numberFormat"] = range.NumberFormat?.ToString();
            }
            catch { }

            return styles;
        }

        /// <summary>
        /// Copy a range to clipboard and convert it to PNG.
        /// </summary>
        public static string CopyRangeAsImage(string rangeAddress, string outputPath)
        {
            // Windows Forms clipboard calls need an STA thread, so the whole copy-and-save runs
            // inside StaHelper.Invoke and its string result is returned.
            return StaHelper.Invoke(() =>
            {
                try
                {
                    var app = GetApp();
                    Range range = ((Worksheet)app.ActiveSheet).Range[rangeAddress];
                    // Copying the range as it appears on screen, in bitmap form, replaces the
                    // user's clipboard contents with the image that GetImage then reads back.
                    range.CopyPicture(
                        XlPictureAppearance.xlScreen,
                        XlCopyPictureFormat.xlBitmap);
                    // Disposed when the delegate returns, releasing the bitmap's handles.
                    using var clipboard = System.Windows.Forms.Clipboard.GetImage();
                    // A missing image is reported with a "Failed:" prefix, while exceptions use
                    // "error:" and success uses "ok:" followed by the saved path.
                    if (clipboard == null)
                        return "Failed: clipboard image is null";
                    clipboard.Save(outputPath, ImageFormat.Png);
                    return $"ok:{outputPath}";
                }
                catch (Exception ex)
                {
                    LogManager.Error("CopyRangeAsImage failed", ex);
                    return $"error:{ex.Message}";
                }
            });
        }
    }
}
