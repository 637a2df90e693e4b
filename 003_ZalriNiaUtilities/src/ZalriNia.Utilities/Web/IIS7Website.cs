/*
 * Manages the virtual directories of one IIS site, found by its numeric id, through a
 * ServerManager created per instance and shared with the IIS7VirtualDirectory objects it builds.
 * Creating a directory adds an application under "/name" and commits. It then switches on Windows
 * and anonymous authentication, each of which commits, and sets SSL flags and a custom 401 page at
 * the location "siteName/name" before a final commit. Deleting removes the application and its
 * location path. Every operation first looks the site up again and throws if its id no longer
 * matches any site.
 */
using System;
using System.Linq;
using Microsoft.Web.Administration;

namespace ZalriNia.Utilities.Web
{
    public class IIS7Website : WebSite, IDisposable
    {
        /// <summary>
        /// Created once in the constructor and never replaced; every commit made by this site and
        /// by its directory objects goes through this one instance.
        /// </summary>
        private readonly ServerManager _serverManager;

        public IIS7Website(long id, string name)
            : base(id, name)
        {
            _serverManager = new ServerManager();
        }

        public ServerManager GetServerManager()
        {
            return _serverManager;
        }

        public Site GetInternalSite()
        {
            // Matches on Id only; location paths in CreateVirtualDirectory use this object's Name,
            // while DeleteVirtualDirectory uses the found site's name.
            Site site = _serverManager.Sites.FirstOrDefault(x => Id == x.Id);
            if (site == null)
            {
                throw new Exception("Cannot find website.  Possibly deleted?");
            }

            return site;
        }

        public override void CreateVirtualDirectory(string name, string physicalPath, string applicationPoolName = null)
        {
            ServerManager serverManager = GetServerManager();

            Site site = GetInternalSite();

            // create virtual directory
            Log.Info("SiteName resolved to:{0}", Name);
            site.Applications.Add("/" + name, physicalPath);
            site.Applications["/" + name].ApplicationPoolName = applicationPoolName;
            serverManager.CommitChanges();
            Log.Info("Virtual Directory created, going to set attributes");

            // setting up virtual directory
            IIS7VirtualDirectory dir = new IIS7VirtualDirectory(this, name, physicalPath);

            dir.EnableWindowsAuth(true);
            dir.EnableAnonymousAuth(true);

            // Disable SSL
            Configuration hostConfig = serverManager.GetApplicationHostConfiguration();
            ConfigurationSection section = null;

            // Location is the site name, a slash and the directory name, e.g. "Default Web
            // Site/app".
            section = hostConfig.GetSection("system.webServer/security/access", Name + '/' + name);
            section.SetAttributeValue("sslFlags", "None");

            // Set 401 error page
            section = hostConfig.GetSection("system.webServer/httpErrors", Name + '/' + name);
            section.SetAttributeValue("errorMode", "Custom");
            // A failure here is only logged, so the rest of the error page setup still runs.
            try
            {   // IIS 7.5 only property
                section.SetAttributeValue("allowAbsolutePathsWhenDelegated", true);
            }
            catch
            {
                Log.Error("allowAbsolutePathsWhenDelegated failed, this is only supported in IIS 7.5");
            }
            ConfigurationElementCollection errorsCollection = section.GetCollection();

            // Remove existing 401 handler
            for (int i = errorsCollection.Count - 1; i >= 0; i--)
            {
                ConfigurationElement e = errorsCollection[i];
                if (e["statusCode"].ToString() == "401")
                    errorsCollection.RemoveAt(i);
            }

            // Add 401 handler
            ConfigurationElement error = errorsCollection.CreateElement("error");
            error["statusCode"] = 401;
            // A sub status of -1 applies the page to every 401 sub status.
            error["subStatusCode"] = -1;
            error["prefixLanguageFilePath"] = "";
            // The file name is appended directly, so physicalPath needs a trailing separator:
            // "C:\site\" gives "C:\site\401.html".
            error["path"] = physicalPath + "401.html";
            errorsCollection.Add(error);

            serverManager.CommitChanges();
            Log.Info("Attributes set, going to call aspnet_regiis.exe to register ASP.NET {0}", "v4.0.30319");
        }

        /// <summary>
        /// Deletes a virtual directory
        /// </summary>
        /// <param name="name">Virtual directory name to delete</param>
        public override void DeleteVirtualDirectory(string name)
        {
            Site site = GetInternalSite();
            var vdir = site.Applications["/" + name];
            site.Applications.Remove(vdir);

            Configuration config = _serverManager.GetApplicationHostConfiguration();
            // Also drops the settings stored under "siteName/name", such as the authentication,
            // SSL and error settings written at creation.
            config.RemoveLocationPath(site.Name + '/' + name);

            _serverManager.CommitChanges();
        }

        public override bool HasVirtualDirectory(string name)
        {
            Site site = GetInternalSite();

            // Applications are keyed by path with a leading slash, so "app" is looked up as
            // "/app".
            return (site.Applications["/" + name] != null);
        }

        #region Member Implements System.IDisposable

        public void Dispose()
        {
        }

        #endregion
    }
}
