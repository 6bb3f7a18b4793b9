using System;
using System.Collections.Generic;
using System.IO;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelAiAddin.Utils;

namespace ExcelAiAddin.Interop
{
    /// <summary>
    /// Undo stack manager - saves forked snapshots before AI writes
    /// Undo reverts in reverse chronological order
    /// </summary>
    public static class UndoManager
    {
        private static string _originalWorkbookPath;

        /// <summary>
        /// Snapshot file directory - standard AppData location
        /// </summary>
        private static string SnapshotDir
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExcelAiAddin", "snapshots");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Undo stack — LIFO: each AI write pushes a snapshot; undo pops the most recent
        /// </summary>
        private static readonly Stack<string> _snapshotStack = new Stack<string>();

        public static bool CanUndo => _snapshotStack.Count > 0;

        /// <summary>
        /// Save workbook snapshot before a prompt (fork)
        /// </summary>
        public static void SaveBeforePrompt(string rangeAddress)
        {
            try
            {
                var wb = GetApp().ActiveWorkbook;
                if (wb == null) return;

                _originalWorkbookPath = wb.FullName;
                // The copy keeps the workbook's own extension, since SaveCopyAs keeps its format
                // (an unsaved workbook has none and is saved as .xlsx).
                var extension = Path.GetExtension(wb.Name);
                var snapshotPath = Path.Combine(SnapshotDir, $"snapshot_{DateTime.Now:yyyyMMdd_HHmmss}_{Path.GetFileNameWithoutExtension(wb.Name)}_{Guid.NewGuid():N}{(extension == "" ? ".xlsx" : extension)}");
                wb.SaveCopyAs(snapshotPath);

                _snapshotStack.Push(snapshotPath);
            }
            catch (Exception ex)
            {
                LogManager.Error("[Undo] SaveCopyAs failed", ex);
            }
        }

        /// <summary>
        /// Undo last AI change — restore from snapshot
        /// </summary>
        public static string Undo()
        {
            if (_snapshotStack.Count == 0) return "Nothing to undo";

            try
            {
                var snapshotPath = _snapshotStack.Pop();

                if (!File.Exists(snapshotPath))
                    return "Undo failed: snapshot file not found";

                var app = GetApp();
                var activeWb = app.ActiveWorkbook;

                if (activeWb == null)
                {
                    // The step is kept for a later undo.
                    _snapshotStack.Push(snapshotPath);
                    return "Undo failed: no active workbook";
                }

                // Close without saving to discard changes
                activeWb.Saved = true;
                activeWb.Close(false);

                // A saved workbook gets the snapshot copied back over its own file and is opened
                // from there; an unsaved one has no file and opens the snapshot itself.
                var restorePath = Path.IsPathRooted(_originalWorkbookPath) ? _originalWorkbookPath : snapshotPath;
                if (restorePath != snapshotPath)
                    File.Copy(snapshotPath, restorePath, true);
                app.Workbooks.Open(restorePath);

                // Delete snapshot file
                try { File.Delete(snapshotPath); } catch { }

                return $"Undone: restored snapshot step. {_snapshotStack.Count} step(s) remaining.";
            }
            catch (Exception ex)
            {
                return $"Undo failed: {ex.Message}";
            }
        }

        private static Excel.Application GetApp()
        {
            try
            {
                return Globals.ThisAddIn?.Application;
            }
            catch
            {
                return null;
            }
        }
    }
}
