/*
 * Base for ServerManager-driven ASP.NET 4 setup. It opens one ServerManager and its
 * applicationHost configuration at construction, while derived classes supply Register and
 * IsInstalled. The ASP.NET ISAPI filter and ISAPI/CGI restriction entries are found by matching
 * the end of their path against base paths from AspNetRegIisApplication, at a location built from
 * an optional site and directory. IsRegistered needs both entries at server level, and IsEnabled
 * also needs the filter enabled and the rule allowed. Enable calls Register when either entry is
 * missing, then writes both flags and commits.
 */
using System;
using System.Linq;
using ZalriNia.Logger;
using Microsoft.Web.Administration;
using Microsoft.Win32;

namespace ZalriNia.Utilities.Web
{
    internal abstract class ServerManagerAspNet4Setup : AspNet4Setup, IAspNet4SetupEx
    {
        private readonly ServerManager _serverManager;

        protected const string WebServerIsapifilters = "system.webServer/isapiFilters";

        protected const string WebServerSecurityIsapiCgiRestrictions = "system.webServer/security/isapiCgiRestriction";

        /// <summary>
        /// Taken from the same ServerManager, so edits made through it are the ones that
        /// ServerManager.CommitChanges saves.
        /// </summary>
        private readonly Configuration _hostConfiguration;

        protected abstract bool IsInstalled();

        protected ServerManagerAspNet4Setup()
        {
            _serverManager = new ServerManager();
            // Must follow the field assignment above, since the property reads _serverManager.
            _hostConfiguration = ServerManager.GetApplicationHostConfiguration();
        }

        protected ServerManager ServerManager
        {
            get { return _serverManager; }
        }

        protected Configuration HostConfiguration
        {
            get { return _hostConfiguration; }
        }

        protected ConfigurationElement GetIsapiFilter(WebSite site = null, VirtualDirectory vdir = null)
        {
            ConfigurationElementCollection collection = GetConfigurationSectionEntries(site, vdir, WebServerIsapifilters);

            if (collection == null)
                return null;

            // Only the path suffix is compared, so any entry whose path ends with the filter base
            // path matches, whatever its name; the first in collection order wins.
            var selection = collection
                .Select(child => new
                {
                    child,
                    path = (string)child.GetAttributeValue("path")
                })
                .Where(a => a.path.EndsWith(AspNetRegIisApplication.GetAspNetFilterBasePath()))
                .Select(a => a.child);

            var entry = selection.FirstOrDefault();
            if (entry == null)
                Log.Warn("ISAPI Filter was not found [{0}, {1}]", site != null ? site.Name : "na", vdir != null ? vdir.Name : "na");
            return entry;
        }

        protected ConfigurationElementCollection GetConfigurationSectionEntries(WebSite site, VirtualDirectory vdir, string sectionPath)
        {
            ConfigurationSection section = GetConfigurationSection(site, vdir, sectionPath);
            // Null means the section or its collection is missing; callers treat it as not found.
            if (section == null || section.GetCollection() == null)
                return null;

            return section.GetCollection();
        }

        protected ConfigurationSection GetConfigurationSection(WebSite site, VirtualDirectory vdir, string sectionPath)
        {
            // An empty location reads the server-level section.
            return HostConfiguration.GetSection(sectionPath, BuildSectionLocation(site, vdir));
        }

        protected ConfigurationElement GetIsapiRestriction(WebSite site = null, VirtualDirectory vdir = null)
        {
            ConfigurationElementCollection collection = GetConfigurationSectionEntries(site, vdir, WebServerSecurityIsapiCgiRestrictions);

            if (collection == null)
                return null;

            var selection = collection
                .Select(child => new
                {
                    child,
                    path = (string)child.GetAttributeValue("path")
                })
                .Where(a => a.path.EndsWith(AspNetRegIisApplication.GetAspNetIsapiBasePath()))
                .Select(a => a.child);

            var entry = selection.FirstOrDefault();
            if (entry == null)
                Log.Warn("ISAPI Restictions was not found [{0}, {1}]", site != null ? site.Name : "na", vdir != null ? vdir.Name : "na");
            return entry;
        }

