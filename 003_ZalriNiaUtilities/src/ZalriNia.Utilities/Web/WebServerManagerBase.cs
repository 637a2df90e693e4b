/*
 * Abstract base for web server managers: declares application pool creation and deletion and
 * website lookup by name or id for subclasses, and gives them a shared logger named
 * "ZalriNia.Utilities".
 */
using System.Collections.Generic;
using System.Net.Sockets;
using ZalriNia.Logger;

namespace ZalriNia.Utilities.Web
{
    public abstract class WebServerManagerBase : IWebServerManager
    {
        protected static readonly ILogger Log = LogManager.GetLogger("ZalriNia.Utilities");

        public abstract void CreateApplicationPool(string appPoolName);
        public abstract void DeleteApplicationPool(string appPoolName);
        public abstract IEnumerable<WebSite> GetWebsites();
        public abstract WebSite GetWebsite(string name);
        public abstract WebSite GetWebsite(int id);
    }
}
