/*
 * Stand-in for the VSTO runtime (Microsoft.Office.Tools, Microsoft.Office.Tools.Excel and
 * Microsoft.VisualStudio.Tools.Applications.Runtime), which loads an add-in into Excel on
 * Windows and is served by no package registry. It holds only what ThisAddIn and its designer
 * file use: the add-in base class with its start-up sequence, the task-pane collection and the
 * factory that makes it. The host program that calls the start-up sequence is not part of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index)
        {
            Index = index;
        }

        public int Index { get; }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    public class ApplicationFactory
    {
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider,
            object hostItem, string primaryCookie, string identifier, object containerComponent)
        {
            return new CustomTaskPaneCollection();
        }
    }
}

namespace Microsoft.Office.Tools
{
    /// <summary>
    /// The host creates the add-in with its factory and a service provider that serves the host
    /// items, then calls Initialize, InitializeDataBindings and FinishInitialization; on unload
    /// it calls OnShutdown.
    /// </summary>
    public abstract class AddInBase
    {
        private readonly IServiceProvider _serviceProvider;

        protected AddInBase(Excel.ApplicationFactory factory, IServiceProvider serviceProvider,
            string primaryCookie, string identifier)
        {
            _serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected virtual void Initialize() { }

        protected virtual void InitializeDataBindings() { }

        protected virtual void FinishInitialization() { }

        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);

        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)_serviceProvider.GetService(type);

        protected void BeginInit() { }

        protected void EndInit() { }
    }

    public class CustomTaskPane : IDisposable
    {
        internal CustomTaskPane(UserControl control, string title, object window)
        {
            Control = control;
            Title = title;
            Window = window;
        }

        public UserControl Control { get; }
        public string Title { get; }
        public object Window { get; }
        public MsoCTPDockPosition DockPosition { get; set; }
        public int Width { get; set; }
        public bool Visible { get; set; }

        public void Dispose() => Control.Dispose();
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>, IDisposable
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            var pane = new CustomTaskPane(control, title, window);
            _panes.Add(pane);
            return pane;
        }

        public void BeginInit() { }

        public void EndInit() { }

        public void Dispose()
        {
            foreach (var pane in _panes)
                pane.Dispose();
            _panes.Clear();
        }

        public IEnumerator<CustomTaskPane> GetEnumerator() => _panes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
