/*
 * Supplies the ribbon markup from an embedded resource and handles the toggle button for the
 * active window's chat pane. It uses the add-in's own pane lookup and creation, so the ribbon and
 * window activation share one pane per window.
 */
using System.IO;
using System.Reflection;
using Microsoft.Office.Core;

namespace ExcelAiAddin
{
    /// <summary>
    /// Adds an "AI Assistant" tab to the default ribbon.
    /// </summary>
    public class ExcelAiRibbon : IRibbonExtensibility
    {
        private IRibbonUI _ribbon;

        public string GetCustomUI(string ribbonID)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream("ExcelAiAddin.Ribbon.xml"))
            {
                // A missing resource yields an empty string, so no custom ribbon markup is
                // supplied.
                if (stream == null) return "";
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public void OnLoad(IRibbonUI ribbonUI)
        {
            _ribbon = ribbonUI;
        }

        #region Ribbon Callback - Toggle Chat Pane (per window)

        /// <summary>
        /// In a window without a pane, the first click creates one that is already visible and
        /// returns without toggling; later clicks flip only that window's pane. With no add-in or
        /// no active window, a warning is logged and nothing changes.
        /// </summary>
        public void OnToggleChat(IRibbonControl control)
        {
            Utils.LogManager.Info("[Ribbon] OnToggleChat called");
            var addIn = Globals.ThisAddIn;
            if (addIn == null)
            {
                Utils.LogManager.Warn("[Ribbon] ThisAddIn is null");
                return;
            }

            object? win = null;
            try { win = addIn.Application.ActiveWindow; } catch { }

            if (win == null)
            {
                Utils.LogManager.Warn("[Ribbon] No active window, nothing to toggle");
                return;
            }

            // Find existing pane for this window
            var pane = addIn.FindPaneForWindow(win);
            if (pane == null)
            {
                // Create a pane for the active window
                pane = addIn.GetOrCreatePaneForWindow(win);
                if (pane != null) Utils.LogManager.Info($"[Ribbon] Created pane for active window visible={pane.Visible}");
                return;
            }

            // Toggle visibility of this window's pane
            pane.Visible = !pane.Visible;
            Utils.LogManager.Info($"[Ribbon] Toggle AI Chat visible={pane.Visible}");
        }

        #endregion
    }
}
