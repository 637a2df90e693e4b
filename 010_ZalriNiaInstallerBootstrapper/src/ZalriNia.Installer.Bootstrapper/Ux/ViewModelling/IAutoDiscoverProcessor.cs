/*
 * Supplies view-model-to-view mappings for IViewModelManagerConfiguration.AutoDiscover to
 * register.
 */
using System.Collections.Generic;

namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
    public interface IAutoDiscoverProcessor
    {
        IEnumerable<ViewModelMapping> GetMappings();
    }
}
