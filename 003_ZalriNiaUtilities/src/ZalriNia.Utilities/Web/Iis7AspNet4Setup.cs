/*
 * Two ASP.NET 4 setup variants built on ServerManagerAspNet4Setup. The first hands registration
 * and script maps to aspnet_regiis and reads the ASPNET value under the InetStp Components
 * registry key to decide whether ASP.NET is installed. The second checks the ASPNET45 value
 * instead. When that value is missing, its Register runs DISM to enable the ASP.NET 4.5 features
 * and returns. Only a later call, once the feature is detected, adds the ASP.NET ISAPI filter and
 * ISAPI/CGI restriction entries to the server-wide configuration and commits them.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Web.Administration;
using Microsoft.Win32;

namespace ZalriNia.Utilities.Web
{
    internal class Iis7AspNet4Setup : ServerManagerAspNet4Setup
    {
        public override void Register()
        {
            // Invoke: aspnet_regiis.exe -ir -enable
            AspNetRegIisApplication.Run("-ir -enable");
        }

        protected override bool IsInstalled()
        {
            // RegistryView.Default follows the bitness of the running process, so a 32-bit process
            // reads the redirected 32-bit view.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\InetStp\\Components"))
            {
                if (key == null)
                    return false;

                // A missing value defaults to the int 0, so only a value other than the int 0
                // counts as installed.
                return !0.Equals(key.GetValue("ASPNET", 0));
            }
        }

        public override void RegisterScriptMaps(WebSite site, VirtualDirectory virtualDirectory)
        {
            // Invoke: aspnet_regiis.exe -s W3SVC/<site id>/ROOT/<virtual directory>
            var command = "-s W3SVC/" + site.Id + "/ROOT/" + virtualDirectory.Name;
            // For site id 1 and directory "app" the arguments are "-s W3SVC/1/ROOT/app"; the site
            // name plays no part.
            AspNetRegIisApplication.Run(command);
        }
    }

    internal class Iis8AspNet4Setup : ServerManagerAspNet4Setup
    {
        public override void Register()
        {
            // When not installed, this call only runs DISM and returns without adding the filter
            // or restriction, so Register must be called again after installation to get them.
            if (!IsInstalled())
            {
                Log.Info("Invoke DISM to install required components");

                // NOTE: After Windows Vista with SP2 or Windows Server 2008 with SP2 operating systems, the ASP.NET feature has been split into 2 features Microsoft-ASPNET and Microsoft-ASPNET45.
                // Microsoft-ASPNET45 feature should be used with .NET Framework 4 application.  
                // Microsoft-ASPNET should be used with .Net Framework 2.0 or 3.5.1 application.
                // (from http://forums.iis.net/t/1153893.aspx)

                // Also try dism /online /enable-feature /featurename:Application-Server-WebServer-Support /featurename:IIS-NetFxExtensibility45 /featurename:IIS-ASPNET45
                // from a command prompt.  This should install ASPNET45 and NetFxExt45

                var processInfo = new ProcessStartInfo
                    {
                        Arguments = "/online /enable-feature /featurename:Application-Server-WebServer-Support /featurename:IIS-NetFxExtensibility45 /featurename:IIS-ASPNET45",
                        CreateNoWindow = false,
                        FileName = "C:\\Windows\\System32\\dism.exe",
                        UseShellExecute = false
                    };

                using (var process = new Process { StartInfo = processInfo })
                {
                    // Start throws if dism.exe is absent at that fixed path.
                    process.Start();
                    // Blocks until DISM ends; a nonzero exit code is only logged, never thrown.
                    process.WaitForExit();
                    int exitCode = process.ExitCode;

                    if (exitCode == 0)
                        Log.Info("DISM installed all required components");
                    else
                        Log.Info("DISM failed to install all required components [{0}]", exitCode);
                }
                return;
            }

            #region Set ASP.NET to allowed list
            Log.Info("Adding ISAPI and Filter modules and any restrictions meta data");

            // The filter DLL path is the Windows folder, then "Microsoft.NET", then the base path
            // from AspNetRegIisApplication.
            var aspNetFilterPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "Microsoft.NET", AspNetRegIisApplication.GetAspNetFilterBasePath());
            Log.Info("Adding ASP.NET Filter module [{0}]", aspNetFilterPath);

            // Null site and directory give an empty location, so the entry goes into the
            // server-wide section.
            ConfigurationElementCollection fitlersCollection = GetConfigurationSectionEntries(null, null, WebServerIsapifilters);
            var filterElement = fitlersCollection.CreateElement("filter");
            filterElement["name"] = "ASP.Net_4.0";
            filterElement["path"] = aspNetFilterPath;
            filterElement["enabled"] = true;
            filterElement["enableCache"] = true;
            fitlersCollection.Add(filterElement);

            var aspNetIsapiPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "Microsoft.NET", AspNetRegIisApplication.GetAspNetIsapiBasePath());
            Log.Info("Adding ASP.NET ISAPI restrictions [{0}]", aspNetIsapiPath);

            ConfigurationElementCollection restrictionsCollection = GetConfigurationSectionEntries(null, null, WebServerSecurityIsapiCgiRestrictions);
            // Allowing this path in the ISAPI/CGI restriction list lets IIS load the ASP.NET ISAPI
            // DLL; group and description label it as ASP.NET v4.0.30319.
            ConfigurationElement rule = restrictionsCollection.CreateElement("add");
            rule["path"] = aspNetIsapiPath;
            rule["allowed"] = true;
            rule["groupId"] = "ASP.NET";
            rule["description"] = "ASP.NET v4.0.30319";
            restrictionsCollection.Add(rule);
       
            Log.Info("Committing changes to IIS Metabase ...");
            // Both the filter and the restriction are saved by this one commit; an exception
            // before it leaves neither saved by this call.
            ServerManager.CommitChanges();
            Log.Info("Committing changes to IIS Metabase ... done");
            #endregion
        }

        protected override bool IsInstalled()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\InetStp\\Components"))
            {
                if (key == null)
                    return false;

                // Same test as the other variant, but on the ASPNET45 value.
                return !0.Equals(key.GetValue("ASPNET45", 0));
            }
        }
    }
}
