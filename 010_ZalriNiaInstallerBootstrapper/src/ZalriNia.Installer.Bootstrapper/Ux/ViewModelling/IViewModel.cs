namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
    /// <summary>
    /// Marks a view model: a class the view model manager maps to its view.
    /// </summary>
    public interface IViewModel
    {
    }
}
