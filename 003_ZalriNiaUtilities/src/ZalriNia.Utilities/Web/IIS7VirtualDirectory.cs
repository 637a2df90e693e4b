/*
 * Switches Windows and anonymous authentication on or off for one virtual directory of an IIS site
 * by editing the applicationHost configuration through the owning site's ServerManager. Each
 * setter reads the authentication section at the location "site/directory", sets its enabled
 * attribute and commits at once, so each call is saved on its own.
 */
using Microsoft.Web.Administration;

namespace ZalriNia.Utilities.Web
{
    public class IIS7VirtualDirectory : VirtualDirectory
    {
        private readonly IIS7Website _site;

        public IIS7VirtualDirectory(WebSite website, string name, string physicalPath)
            : base(website, name, physicalPath)
        {
            // Cast to the local implementation of the website for access to internal variables within this context
            _site = (IIS7Website) website;
        }

        public override void EnableWindowsAuth(bool value)
        {
            ConfigurationSection winAuthSection = GetConfigurationSection("system.webServer/security/authentication/windowsAuthentication");

            winAuthSection.SetAttributeValue("enabled", value);
            _site.GetServerManager().CommitChanges();
        }

        private ConfigurationSection GetConfigurationSection(string path)
        {
            ServerManager serverManager = _site.GetServerManager();
            Configuration config = serverManager.GetApplicationHostConfiguration();
            // Site "Default Web Site" and directory "app" give the location "Default Web
            // Site/app".
            return config.GetSection(path, _site.Name + "/" + Name);
        }

        public override void EnableAnonymousAuth(bool value)
        {
            ConfigurationSection winAuthSection = GetConfigurationSection("system.webServer/security/authentication/anonymousAuthentication");

            winAuthSection.SetAttributeValue("enabled", value);
            _site.GetServerManager().CommitChanges();
        }
    }
}
