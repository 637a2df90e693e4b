using System.Collections;

namespace MEC
{
    /// <summary>
    /// A plugin of the mail pipeline: Init once with its host, ProcessItem for each mail with the rules it infringed
    /// (rule id to MEC.ConfigurationServices.IRule), Uninit at shutdown.
    /// </summary>
    public interface IPlugin
    {
        bool Init(IHost host);
        bool ProcessItem(Item item, Hashtable infringedRules, ref PluginFlags flags);
        bool Uninit();
    }

    /// <summary>The pipeline host, as its plugins see it.</summary>
    public interface IHost
    {
        object QueryForService(Services service);
    }

    /// <summary>The services the host gives its plugins: DirectoryService is a LANDETRO.UserLookups.IGFIUserLocator.</summary>
    public enum Services
    {
        DirectoryService
    }

    /// <summary>What a plugin asks of the pipeline for the item: PLUGIN_FLAG_DISCARD drops it.</summary>
    [System.Flags]
    public enum PluginFlags
    {
        PLUGIN_FLAG_DISCARD = 1
    }
}
