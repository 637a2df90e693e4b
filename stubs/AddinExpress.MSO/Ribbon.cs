// Stand-in for Add-in Express's ribbon components (tabs, groups, buttons, menus, context menus, built-in commands).
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AddinExpress.MSO
{
    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);
    public delegate void ADXRibbonCommand_EventHandler(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e);

    [Flags]
    public enum ADXRibbons { msrOutlookMailRead = 0x2000, msrOutlookExplorer = 0x100000 }

    public enum ADXRibbonXControlSize { Regular, Large }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    internal class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }
        public object Context { get; set; }
        public string Tag { get; set; }
    }

    public class ADXRibbonControlCollection : Collection<ADXRibbonComponent>
    {
        private readonly ADXRibbonComponent owner;
        internal ADXRibbonControlCollection(ADXRibbonComponent owner) { this.owner = owner; }

        protected override void InsertItem(int index, ADXRibbonComponent item)
        {
            item.Owner = owner;
            base.InsertItem(index, item);
        }
    }

    public abstract class ADXRibbonComponent : Component
    {
        protected ADXRibbonComponent(IContainer container)
        {
            Controls = new ADXRibbonControlCollection(this);
            Enabled = true;
            Visible = true;
            if (container != null) container.Add(this);
        }

        public string Caption { get; set; }
        public ADXRibbonControlCollection Controls { get; private set; }
        public bool Enabled { get; set; }
        public string Id { get; set; }
        public Color ImageTransparentColor { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public object Tag { get; set; }
        public bool Visible { get; set; }
        internal ADXRibbonComponent Owner { get; set; }

        /// <summary>Whether the user can reach the control: it and every container above it are visible and enabled.</summary>
        public bool Available
        {
            get { return Visible && Enabled && (Owner == null || Owner.Available); }
        }
    }

    public class ADXRibbonTab : ADXRibbonComponent
    {
        public ADXRibbonTab(IContainer container) : base(container) { }
        public string IdMso { get; set; }
    }

    public class ADXRibbonGroup : ADXRibbonComponent
    {
        public ADXRibbonGroup(IContainer container) : base(container) { }
        public bool AutoScale { get; set; }
        public bool CenterVertically { get; set; }
    }

    public class ADXRibbonMenu : ADXRibbonComponent
    {
        public ADXRibbonMenu(IContainer container) : base(container) { }
    }

    public class ADXRibbonMenuSeparator : ADXRibbonComponent
    {
        public ADXRibbonMenuSeparator(IContainer container) : base(container) { }
    }

    public class ADXRibbonContextMenu : ADXRibbonComponent
    {
        public ADXRibbonContextMenu(IContainer container) : base(container) { ContextMenuNames = new StringCollection(); }
        public StringCollection ContextMenuNames { get; private set; }
    }

    public class ADXRibbonButton : ADXRibbonComponent
    {
        public ADXRibbonButton(IContainer container) : base(container) { Image = -1; }

        public int Image { get; set; }
        public ImageList ImageList { get; set; }
        public ADXRibbonXControlSize Size { get; set; }

        public event ADXRibbonOnAction_EventHandler OnClick;

        /// <summary>The host's side: the user clicks the control in a window (an Explorer or an Inspector).</summary>
        public bool RaiseClick(object context)
        {
            var handler = OnClick;
            if (!Available || handler == null) return false;
            handler(this, new RibbonControl { Id = Id, Context = context, Tag = Convert.ToString(Tag) }, false);
            return true;
        }
    }

    public class ADXRibbonSplitButton : ADXRibbonButton
    {
        public ADXRibbonSplitButton(IContainer container) : base(container) { }
    }

    /// <summary>One of Office's own ribbon commands, known by its IdMso, whose action the add-in may take over.</summary>
    public class ADXRibbonCommand : Component
    {
        public ADXRibbonCommand(IContainer container) { if (container != null) container.Add(this); }

        public string Id { get; set; }
        public string IdMso { get; set; }
        public ADXRibbons Ribbons { get; set; }

        public event ADXRibbonCommand_EventHandler OnAction;

        /// <summary>The host's side: the user runs the command in a window; returns true when the add-in cancelled Office's own action.</summary>
        public bool RaiseAction(object context)
        {
            var e = new ADXCancelEventArgs();
            var handler = OnAction;
            if (handler != null) handler(this, new RibbonControl { Id = IdMso, Context = context }, false, e);
            return e.Cancel;
        }
    }
}
