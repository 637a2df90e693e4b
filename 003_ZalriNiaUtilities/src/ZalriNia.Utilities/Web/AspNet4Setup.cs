using ZalriNia.Logger;

namespace ZalriNia.Utilities.Web
{
    /// <summary>
    /// The base of the ASP.NET 4 setups of the IIS versions.
    /// </summary>
    internal abstract class AspNet4Setup : IAspNet4Setup
    {
        /// <summary>
        /// Shared by all setups, under the same logger name that AspNetRegIisApplication uses.
        /// </summary>
        protected static readonly ILogger Log = LogManager.GetLogger("ZalriNia.Utilities");

        public abstract bool IsRegistered(WebSite website = null);

        public abstract bool IsEnabled();

        public abstract bool IsEnabled(WebSite site);

        public abstract void Register();

        /// <summary>
        /// In the shown implementations, enabling without a site changes the server-level
        /// configuration.
        /// </summary>
        public abstract void Enable(bool value);

        public abstract void Enable(bool value, WebSite site);

        /// <summary>
        /// Script maps are registered per virtual directory only where the IIS version needs it.
        /// </summary>
        public virtual void RegisterScriptMaps(WebSite site, VirtualDirectory virtualDirectory)
        {
        }
    }
}
