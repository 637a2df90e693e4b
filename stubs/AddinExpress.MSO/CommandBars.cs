// Stand-in for Add-in Express's command bar components (toolbars, popups, buttons, built-in controls).
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AddinExpress.MSO
{
    public delegate void ADXClick_EventHandler(object sender);
    public delegate void ADXActionEx_EventHandler(object sender, ADXCancelEventArgs e);

    public enum ADXMsoButtonStyle { adxMsoButtonAutomatic, adxMsoButtonIcon, adxMsoButtonCaption, adxMsoButtonIconAndCaption }

    public class ADXCancelEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class ADXCommandBarControlCollection : Collection<ADXCommandBarControl>
    {
        private readonly Component owner;
        internal ADXCommandBarControlCollection(Component owner) { this.owner = owner; }

        protected override void InsertItem(int index, ADXCommandBarControl item)
        {
            item.Owner = owner;
            base.InsertItem(index, item);
        }
    }

    public class ADXCommandBar : Component
    {
        public ADXCommandBar(IContainer container)
        {
            Controls = new ADXCommandBarControlCollection(this);
            Enabled = true;
            if (container != null) container.Add(this);
        }

        public string CommandBarName { get; set; }
        public string CommandBarTag { get; set; }
        public ADXCommandBarControlCollection Controls { get; private set; }
        public bool Enabled { get; set; }
        public bool Temporary { get; set; }
        public int UpdateCounter { get; set; }
        public bool UseForRibbon { get; set; }
    }

    public class ADXOlExplorerCommandBar : ADXCommandBar
    {
        public ADXOlExplorerCommandBar(IContainer container) : base(container) { }
    }

    public class ADXOlInspectorCommandBar : ADXCommandBar
    {
        public ADXOlInspectorCommandBar(IContainer container) : base(container) { }
    }

    public class ADXContextMenu : ADXCommandBar
    {
        public ADXContextMenu(IContainer container) : base(container) { }
        public ADXOfficeHostApp SupportedApp { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
    }

    public abstract class ADXCommandBarControl : Component
    {
        protected ADXCommandBarControl(IContainer container)
        {
            Enabled = true;
            Visible = true;
            if (container != null) container.Add(this);
        }

        public bool BeginGroup { get; set; }
        public string Caption { get; set; }
        public string ControlTag { get; set; }
        public bool Enabled { get; set; }
        public object Tag { get; set; }
        public bool Temporary { get; set; }
        public int UpdateCounter { get; set; }
        public bool Visible { get; set; }
        internal Component Owner { get; set; }

        /// <summary>Whether the user can reach the control: it and every bar or popup above it are visible and enabled.</summary>
        public bool Available
        {
            get
            {
                var bar = Owner as ADXCommandBar;
                var popup = Owner as ADXCommandBarControl;
                return Visible && Enabled && (bar == null || bar.Enabled) && (popup == null || popup.Available);
            }
        }
    }

    public class ADXCommandBarPopup : ADXCommandBarControl
    {
        public ADXCommandBarPopup(IContainer container) : base(container) { Controls = new ADXCommandBarControlCollection(this); }
        public ADXCommandBarControlCollection Controls { get; private set; }
    }

    public class ADXCommandBarButton : ADXCommandBarControl
    {
        public ADXCommandBarButton(IContainer container) : base(container) { Image = -1; }

        public int Image { get; set; }
        public ImageList ImageList { get; set; }
        public Color ImageTransparentColor { get; set; }
        public ADXMsoButtonStyle Style { get; set; }

        public event ADXClick_EventHandler Click;

        /// <summary>The host's side: the user clicks the button; nothing happens where it can't be reached.</summary>
        public bool RaiseClick()
        {
            var handler = Click;
            if (!Available || handler == null) return false;
            handler(this);
            return true;
        }
    }

    /// <summary>One of Office's own command bar controls, known by its Id, whose action the add-in may take over.</summary>
    public class ADXBuiltInControl : Component
    {
        public ADXBuiltInControl(IContainer container) { if (container != null) container.Add(this); }

        public ADXCommandBar CommandBar { get; set; }
        public string ControlTag { get; set; }
        public int Id { get; set; }

        public event ADXActionEx_EventHandler ActionEx;

        /// <summary>The host's side: the user runs the built-in command; returns true when the add-in cancelled Office's own action.</summary>
        public bool RaiseActionEx()
        {
            var e = new ADXCancelEventArgs();
            var handler = ActionEx;
            if (handler != null) handler(this, e);
            return e.Cancel;
        }
    }
}
