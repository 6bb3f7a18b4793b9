/*
 * The event side of SelectionTracker: it listens to the Excel Application's SheetSelectionChange
 * and raises SelectionChanged with the range's relative address (A1:B2, no $ signs, the form the
 * tools and the selection context take), its row and column counts and its sheet name. Nothing is
 * raised while the tracker is paused.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAiAddin.Interop
{
    public partial class SelectionTracker
    {
        public SelectionTracker(Excel.Application app)
        {
            _app = app;
            _app.SheetSelectionChange += OnSheetSelectionChange;
        }

        private void OnSheetSelectionChange(object sheet, Excel.Range target)
        {
            if (_paused) return;
            SelectionChanged?.Invoke(target.get_Address(false, false), target.Rows.Count, target.Columns.Count,
                target.Worksheet?.Name);
        }

        public void Dispose()
        {
            if (_app != null)
                _app.SheetSelectionChange -= OnSheetSelectionChange;
            _app = null;
        }
    }
}
