/*
 * Tests the IIS management layer against a fake installation, then two standalone helpers.
 * WebServerTests points the windir environment variable at a temporary folder holding a minimal
 * applicationHost.config, so the manager reads and edits that file. xUnit builds a new instance
 * for each test, so every test starts from a fresh copy. Dispose restores windir and deletes the
 * folder. Assertions reload the XML from disk to see what was actually saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;
using ZalriNia.Utilities.Web;

namespace ZalriNia.Utilities.Tests
{
    public class WebServerTests : IDisposable
    {
        private readonly string _windows = Path.Combine(Path.GetTempPath(), "windir-" + Guid.NewGuid().ToString("N"));
        private readonly string _hostConfig;
        /// <summary>
        /// Captured when the field is initialised, before the constructor overrides windir, so
        /// Dispose can put back the old value; if windir was unset this is null, and setting null
        /// removes the variable again.
        /// </summary>
        private readonly string _previousWindows = System.Environment.GetEnvironmentVariable("windir");

        public WebServerTests()
        {
            _hostConfig = Path.Combine(_windows, "System32", "inetsrv", "config", "applicationHost.config");
            Directory.CreateDirectory(Path.GetDirectoryName(_hostConfig));
            // The config holds one site with id 1, one root application, an http binding on port
            // 80 for any address, and a net.tcp binding that the site's Bindings list leaves out.
            File.WriteAllText(_hostConfig,
                "<configuration><system.applicationHost><applicationPools><add name='DefaultAppPool' /></applicationPools><sites>" +
                "<site name='Default Web Site' id='1'><application path='/'><virtualDirectory path='/' physicalPath='/srv/www' /></application>" +
                "<bindings><binding protocol='http' bindingInformation='*:80:' /><binding protocol='net.tcp' bindingInformation='808:*' /></bindings></site>" +
                "</sites></system.applicationHost></configuration>");
            // Set only after the file exists, so a manager created inside a test finds it under
            // windir\System32\inetsrv\config.
            System.Environment.SetEnvironmentVariable("windir", _windows);
        }

        public void Dispose()
        {
            System.Environment.SetEnvironmentVariable("windir", _previousWindows);
            Directory.Delete(_windows, true);
        }

        private XElement Location(string path)
        {
            // Returns the location element whose path attribute matches, or null when none does;
            // SingleOrDefault throws if two match.
            return XDocument.Load(_hostConfig).Root.Elements("location").SingleOrDefault(l => (string)l.Attribute("path") == path);
        }

        [Fact]
        public void VirtualDirectory_IsCreatedWithItsPoolAndSettingsThenDeleted()
        {
            IWebServerManager manager = new IIS7WebServerManagerFactory().GetManager();
            manager.CreateApplicationPool("ZalriNiaPool");
            WebSite site = manager.GetWebsite("Default Web Site");
            Assert.Equal(new Uri("http://127.0.0.1:80/"), site.Bindings.Single().GetUri());

            // Besides the directory, this adds an application at /Config tied to the pool and a
            // location block "Default Web Site/Config". That block turns on both authentication
            // modes, sets sslFlags to None and adds a 401 error page.
            site.CreateVirtualDirectory("Config", "/srv/config/", "ZalriNiaPool");

            Assert.True(manager.GetWebsite(1).HasVirtualDirectory("Config"));
            XElement app = XDocument.Load(_hostConfig).Descendants("application").Single(a => (string)a.Attribute("path") == "/Config");
            Assert.Equal("ZalriNiaPool", (string)app.Attribute("applicationPool"));
            XElement location = Location("Default Web Site/Config");
            Assert.Equal("true", (string)location.Descendants("windowsAuthentication").Single().Attribute("enabled"));
            Assert.Equal("true", (string)location.Descendants("anonymousAuthentication").Single().Attribute("enabled"));
            Assert.Equal("None", (string)location.Descendants("access").Single().Attribute("sslFlags"));
            // The expected error-page path is the physical path "/srv/config/" with "401.html"
            // appended.
            Assert.Equal("/srv/config/401.html", (string)location.Descendants("error").Single(e => (string)e.Attribute("statusCode") == "401").Attribute("path"));

            // Deleting the directory also removes its location block; the pool has to be deleted
            // by its own call.
            site.DeleteVirtualDirectory("Config");
            manager.DeleteApplicationPool("ZalriNiaPool");

            Assert.False(site.HasVirtualDirectory("Config"));
            Assert.Null(Location("Default Web Site/Config"));
            Assert.DoesNotContain(XDocument.Load(_hostConfig).Descendants("add"), p => (string)p.Attribute("name") == "ZalriNiaPool");
        }

        [Fact]
        public void AspNet4_OnIis8WithAspNet45_IsRegisteredAndEnabledInTheHostConfiguration()
        {
            // Writes the InetStp registry values for IIS major version 8 with the ASPNET45
            // component. The finally block deletes the whole key tree even if an assertion fails.
            using (RegistryKey inetStp = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\InetStp"))
            using (RegistryKey components = inetStp.CreateSubKey("Components"))
            {
                inetStp.SetValue("MajorVersion", 8);
                components.SetValue("ASPNET45", 1);
            }
            try
            {
                IAspNet4Setup setup = new IIS7WebServerManagerFactory().GetAspNetConfiguration();
                // The starting config has no isapiFilters section, and IsRegistered reports false.
                Assert.False(setup.IsRegistered());

                setup.Enable(true);

                Assert.True(setup.IsRegistered());
                // A fresh setup object also reports enabled, so the state is read back from what
                // Enable saved, not held by the first instance.
                Assert.True(new IIS7WebServerManagerFactory().GetAspNetConfiguration().IsEnabled());
                XElement filter = XDocument.Load(_hostConfig).Root.Element("system.webServer").Element("isapiFilters").Element("filter");
                Assert.EndsWith("aspnet_filter.dll", (string)filter.Attribute("path"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\InetStp");
            }
        }
    }

    public class HelpersTests
    {
        [Fact]
        public void EmailAddress_IsExtractedFromTheRecipientOrRefused()
        {
            var helpers = new EmailAddressHelpers();
            string address;

            // The address inside the angle brackets is returned; the quoted display name with its
            // comma and the trailing comment in parentheses are dropped.
            Assert.Equal("jane.doe@example.com", helpers.ExtractEmailAddress("\"Doe, Jane\" <jane.doe@example.com> (sales)"));
            Assert.Equal("john@example.com", helpers.ExtractEmailAddress("john@example.com"));
            // Consecutive dots and a trailing dot both make extraction fail, and the out value is
            // then an empty string.
            Assert.False(helpers.TryExtractEmailAddress("jane..doe@example.com", out address));
            Assert.False(helpers.TryExtractEmailAddress("jane@example.com.", out address));
            Assert.Equal(string.Empty, address);
            // The throwing variant raises InvalidOperationException when the input holds no
            // address.
            Assert.Throws<InvalidOperationException>(() => helpers.ExtractEmailAddress("jane doe"));
        }

        [Fact]
        public void Is64BitOperatingSystem_TellsTheSystemsBitness()
        {
            // The unqualified Environment is a different type with a method of this name, and its
            // result must match the framework's property.
            Assert.Equal(System.Environment.Is64BitOperatingSystem, Environment.Is64BitOperatingSystem());
        }
    }
}
