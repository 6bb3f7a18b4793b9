/*
 * Stand-in for Excel's object model (Microsoft.Office.Interop.Excel), the host program the add-in
 * runs in, which no package registry serves and which runs only on Windows. It is a plain model,
 * not a rebuilt Excel: it holds only the types and members the add-in uses, in the call forms it
 * uses (ws.Range[address], range.Cells.Resize[rows, cols], range.Borders[index],
 * Characters().Text, ChartObjects() reached through dynamic). Values and formats that are set are
 * stored per cell and read back; nothing is calculated, drawn or written as a real workbook.
 * Workbooks.Open makes a workbook with one empty sheet, or the cells of a copy saved with
 * SaveCopyAs, and Range.Select raises SheetSelectionChange as a user's click would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Keeps each workbook's single sheet as a dictionary of cells keyed by (row, column); ranges,
    /// the format views and the Application events all work on those cells in process.
    /// </summary>
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_WindowActivateEventHandler(Workbook Wb, Window Wn);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);

    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
            Windows = new Windows(this);
        }

        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WindowActivateEventHandler WindowActivate;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;

        public Workbooks Workbooks { get; }
        public Windows Windows { get; }
        public Workbook ActiveWorkbook { get; private set; }
        public Window ActiveWindow => ActiveWorkbook?.Window;
        public object ActiveSheet => ActiveWorkbook?.Sheet;
        public object Selection { get; private set; }

        internal void Activate(Workbook wb)
        {
            ActiveWorkbook = wb;
            Selection = wb?.Sheet.Range["A1"];
            if (wb == null) return;
            WorkbookActivate?.Invoke(wb);
            WindowActivate?.Invoke(wb, wb.Window);
        }

        internal void RaiseOpen(Workbook wb) => WorkbookOpen?.Invoke(wb);

        internal bool RaiseBeforeClose(Workbook wb)
        {
            bool cancel = false;
            WorkbookBeforeClose?.Invoke(wb, ref cancel);
            return cancel;
        }

        internal void Select(Range range)
        {
            Selection = range;
            SheetSelectionChange?.Invoke(range.Worksheet, range);
        }
    }

    public class Workbooks
    {
        private readonly Application _app;
        internal readonly List<Workbook> Items = new List<Workbook>();
        /// <summary>Cells of the copies saved with SaveCopyAs, by full path.</summary>
        internal static readonly Dictionary<string, Dictionary<(int, int), Cell>> SavedCopies =
            new Dictionary<string, Dictionary<(int, int), Cell>>();

        internal Workbooks(Application app) => _app = app;

        public int Count => Items.Count;

        public Workbook Open(string Filename)
        {
            // Any path gives a workbook here, even one with no file behind it, while Excel throws
            // a COMException when the file cannot be opened.
            string fullName = Path.GetFullPath(Filename);
            var wb = new Workbook(_app, fullName);
            if (SavedCopies.TryGetValue(fullName, out var cells))
                foreach (var kv in cells)
                    wb.Sheet.Cells[kv.Key] = kv.Value.Copy();
            Items.Add(wb);
            _app.RaiseOpen(wb);
            _app.Activate(wb);
            return wb;
        }
    }

    public class Windows
    {
        private readonly Application _app;

        internal Windows(Application app) => _app = app;

        public int Count => _app.Workbooks.Count;
    }

    public class Window
    {
        private static int _lastHwnd;

        /// <summary>A number of its own for each window made, as a window handle is.</summary>
        public int Hwnd { get; } = ++_lastHwnd;
    }

    public class Workbook
    {
        private readonly Application _app;

        internal Workbook(Application app, string fullName)
        {
            _app = app;
            FullName = fullName;
            Window = new Window();
            Sheet = new Worksheet(app, "Sheet1");
        }

        internal Window Window { get; }
        internal Worksheet Sheet { get; }

        public string FullName { get; }
        public string Name => Path.GetFileName(FullName);
        public bool Saved { get; set; }

        public void SaveCopyAs(object Filename)
        {
            string path = Path.GetFullPath(Filename.ToString());
            File.WriteAllText(path, "");
            Workbooks.SavedCopies[path] = Sheet.Cells.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
        }

        /// <summary>
        /// SaveChanges is ignored and nothing is saved; Excel saves the workbook first when it is
        /// true.
        /// </summary>
        public void Close(object SaveChanges = null)
        {
            if (_app.RaiseBeforeClose(this)) return;
            _app.Workbooks.Items.Remove(this);
            if (_app.ActiveWorkbook == this)
                _app.Activate(_app.Workbooks.Items.LastOrDefault());
        }
    }

    internal class Cell
    {
        public object Value;
        public string Formula;
        public Comment Comment;
        public Dictionary<string, object> Format = new Dictionary<string, object>();

        public Cell Copy() => new Cell { Value = Value, Formula = Formula, Format = new Dictionary<string, object>(Format) };
    }

    public class Worksheet
    {
        private readonly Application _app;
        internal readonly Dictionary<(int, int), Cell> Cells = new Dictionary<(int, int), Cell>();
        private readonly ChartObjects _chartObjects = new ChartObjects();

        internal Worksheet(Application app, string name)
        {
            _app = app;
            Name = name;
        }

        internal Application App => _app;

        public string Name { get; set; }
        public Shapes Shapes { get; } = new Shapes();
        public Hyperlinks Hyperlinks { get; } = new Hyperlinks();

        /// <summary>Used as ws.Range["A1:B2"], like Excel's indexed Range property.</summary>
        public Indexer Range => new Indexer((cell1, cell2) => Microsoft.Office.Interop.Excel.Range.Parse(this, cell1, cell2));

        /// <summary>
        /// Index is ignored and the whole collection comes back; Excel returns the single chart
        /// object the index names.
        /// </summary>
        public object ChartObjects(object Index = null) => _chartObjects;

        internal Cell CellAt(int row, int col)
        {
            if (!Cells.TryGetValue((row, col), out var cell))
                Cells[(row, col)] = cell = new Cell();
            return cell;
        }
    }

    /// <summary>Gives the form Name[a, b] to Excel's parameterized properties.</summary>
    public class Indexer
    {
        private readonly Func<object, object, Range> _get;

        internal Indexer(Func<object, object, Range> get) => _get = get;

        public Range this[object Cell1, object Cell2 = null] => _get(Cell1, Cell2);
    }

    public class Range
    {
        private enum Part { Cells, Rows, Columns }

        private readonly int _row, _col, _rows, _cols;
        private readonly Part _part;

        private Range(Worksheet sheet, int row, int col, int rows, int cols, Part part = Part.Cells)
        {
            Worksheet = sheet;
            _row = row;
            _col = col;
            _rows = rows;
            _cols = cols;
            _part = part;
        }

        /// <summary>
        /// Reads A1 references such as "B2", "$B$2:D5" or "Sheet1!B2:D5"; the sheet part is not
        /// looked up. A range as the first argument gives that range, as the second its span.
        /// </summary>
        internal static Range Parse(Worksheet sheet, object cell1, object cell2)
        {
            var first = cell1 as Range ?? FromAddress(sheet, cell1.ToString());
            if (cell2 == null) return first;
            var last = cell2 as Range ?? FromAddress(sheet, cell2.ToString());
            int row = Math.Min(first._row, last._row), col = Math.Min(first._col, last._col);
            int endRow = Math.Max(first._row + first._rows, last._row + last._rows);
            int endCol = Math.Max(first._col + first._cols, last._col + last._cols);
            return new Range(sheet, row, col, endRow - row, endCol - col);
        }

        private static Range FromAddress(Worksheet sheet, string address)
        {
            string a = address.Substring(address.LastIndexOf('!') + 1).Replace("$", "").ToUpperInvariant();
            var m = Regex.Match(a, @"^([A-Z]{1,3})(\d+)(?::([A-Z]{1,3})(\d+))?$");
            // Whole columns or rows such as A:C or 2:4, and defined names, throw ArgumentException
            // here, while Excel accepts them and reports a bad address with a COMException.
            if (!m.Success)
                throw new ArgumentException("Invalid range address: " + address);
            int r1 = int.Parse(m.Groups[2].Value), c1 = ColumnNumber(m.Groups[1].Value);
            int r2 = m.Groups[3].Success ? int.Parse(m.Groups[4].Value) : r1;
            int c2 = m.Groups[3].Success ? ColumnNumber(m.Groups[3].Value) : c1;
            return new Range(sheet, Math.Min(r1, r2), Math.Min(c1, c2), Math.Abs(r2 - r1) + 1, Math.Abs(c2 - c1) + 1);
        }

        private static int ColumnNumber(string letters) => letters.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);

        private static string ColumnLetters(int col)
        {
            string s = "";
            for (; col > 0; col = (col - 1) / 26)
                s = (char)('A' + (col - 1) % 26) + s;
            return s;
        }

        public Worksheet Worksheet { get; }

        /// <summary>Excel's Address; false for both arguments gives the relative form A1:B2.</summary>
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null)
        {
            string r = RowAbsolute is false ? "" : "$", c = ColumnAbsolute is false ? "" : "$";
            string topLeft = c + ColumnLetters(_col) + r + _row;
            if (_rows == 1 && _cols == 1) return topLeft;
            return topLeft + ":" + c + ColumnLetters(_col + _cols - 1) + r + (_row + _rows - 1);
        }

        /// <summary>Position in points, with every column 48 points wide and every row 15 high (Excel's defaults).</summary>
        public object Left => (_col - 1) * 48.0;
        public object Top => (_row - 1) * 15.0;

        public int Count => _part == Part.Rows ? _rows : _part == Part.Columns ? _cols : _rows * _cols;
        public Range Rows => new Range(Worksheet, _row, _col, _rows, _cols, Part.Rows);
        public Range Columns => new Range(Worksheet, _row, _col, _rows, _cols, Part.Columns);
        public Range Cells => new Range(Worksheet, _row, _col, _rows, _cols);

        /// <summary>Used as range.Resize[rows, columns], keeping the top-left cell.</summary>
        public Indexer Resize => new Indexer((rows, cols) =>
            new Range(Worksheet, _row, _col, Convert.ToInt32(rows), Convert.ToInt32(cols)));

        private IEnumerable<Cell> AllCells()
        {
            for (int r = 0; r < _rows; r++)
                for (int c = 0; c < _cols; c++)
                    yield return Worksheet.CellAt(_row + r, _col + c);
        }

        /// <summary>One cell gives its value; several give a 1-based [rows, columns] array.</summary>
        private object Read(Func<Cell, object> get)
        {
            if (_rows == 1 && _cols == 1)
                return get(Worksheet.CellAt(_row, _col));
            var values = (object[,])Array.CreateInstance(typeof(object), new[] { _rows, _cols }, new[] { 1, 1 });
            for (int r = 0; r < _rows; r++)
                for (int c = 0; c < _cols; c++)
                    values[r + 1, c + 1] = get(Worksheet.CellAt(_row + r, _col + c));
            return values;
        }

        /// <summary>An array fills the cells from its first element; a single value fills every cell.</summary>
        private void Write(object value, Action<Cell, object> set)
        {
            if (value is Array arr && arr.Rank == 2)
            {
                int r0 = arr.GetLowerBound(0), c0 = arr.GetLowerBound(1);
                // Cells beyond the array's size keep their contents here; Excel fills them with
                // #N/A.
                for (int r = 0; r < Math.Min(_rows, arr.GetLength(0)); r++)
                    for (int c = 0; c < Math.Min(_cols, arr.GetLength(1)); c++)
                        set(Worksheet.CellAt(_row + r, _col + c), arr.GetValue(r0 + r, c0 + c));
            }
            else
            {
                foreach (var cell in AllCells()) set(cell, value);
            }
        }

        public object Value2
        {
            get => Read(cell => cell.Value);
            set => Write(value, (cell, v) => { cell.Value = v; cell.Formula = null; });
        }

        /// <summary>A constant reads back as its text; a formula is stored as written, not calculated.</summary>
        public object Formula
        {
            get => Read(cell => cell.Formula ?? cell.Value?.ToString() ?? "");
            set => Write(value, (cell, v) =>
            {
                string text = v?.ToString() ?? "";
                cell.Formula = text.StartsWith("=") ? text : null;
                cell.Value = text.StartsWith("=") ? null : v;
            });
        }

        /// <summary>A format the cells share, or null when they differ, as Excel reports mixed formats.</summary>
        internal object GetFormat(string name)
        {
            var values = AllCells().Select(c => c.Format.TryGetValue(name, out var v) ? v : null).Distinct().ToList();
            return values.Count == 1 ? values[0] : null;
        }

        internal void SetFormat(string name, object value)
        {
            foreach (var cell in AllCells()) cell.Format[name] = value;
        }

        public Font Font => new Font(this);
        public Interior Interior => new Interior(this);
        public Borders Borders => new Borders(this);

        public object HorizontalAlignment { get => GetFormat(nameof(HorizontalAlignment)); set => SetFormat(nameof(HorizontalAlignment), value); }
        public object VerticalAlignment { get => GetFormat(nameof(VerticalAlignment)); set => SetFormat(nameof(VerticalAlignment), value); }
        public object WrapText { get => GetFormat(nameof(WrapText)); set => SetFormat(nameof(WrapText), value); }
        public object IndentLevel { get => GetFormat(nameof(IndentLevel)); set => SetFormat(nameof(IndentLevel), value); }
        public object NumberFormat { get => GetFormat(nameof(NumberFormat)); set => SetFormat(nameof(NumberFormat), value); }
        public object ColumnWidth { get => GetFormat(nameof(ColumnWidth)); set => SetFormat(nameof(ColumnWidth), value); }
        public object RowHeight { get => GetFormat(nameof(RowHeight)); set => SetFormat(nameof(RowHeight), value); }

        public object ClearContents()
        {
            foreach (var cell in AllCells()) { cell.Value = null; cell.Formula = null; }
            return true;
        }

        public object ClearFormats()
        {
            foreach (var cell in AllCells()) cell.Format.Clear();
            return true;
        }

        /// <summary>
        /// Nothing is resized; Excel sets column widths or row heights to fit the contents.
        /// </summary>
        public object AutoFit() => true;

        /// <summary>
        /// Only a MergeCells flag is stored and Across is ignored; Excel joins the cells into one,
        /// and with Across true merges each row separately.
        /// </summary>
        public void Merge(object Across = null) => SetFormat("MergeCells", true);

        public void UnMerge() => SetFormat("MergeCells", false);

        /// <summary>Nothing is drawn, so no picture reaches the clipboard.</summary>
        public object CopyPicture(XlPictureAppearance Appearance, XlCopyPictureFormat Format) => true;

        public Comment Comment => Worksheet.CellAt(_row, _col).Comment;

        /// <summary>
        /// A cell that already has a comment gets it replaced here; Excel raises an error in that
        /// case.
        /// </summary>
        public Comment AddComment(object Text = null)
        {
            var comment = new Comment();
            comment.Shape.TextFrame.Characters().Text = Text?.ToString() ?? "";
            return Worksheet.CellAt(_row, _col).Comment = comment;
        }

        public void ClearComments()
        {
            foreach (var cell in AllCells()) cell.Comment = null;
        }

        public object Select()
        {
            Worksheet.App.Select(this);
            return true;
        }
    }

    /// <summary>A view of the formats stored in the range's cells under one name prefix.</summary>
    public abstract class FormatView
    {
        private readonly Range _range;
        private readonly string _prefix;

        internal FormatView(Range range, string prefix)
        {
            _range = range;
            _prefix = prefix;
        }

        internal Range Range => _range;

        protected object Get(string name) => _range.GetFormat(_prefix + name);

        protected void Set(string name, object value) => _range.SetFormat(_prefix + name, value);
    }

    public class Font : FormatView
    {
        internal Font(Range range) : base(range, "Font.") { }

        public object Name { get => Get(nameof(Name)); set => Set(nameof(Name), value); }
        public object Size { get => Get(nameof(Size)); set => Set(nameof(Size), value); }
        public object Bold { get => Get(nameof(Bold)); set => Set(nameof(Bold), value); }
        public object Italic { get => Get(nameof(Italic)); set => Set(nameof(Italic), value); }
        public object Color { get => Get(nameof(Color)); set => Set(nameof(Color), value); }
        public object ColorIndex { get => Get(nameof(ColorIndex)); set => Set(nameof(ColorIndex), value); }
        public object Underline { get => Get(nameof(Underline)); set => Set(nameof(Underline), value); }
        public object Strikethrough { get => Get(nameof(Strikethrough)); set => Set(nameof(Strikethrough), value); }
    }

    public class Interior : FormatView
    {
        internal Interior(Range range) : base(range, "Interior.") { }

        public object Color { get => Get(nameof(Color)); set => Set(nameof(Color), value); }
        public object Pattern { get => Get(nameof(Pattern)); set => Set(nameof(Pattern), value); }
        public object PatternColor { get => Get(nameof(PatternColor)); set => Set(nameof(PatternColor), value); }
        public object ColorIndex { get => Get(nameof(ColorIndex)); set => Set(nameof(ColorIndex), value); }
        public object PatternColorIndex { get => Get(nameof(PatternColorIndex)); set => Set(nameof(PatternColorIndex), value); }
    }

    /// <summary>The border settings of one edge, or of all edges together for Borders itself.</summary>
    public class Border : FormatView
    {
        internal Border(Range range, string prefix) : base(range, prefix) { }

        public object LineStyle { get => Get(nameof(LineStyle)); set => Set(nameof(LineStyle), value); }
        public object Weight { get => Get(nameof(Weight)); set => Set(nameof(Weight), value); }
        public object Color { get => Get(nameof(Color)); set => Set(nameof(Color), value); }
        public object ColorIndex { get => Get(nameof(ColorIndex)); set => Set(nameof(ColorIndex), value); }
    }

    public class Borders : Border
    {
        internal Borders(Range range) : base(range, "Borders.") { }

        /// <summary>
        /// Each edge is stored under its own key, apart from settings made on Borders itself, so a
        /// LineStyle set on Borders does not show through an edge, unlike Excel, where it sets
        /// every edge.
        /// </summary>
        public Border this[XlBordersIndex Index] => new Border(Range, "Borders." + Index + ".");
    }

    public class Comment
    {
        public Shape Shape { get; } = new Shape();
    }

    public class Shapes
    {
        internal readonly List<Shape> Items = new List<Shape>();

        public Shape AddShape(Core.MsoAutoShapeType Type, float Left, float Top, float Width, float Height)
        {
            var shape = new Shape { AutoShapeType = Type, Left = Left, Top = Top, Width = Width, Height = Height };
            Items.Add(shape);
            return shape;
        }

        /// <summary>
        /// Orientation is ignored; Excel lays the text out in the orientation given.
        /// </summary>
        public Shape AddTextbox(Core.MsoTextOrientation Orientation, float Left, float Top, float Width, float Height)
        {
            var shape = new Shape { Left = Left, Top = Top, Width = Width, Height = Height };
            Items.Add(shape);
            return shape;
        }
    }

    public class Shape
    {
        public Core.MsoAutoShapeType AutoShapeType { get; internal set; }
        public float Left { get; internal set; }
        public float Top { get; internal set; }
        public float Width { get; internal set; }
        public float Height { get; internal set; }
        public TextFrame TextFrame { get; } = new TextFrame();
        public FillFormat Fill { get; } = new FillFormat();
        public LineFormat Line { get; } = new LineFormat();
    }

    public class TextFrame
    {
        private readonly Characters _characters = new Characters();

        /// <summary>
        /// Start and Length are ignored and the whole text is shared; Excel returns only the
        /// characters in that span.
        /// </summary>
        public Characters Characters(object Start = null, object Length = null) => _characters;
    }

    public class Characters
    {
        public string Text { get; set; }
        public Font Font { get; }

        internal Characters()
        {
            // The text's font is kept in a one-cell range of a sheet of its own.
            Font = new Font(Microsoft.Office.Interop.Excel.Range.Parse(new Worksheet(null, ""), "A1", null));
        }
    }

    public class ColorFormat
    {
        public int RGB { get; set; }
    }

    public class FillFormat
    {
        public ColorFormat ForeColor { get; } = new ColorFormat();
    }

    public class LineFormat
    {
        public ColorFormat ForeColor { get; } = new ColorFormat();
    }

    public class Hyperlinks
    {
        internal readonly List<Hyperlink> Items = new List<Hyperlink>();

        /// <summary>
        /// SubAddress and TextToDisplay are ignored and the cell's value is left alone; Excel shows
        /// TextToDisplay in the anchor cell and links to SubAddress.
        /// </summary>
        public object Add(object Anchor, string Address, object SubAddress = null, object ScreenTip = null, object TextToDisplay = null)
        {
            var link = new Hyperlink { Anchor = (Range)Anchor, Address = Address, ScreenTip = ScreenTip?.ToString() };
            Items.Add(link);
            return link;
        }
    }

    public class Hyperlink
    {
        public Range Anchor { get; internal set; }
        public string Address { get; internal set; }
        public string ScreenTip { get; internal set; }
    }

    // Charts are reached only through dynamic, as ws.ChartObjects().Add(...).Chart.

    public class ChartObjects
    {
        internal readonly List<ChartObject> Items = new List<ChartObject>();

        /// <summary>
        /// Position and size are ignored; Excel places the chart at Left and Top with Width and
        /// Height.
        /// </summary>
        public ChartObject Add(double Left, double Top, double Width, double Height)
        {
            var chartObject = new ChartObject();
            Items.Add(chartObject);
            return chartObject;
        }
    }

    public class ChartObject
    {
        public Chart Chart { get; } = new Chart();
    }

    public class Chart
    {
        private readonly SeriesCollection _series = new SeriesCollection();

        public XlChartType ChartType { get; set; }
        public bool HasTitle { get; set; }
        public bool HasLegend { get; set; }
        public ChartTitle ChartTitle { get; } = new ChartTitle();
        public Range SourceData { get; private set; }

        /// <summary>
        /// Only the range is stored and no series is made; Excel rebuilds the chart's series from
        /// the range.
        /// </summary>
        public void SetSourceData(Range Source) => SourceData = Source;

        /// <summary>Without an index the collection, with a 1-based index one series.</summary>
        public object SeriesCollection(object Index = null) =>
            Index == null ? (object)_series : _series.Items[Convert.ToInt32(Index) - 1];
    }

    public class ChartTitle
    {
        public string Text { get; set; }
    }

    public class SeriesCollection
    {
        internal readonly List<Series> Items = new List<Series>();

        public Series Add(object Source)
        {
            var series = new Series { Values = Source };
            Items.Add(series);
            return series;
        }
    }

    public class Series
    {
        public object Values { get; set; }
        public object XValues { get; set; }
        public object BubbleSizes { get; set; }
    }

    /// <summary>
    /// The members of these enums take values in declaration order from 0, unlike Excel's own
    /// constants (xlEdgeLeft is 7 there), except XlColorIndex, so numbers cast to or from them
    /// differ.
    /// </summary>
    public enum XlChartType
    {
        xlArea, xlAreaStacked, xlBarClustered, xlBarStacked, xlBubble, xlColumnClustered, xlColumnStacked,
        xlDoughnut, xlLine, xlLineStacked, xlPie, xl3DPie, xlRadar, xlRadarFilled, xlXYScatter, xlXYScatterLines
    }

    public enum XlUnderlineStyle { xlUnderlineStyleNone, xlUnderlineStyleSingle, xlUnderlineStyleDouble }

    public enum XlColorIndex { xlColorIndexAutomatic = -4105, xlColorIndexNone = -4142 }

    public enum XlPattern { xlPatternNone, xlPatternSolid, xlPatternGray25, xlPatternGray50, xlPatternGray75 }

    public enum XlHAlign { xlHAlignGeneral, xlHAlignLeft, xlHAlignCenter, xlHAlignRight, xlHAlignFill, xlHAlignJustify }

    public enum XlVAlign { xlVAlignTop, xlVAlignCenter, xlVAlignBottom, xlVAlignJustify }

    public enum XlBordersIndex { xlEdgeLeft, xlEdgeTop, xlEdgeBottom, xlEdgeRight, xlInsideVertical, xlInsideHorizontal }

    public enum XlBorderWeight { xlThin, xlMedium, xlThick }

    public enum XlLineStyle { xlLineStyleNone, xlContinuous, xlDash, xlDot, xlDashDot }

    public enum XlPictureAppearance { xlScreen, xlPrinter }

    public enum XlCopyPictureFormat { xlBitmap, xlPicture }
}
