/*
 * Abstract base that joins NotifyPropertyChangedBase<T> notifications with IViewModel and adds no
 * behaviour of its own.
 */
namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
	public abstract class ViewModelBase<T> : NotifyPropertyChangedBase<T>, IViewModel
	{
		protected ViewModelBase()
		{
		}
	}
}
