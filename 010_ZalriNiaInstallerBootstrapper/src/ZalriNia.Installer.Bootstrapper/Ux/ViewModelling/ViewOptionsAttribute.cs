/*
 * Declares an attribute that attaches a view mode, a resizable flag and header text to whatever it
 * marks.
 */
using System;

namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
    public class ViewOptionsAttribute : Attribute
    {
        public ViewMode ViewMode { get; set; }
        public bool Resizable { get; set; }
        public string Header { get; set; }
    }
}