        protected static string BuildSectionLocation(WebSite site, VirtualDirectory vdir)
        {
            // A null site gives "" (server level) whatever vdir is; site "Default Web Site" with
            // vdir "app" gives "Default Web Site/app"; a directory without a site is ignored.
            var sectionLocation = "";
            if (site != null)
            {
                sectionLocation = site.Name;
                if (vdir != null)
                {
                    sectionLocation = sectionLocation + '/' + vdir.Name;
                }
            }
            return sectionLocation;
        }

        public override bool IsRegistered(WebSite website = null)
        {
            try
            {
                // The registry check comes first, so the configuration is read only when ASP.NET
                // is reported installed.
                if (!IsInstalled())
                {
                    Log.Info("ASP.NET is not installed or was not detected ...");
                    return false;
                }

                // The website argument plays no part; both lookups use the server-level location.
                return GetIsapiFilter() != null && GetIsapiRestriction() != null;
            }
            catch (Exception e)
            {
                // Any exception, including one from the registry read, is reported as false rather
                // than propagated.
                Log.Error("Exception while evaluating ASP.NET ISAPI state: {0}", e);
                return false;
            }
        }

        public override bool IsEnabled()
        {
            // Null site and directory mean the server-level location.
            return IsEnabled(null, null);
        }

        public bool IsEnabled(WebSite site, VirtualDirectory vdir)
        {
            var filter = GetIsapiFilter(site, vdir);
            var rule = GetIsapiRestriction(site, vdir);
            if (filter == null || rule == null)
                return false;

            try
            {
                // The casts throw if an attribute is not a bool; the catch below turns that into
                // false.
                var enabled = (bool)filter.GetAttributeValue("enabled");
                if (!enabled)
                {
                    Log.Info("ASP.NET ISAPI Filter is not enabled");
                    return false;
                }

                var allowed = (bool)rule.GetAttributeValue("allowed");
                if (!allowed)
                {
                    Log.Info("ASP.NET ISAPI Filter is not allowed");
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Error("Exception while evaluating ASP.NET ISAPI state: {0}", e);
                return false;
            }
        }

        public void Enable(bool state, WebSite site, VirtualDirectory vdir)
        {
            var filter = GetIsapiFilter(site, vdir);
            var rule = GetIsapiRestriction(site, vdir);
            // Register is tried once when either entry is missing, then both are looked up again.
            // A second miss logs and returns without changes; Iis8AspNet4Setup's first Register
            // may only run DISM, which leads to that miss.
            if (filter == null || rule == null)
            {
                Log.Warn("ISAPI filter / restriction entries not found, registering ...");
                Register();
                filter = GetIsapiFilter(site, vdir);
                rule = GetIsapiRestriction(site, vdir);
            }
            if (filter == null || rule == null)
            {
                Log.Error("ISAPI filter / restriction entries failed to register, enabling ASP.NET failed");
                return;
            }

            try
            {
                // The same two attributes serve both directions, so Enable(false) turns the filter
                // off and disallows the rule; exceptions, including from CommitChanges, are only
                // logged.
                filter.SetAttributeValue("enabled", state);
                rule.SetAttributeValue("allowed", state);
                ServerManager.CommitChanges();
            }
            catch (Exception e)
            {
                Log.Error("Exception while evaluating ASP.NET ISAPI state: {0}", e);
            }
        }

        public override bool IsEnabled(WebSite site)
        {
            return IsEnabled(site, null);
        }

        public override void Enable(bool value)
        {
            Enable(value, null, null);
        }

        public override void Enable(bool value, WebSite site)
        {
            Enable(value, site, null);
        }
    }
}
