// Stands in for IIS's ServerManager: it reads and commits %windir%\System32\inetsrv\config\applicationHost.config.
using System;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private readonly string _path;
        private readonly XDocument _document;

        // windir names the Windows folder; where it is not set, the program's folder stands for it.
        public ServerManager()
            : this(Path.Combine(System.Environment.GetEnvironmentVariable("windir") ?? AppDomain.CurrentDomain.BaseDirectory,
                "System32", "inetsrv", "config", "applicationHost.config"))
        {
        }

        public ServerManager(string applicationHostConfigurationPath)
        {
            _path = applicationHostConfigurationPath;
            _document = File.Exists(_path) ? XDocument.Load(_path) : new XDocument(new XElement("configuration"));
        }

        public SiteCollection Sites
        {
            get { return new SiteCollection(Configuration.Path(_document.Root, "system.applicationHost/sites")); }
        }

        public ApplicationPoolCollection ApplicationPools
        {
            get { return new ApplicationPoolCollection(Configuration.Path(_document.Root, "system.applicationHost/applicationPools")); }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(_document);
        }

        public void CommitChanges()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            _document.Save(_path);
        }

        /// <summary>
        /// Dispose has an empty body in this stub because the whole file is read into memory at
        /// construction, whereas IIS's ServerManager releases the configuration it holds when
        /// disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
