/*
 * Combinable flags that describe how a view is shown, with Modal added on top of a window kind.
 */
using System;

namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
    [Flags]
    public enum ViewMode
    {
        Default = 0x00,
        Dialog = 0x01,
        Window = 0x02,
        /// <summary>
        /// 0x03 equals Dialog | Window, so a flag test for Dialog or for Window is also true for
        /// ToolWindow.
        /// </summary>
        ToolWindow = 0x03,

        Modal = 0x10,
        ModalDialog = Modal | Dialog,
        ModalWindow = Modal | Window,
        ModalToolWindow = Modal | ToolWindow
        
    }
}
