/*
 * Callback for objects that react when the wizard switches panes.
 */
namespace ZalriNia.Installer.Bootstrapper.Wizard
{
    public interface IPaneChangedNotification
    {
        void PaneChanged();
    }
}
