// Stand-in for Add-in Express's ADXOutlookAppEvents: Outlook's application events as a component.
using System;
using System.ComponentModel;

namespace AddinExpress.MSO
{
    public delegate void ADXOlInspector_EventHandler(object sender, object inspector, string folderName);
    public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);

    public class ADXOutlookAppEvents : Component
    {
        public ADXOutlookAppEvents(IContainer container) { if (container != null) container.Add(this); }

        public event EventHandler Quit;
        public event ADXOlInspector_EventHandler NewInspector;
        public event ADXOlInspector_EventHandler InspectorClose;
        public event ADXOlExplorer_EventHandler ExplorerSelectionChange;

        // The host's side: Outlook raises its events.
        public void RaiseQuit() { var h = Quit; if (h != null) h(this, EventArgs.Empty); }
        public void RaiseNewInspector(object inspector, string folderName) { var h = NewInspector; if (h != null) h(this, inspector, folderName); }
        public void RaiseInspectorClose(object inspector, string folderName) { var h = InspectorClose; if (h != null) h(this, inspector, folderName); }
        public void RaiseExplorerSelectionChange(object explorer) { var h = ExplorerSelectionChange; if (h != null) h(this, explorer); }
    }
}
