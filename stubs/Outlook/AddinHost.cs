// Stand-in for Outlook's side of an add-in: loads the add-in module on Outlook's main (UI) thread, connects it,
// and raises Outlook's events and the user's clicks on the add-in's controls there.
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;

namespace Outlook
{
    public class AddinHost : IDisposable
    {
        private readonly Thread uiThread;
        private Control ui;

        public AddinHost(OutlookApplication application, string addinType)
        {
            Application = application;
            var ready = new ManualResetEvent(false);
            uiThread = new Thread(() =>
            {
                ui = new Control();
                ui.CreateControl();
                ready.Set();
                System.Windows.Forms.Application.Run();
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = true;
            uiThread.Start();
            ready.WaitOne();
            Module = Run(() => (ADXAddinModule)Activator.CreateInstance(Type.GetType(addinType, true)));
        }

        public OutlookApplication Application { get; private set; }
        public ADXAddinModule Module { get; private set; }

        public T Run<T>(Func<T> call) { return (T)ui.Invoke(call); }
        public void Run(Action call) { ui.Invoke(call); }

        /// <summary>The add-in's component of the given type and, where given, caption.</summary>
        public T Find<T>(Func<T, bool> match) where T : Component
        {
            return Module.GetContainer().Components.OfType<T>().Where(match).FirstOrDefault();
        }

        private ADXOutlookAppEvents Events { get { return Find<ADXOutlookAppEvents>(e => true); } }

        /// <summary>Outlook starts the add-in: AddinInitialize.</summary>
        public void Start() { Run(() => Module.Connect(Application)); }

        public void Select(params object[] items)
        {
            Application.Explorer.Selected.Clear();
            Application.Explorer.Selected.AddRange(items);
            Run(() => Events.RaiseExplorerSelectionChange(Application.Explorer));
        }

        public OutlookInspector Open(Mail mail)
        {
            var inspector = new OutlookInspector(mail);
            Application.Inspector = inspector;
            Run(() => Events.RaiseNewInspector(inspector, ((MailFolder)mail.Parent).Name));
            return inspector;
        }

        public void Close(OutlookInspector inspector)
        {
            Application.Inspector = null;
            Run(() => Events.RaiseInspectorClose(inspector, MailItemFolder(inspector).Name));
        }

        private static MailFolder MailItemFolder(OutlookInspector inspector) { return (MailFolder)((Mail)inspector.CurrentItem).Parent; }

        /// <summary>The user clicks the first reachable ribbon control with this caption, in the explorer or the inspector in front.</summary>
        public bool ClickRibbon(string caption)
        {
            var ribbon = Application.Inspector != null ? ADXRibbons.msrOutlookMailRead : ADXRibbons.msrOutlookExplorer;
            var button = Find<ADXRibbonButton>(b => b.Caption == caption && b.Available && (b.Ribbons & ribbon) != 0);
            return button != null && Run(() => button.RaiseClick(Application.ActiveWindow()));
        }

        /// <summary>The user clicks the first reachable toolbar or context menu button with this caption.</summary>
        public bool ClickToolbar(string caption)
        {
            var button = Find<ADXCommandBarButton>(b => b.Caption == caption && b.Available);
            return button != null && Run(() => button.RaiseClick());
        }

        /// <summary>The user runs one of Outlook's own ribbon commands; true when the add-in took it over.</summary>
        public bool RunOutlookCommand(string idMso)
        {
            var command = Find<ADXRibbonCommand>(c => c.IdMso == idMso);
            return Run(() => command.RaiseAction(Application.ActiveWindow()));
        }

        /// <summary>Outlook quits.</summary>
        public void Quit() { Run(() => Events.RaiseQuit()); }

        public void Dispose()
        {
            Run(() => System.Windows.Forms.Application.ExitThread());
            uiThread.Join(5000);
        }
    }
}
