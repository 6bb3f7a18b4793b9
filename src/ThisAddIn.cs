/*
 * Gives each Excel window its own AI chat panel: a WPF control, wrapped in a Windows Forms host,
 * inside a custom task pane docked on the right. Panes and panels are stored in two dictionaries
 * under the same handle-based window key, so the ribbon, window activation and selection routing
 * all resolve a window to the same pane and panel. A SelectionTracker raises selection changes,
 * which are routed to the active window's panel on its dispatcher thread, and a pane is created
 * when none exists. Workbook events push the active workbook's folder to the newest panel, and
 * closing the last workbook or window shuts panels down and disposes panes.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelAiAddin.Mcp;
using ExcelAiAddin.TaskPane;
using ExcelAiAddin.Interop;

namespace ExcelAiAddin
{
    public partial class ThisAddIn
    {
        private ExcelMcpServer? _mcpServer;
        /// <summary>
        /// Set by SetupSelectionTracker; the static pause and resume helpers do nothing while it is
        /// null.
        /// </summary>
        private SelectionTracker? _selectionTracker;
        /// <summary>
        /// Points to the most recently created panel; it is the fallback routing target and the
        /// only panel that receives working-directory updates.
        /// </summary>
        internal ChatPanel? ChatPanel;

        // Multiple panes: one per workbook window
        private readonly System.Collections.Generic.List<ChatPanel> _chatPanels = new System.Collections.Generic.List<ChatPanel>();

        // Cache the last known selection so new panels can be synced immediately
        private string? _lastSelectionAddress;
        private int _lastSelectionRows;
        private int _lastSelectionCols;
        private string? _lastSelectionSheet;
        // Track panes by window key (unique per window)
        private readonly System.Collections.Generic.Dictionary<string, Microsoft.Office.Tools.CustomTaskPane> _panesByKey =
            new System.Collections.Generic.Dictionary<string, Microsoft.Office.Tools.CustomTaskPane>();

        // Map window key -> ChatPanel for reliable selection routing
        private readonly System.Collections.Generic.Dictionary<string, ChatPanel> _panelsByKey =
            new System.Collections.Generic.Dictionary<string, ChatPanel>();

        // Track whether we've already read an initial selection from this session
        private bool _initialSelectionRead = false;

        // Expose Application for Ribbon access (Globals.ThisAddIn.Application)
        internal Excel.Application Application;

        // The add-in's task panes, created by the designer code in InitializeControls
        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;

        // Called by VSTO to create the Ribbon extensibility object
        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new ExcelAiRibbon();
        }

        /// <summary>
        /// Wraps the WPF element in an ElementHost inside a UserControl, because
        /// CustomTaskPanes.Add takes a Windows Forms UserControl; both fill the pane, so the panel
        /// resizes with it.
        /// </summary>
        private UserControl CreateWpfHost(System.Windows.UIElement child)
        {
            var host = new ElementHost();
            host.Child = child;
            host.Dock = DockStyle.Fill;

            var container = new UserControl();
            container.Dock = DockStyle.Fill;
            container.Controls.Add(host);

            return container;
        }

        /// <summary>
        /// Stable unique key for an Excel window. The window handle is unique per window and, unlike
        /// the caption, stays the same when the workbook is saved under a new name and is new when
        /// a closed workbook is opened again.
        /// </summary>
        private static string? WindowKey(object? window)
        {
            try
            {
                // Anything that is not an Excel.Window, or a handle that throws on read, yields
                // null, and callers then neither find nor create a pane. Example: handle 1234
                // gives the key win:1234.
                if (window is Excel.Window win)
                    return "win:" + win.Hwnd;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns existing pane for window, or null.
        /// </summary>
        internal Microsoft.Office.Tools.CustomTaskPane? FindPaneForWindow(object? window)
        {
            var key = WindowKey(window);
            if (key == null) return null;
            return _panesByKey.TryGetValue(key, out var pane) ? pane : null;
        }

        /// <summary>
        /// Get or create a CustomTaskPane for a specific Excel Window.
        /// </summary>
        internal Microsoft.Office.Tools.CustomTaskPane? GetOrCreatePaneForWindow(object? window)
        {
            if (window == null) return null;

            var key = WindowKey(window);
            if (key == null) return null;

            // Returning the stored pane when the key already exists means repeated calls for one
            // window never add a second pane.
            if (_panesByKey.TryGetValue(key, out var existing) && existing != null)
            {
                return existing;
            }

            // The new panel is kept in _chatPanels so that shutdown can reach every panel, not
            // only the latest one.
            var panel = new ChatPanel();
            ChatPanel = panel; // keep reference to last-created
            _chatPanels.Add(panel);
            // A new panel starts from the cached selection instead of waiting for the next click.
            if (_lastSelectionAddress != null)
                panel.UpdateSelection(_lastSelectionAddress, _lastSelectionRows, _lastSelectionCols, _lastSelectionSheet);

            var host = CreateWpfHost(panel);
            // Passing the window binds the pane to that one Excel window, so each window shows
            // only its own pane.
            var pane = CustomTaskPanes.Add(host, "AI Assistant", window);
            pane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
            pane.Width = 400;
            pane.Visible = true;

            // Both maps take the same key, so FindPaneForWindow and selection routing resolve a
            // window to a matching pane and panel.
            _panesByKey[key] = pane;
            _panelsByKey[key] = panel;

            Utils.LogManager.Info($"[Setup] Created AI Assistant TaskPane for {key}");
            return pane;
        }

        // Release COM references to all open workbooks when Excel is about to close (best-effort).
        // This prevents "busy" COM client errors on shutdown.
        private void OnWorkbookBeforeClose(Excel.Workbook wb, ref bool cancel)
        {
            try
            {
                // Each count stays 0 when reading it fails, which satisfies the check below, so
                // cleanup still runs when Excel can no longer report its counts.
                int wbCount = 0, winCount = 0;
                try { wbCount = Application.Workbooks.Count; } catch { }
                try { winCount = Application.Windows.Count; } catch { }

                // If this is the last window being closed, release COM references before Excel shuts down.
                // An unsaved workbook is left alone: Excel's save prompt still follows, and Cancel
                // there keeps the workbook and its pane open.
                if ((wbCount <= 1 || winCount <= 1) && wb.Saved)
                {
                    // Ask panels to unsubscribe from Excel COM events BEFORE we release pane host controls.
                    try
                    {
                        foreach (var panel in _chatPanels)
                        {
                            // Each panel is shut down in its own try, so one failure does not stop
                            // the rest.
                            try { panel.Shutdown(); } catch { }
                        }
                    }
                    catch { }

                    // Release WPF ElementHosts and CustomTaskPane references so Excel can terminate cleanly.
                    foreach (var pane in CustomTaskPanes)
                    {
                        // Hiding and disposing are tried separately, so a failed hide still lets
                        // the pane be disposed.
                        try { pane.Visible = false; } catch { }
                        try { pane.Dispose(); } catch { }
                    }

                    // Allow the GC to release any remaining RCWs from this add-in.
                    try
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                    catch { }

                    Utils.LogManager.Info("[Setup] Released task panes and Excel COM references before quit");
                }
            }
            catch { }
        }

        private void UpdateWorkbookDir()
        {
            try
            {
                // Example: a FullName of C:\Data\Book1.xlsx gives C:\Data; an empty or null path
                // skips the update, and any COM error is swallowed.
                var wb = Application.ActiveWorkbook;
                var path = wb?.FullName;
                if (!string.IsNullOrEmpty(path))
                {
                    var dir = System.IO.Path.GetDirectoryName(path);
                    ChatPanel?.SetWorkingDirectory(dir);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on every window activation, but a pane is created only when FindPaneForWindow finds
        /// none, so a pane the user has hidden stays hidden.
        /// </summary>
        private void OnWindowActivate(Excel.Workbook wb, Excel.Window activeWin)
        {
            UpdateWorkbookDir();

            // If we don't have a pane for this window yet, create one automatically.
            var pane = FindPaneForWindow(activeWin);
            if (pane == null)
            {
                pane = GetOrCreatePaneForWindow(activeWin);
                if (pane != null) pane.Visible = true;
            }
        }

        private void OnWorkbookActivate(Excel.Workbook wb)
        {
            UpdateWorkbookDir();

            // On first activation after add-in load, read current Excel selection
            // so the panel shows what's selected without needing to click again.
            if (!_initialSelectionRead)
            {
                // The flag is set before reading, so the selection is read at most once per
                // session, even when Selection is not a Range.
                _initialSelectionRead = true;
                var sel = Application.Selection as Excel.Range;
                if (sel != null)
                {
                    _selectionTracker?.UpdateSelection(sel);
                }
            }
        }

        private void OnWorkbookOpen(Excel.Workbook wb)
        {
            UpdateWorkbookDir();
        }

        /// <summary>
        /// Temporarily pause selection tracking (during approval wait, Excel must not interact).
        /// </summary>
        public static void PauseSelectionTracker()
        {
            // Static, so code without an add-in reference can reach the tracker through
            // Globals.ThisAddIn; it does nothing until the tracker exists.
            if (Globals.ThisAddIn?._selectionTracker != null)
                Globals.ThisAddIn._selectionTracker.Pause();
        }

        /// <summary>
        /// Resume selection tracking after approval completes.
        /// </summary>
        public static void ResumeSelectionTracker()
        {
            // Mirrors the pause helper and likewise does nothing before SetupSelectionTracker has
            // run.
            if (Globals.ThisAddIn?._selectionTracker != null)
                Globals.ThisAddIn._selectionTracker.Resume();
        }

        // Create a TaskPane for the currently active Excel window.
        // Called when the add-in loads so the pane appears immediately.
        internal void SetupTaskPanes()
        {
            object? activeWin = null;
            // ActiveWindow can be null or throw; then no pane is made here, and a later window
            // activation creates one.
            try { activeWin = Application.ActiveWindow; } catch { }
            if (activeWin != null)
            {
                GetOrCreatePaneForWindow(activeWin);
            }
            UpdateWorkbookDir();
        }

        private void SetupSelectionTracker()
        {
            _selectionTracker = new SelectionTracker(Application);
            // Caches the latest selection, then routes it by the active window's key. Example: a
            // selection in the window with handle 1234 goes to the panel stored under win:1234.
            _selectionTracker.SelectionChanged += (address, rows, cols, sheet) =>
            {
                _lastSelectionAddress = address;
                _lastSelectionRows = rows;
                _lastSelectionCols = cols;
                _lastSelectionSheet = sheet;

                // Route selection change to the panel associated with the active Excel window.
                object? win = null;
                try { win = Application.ActiveWindow; } catch { }

                ChatPanel? target = null;
                if (win != null)
                {
                    var key = WindowKey(win);
                    if (key != null && _panelsByKey.TryGetValue(key, out var panel))
                        target = panel;
                }

                // When no panel matches, a pane is created for the active window and ChatPanel,
                // now the newest panel, becomes the target; if the window is null or has no key,
                // nothing is created and ChatPanel keeps its earlier value.
                if (target == null)
                {
                    // Fallback: create a pane for the active window
                    GetOrCreatePaneForWindow(win);
                    target = ChatPanel;
                }

                if (target != null)
                {
                    // Invoke runs the update on the panel's dispatcher thread, which WPF requires
                    // for changing the control, and waits until it finishes.
                    target.Dispatcher.Invoke(() => target.UpdateSelection(address, rows, cols, sheet));
                }
            };
        }

        /// <summary>
        /// Starts the tool server on the configured port and publishes it to the CLIs, then starts
        /// selection tracking, hooks the workbook and window events and shows a pane for the active
        /// window. When another Excel instance already serves the port, Start logs it and the
        /// published URL points the CLIs at that server.
        /// </summary>
        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            int port = Config.SettingsManager.LoadPort();
            _mcpServer = new ExcelMcpServer(port);
            _mcpServer.Start();
            Config.BackendDiscovery.WriteConfig(port);
            Config.BackendDiscovery.RegisterWithOpenCode(port);

            SetupSelectionTracker();
            Application.WorkbookBeforeClose += OnWorkbookBeforeClose;
            Application.WindowActivate += OnWindowActivate;
            Application.WorkbookActivate += OnWorkbookActivate;
            Application.WorkbookOpen += OnWorkbookOpen;
            SetupTaskPanes();
            Utils.LogManager.Info("[Setup] Add-in started");
        }

        /// <summary>
        /// Stops the tool server and the CLI server process, and stops listening to selections.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            _mcpServer?.Stop();
            Orchestrator.CliOrchestrator.ShutdownServer();
            _selectionTracker?.Dispose();
            Utils.LogManager.Info("[Setup] Add-in stopped");
        }

        private void InternalStartup()
        {
            // Hooks the startup and shutdown handlers; FinishInitialization calls this before
            // OnStartup.
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }
    }
}
