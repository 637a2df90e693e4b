/*
 * Creates and deletes IIS application pools and lists sites through a ServerManager that each
 * method opens and disposes itself, so no state is shared between calls. Changes reach IIS only
 * through CommitChanges, which is called only after a pool is actually added or removed. The
 * lookups by name or id re-read every site through GetWebsites and take the first match. The
 * factory picks the ASP.NET 4 setup from the IIS major version stored in the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.Administration;
using Microsoft.Win32;

namespace ZalriNia.Utilities.Web
{
    /// <summary>
    /// The web server manager of IIS 7 and later.
    /// </summary>
    public class IIS7WebServerManager : WebServerManagerBase
    {
        public override void CreateApplicationPool(string appPoolName)
        {
            using (var serverManager = new ServerManager())
            {
                // An existing pool is only logged and nothing is committed, so a repeated call
                // changes nothing.
                if (serverManager.ApplicationPools[appPoolName] != null)
                {
                    Log.Info("Application pool [{0}] exists", appPoolName);
                    return;
                }

                serverManager.ApplicationPools.Add(appPoolName);
                serverManager.CommitChanges();
                Log.Info("Application pool [{0}] created", appPoolName);
            }
        }

        public override void DeleteApplicationPool(string appPoolName)
        {
            using (var serverManager = new ServerManager())
            {
                ApplicationPool pool = serverManager.ApplicationPools[appPoolName];
                // An unknown pool returns without a log entry or commit.
                if (pool == null)
                    return;

                serverManager.ApplicationPools.Remove(pool);
                serverManager.CommitChanges();
                Log.Info("Application pool [{0}] deleted", appPoolName);
            }
        }

        public override IEnumerable<WebSite> GetWebsites()
        {
            using (var serverManager = new ServerManager())
            {
                var websites = new List<WebSite>();
                foreach (Site site in serverManager.Sites)
                {
                    var website = new IIS7Website(site.Id, site.Name);
                    // Bindings whose EndPoint is null are skipped; the site itself is still
                    // listed.
                    foreach (var binding in site.Bindings.Where(b => b.EndPoint != null))
                        website.AddBinding(binding.Protocol, binding.Host, binding.EndPoint);
                    websites.Add(website);
                }
                return websites;
            }
        }

        public override WebSite GetWebsite(string name)
        {
            // The name match ignores case and gives null when no site matches; each call reads
            // every site anew.
            return GetWebsites().FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public override WebSite GetWebsite(int id)
        {
            return GetWebsites().FirstOrDefault(w => w.Id == id);
        }
    }

    /// <summary>
    /// Gives the IIS 7 web server manager and the ASP.NET 4 setup of the installed IIS version.
    /// </summary>
    public class IIS7WebServerManagerFactory : IWebServerManagerFactory
    {
        public IWebServerManager GetManager()
        {
            return new IIS7WebServerManager();
        }

        public IAspNet4Setup GetAspNetConfiguration()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\InetStp"))
            {
                // A missing InetStp key counts as version 0 and selects the IIS 7 setup;
                // MajorVersion 10 selects Iis8AspNet4Setup.
                int majorVersion = key == null ? 0 : Convert.ToInt32(key.GetValue("MajorVersion", 0));
                if (majorVersion >= 8)
                    return new Iis8AspNet4Setup();
                return new Iis7AspNet4Setup();
            }
        }
    }
}
