/*
 * Drives a real Excel instance over Book1.xlsx from the test home and records each
 * SelectionChanged event as "sheet!address rowsxcols". The tests check that addresses arrive
 * relative and sized, and that nothing is raised while paused or after Dispose.
 */
using System.Collections.Generic;
using System.IO;
using ExcelAiAddin.Interop;
using Excel = Microsoft.Office.Interop.Excel;
using Xunit;

namespace ExcelAiAddin.Tests
{
    public class SelectionTrackerTests
    {
        private readonly Excel.Application _app = new Excel.Application();
        private readonly Excel.Worksheet _sheet;
        private readonly SelectionTracker _tracker;
        /// <summary>
        /// Records events in arrival order so each test compares the full sequence.
        /// </summary>
        private readonly List<string> _raised = new List<string>();

        public SelectionTrackerTests()
        {
            TestEnvironment.Init();
            _app.Workbooks.Open(Path.Combine(TestEnvironment.Home, "Book1.xlsx"));
            _sheet = (Excel.Worksheet)_app.ActiveSheet;
            _tracker = new SelectionTracker(_app);
            _tracker.SelectionChanged += (address, rows, cols, sheet) => _raised.Add($"{sheet}!{address} {rows}x{cols}");
        }

        [Fact]
        public void UserSelectionRaisesRelativeAddressSizeAndSheet()
        {
            // The mixed absolute input should come back as B2:D5, which is rows 2–5 by columns
            // B–D, so 4x3.
            _sheet.Range["$B$2:D5"].Select();
            Assert.Equal(new[] { "Sheet1!B2:D5 4x3" }, _raised);
        }

        [Fact]
        public void NothingIsRaisedWhilePausedOrAfterDispose()
        {
            _tracker.Pause();
            _sheet.Range["A1"].Select();
            // Resume does not replay the A1 selection made while paused; only C3 is expected.
            _tracker.Resume();
            _sheet.Range["C3"].Select();
            _tracker.Dispose();
            _sheet.Range["E5"].Select();
            Assert.Equal(new[] { "Sheet1!C3 1x1" }, _raised);
        }
    }
}
