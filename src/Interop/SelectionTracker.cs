using System;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelAiAddin.Utils;

namespace ExcelAiAddin.Interop
{
    public partial class SelectionTracker : IDisposable
    {
        /// <summary>
        /// Selection change event — includes sheet name, rows, columns and selected range address
        /// </summary>
        public event Action<string, int, int, string> SelectionChanged;

        private Excel.Application _app;
        private bool _paused;

        /// <summary>Pause selection tracking (during writes)</summary>
        public void Pause() => _paused = true;

        /// <summary>Resume selection tracking</summary>
        public void Resume() => _paused = false;

        /// <summary>Update selection state — called when AI writes proactively</summary>
        public void UpdateSelection(Excel.Range target)
        {
            OnSheetSelectionChange(target.Worksheet, target);
        }
    }
}
