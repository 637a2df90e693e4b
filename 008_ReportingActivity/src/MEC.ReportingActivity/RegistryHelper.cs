/*
 * Resolves registry root paths from the [registrykey] section of registrykey.ini in the product
 * folder. Each method reads one key: emailsecuritykey, antispamkey or suitekey. A null or blank
 * argument falls back to the ProductPath app setting. A missing key yields an empty string, never
 * null. Each result is logged through MiddleManHelper.Log.
 */
using System;
using System.Configuration;
using ZalriNia.Logger;
using MEC.ReportingActivity;

namespace MEC.ReportingActivity
{
    static class RegistryHelper
    {
        /// <summary>
        /// Used by MiddleManHelper to fill the bag's registry root; the value may end with '/'.
        /// </summary>
        public static string GetEmailSecurityRegistryPath( string productPath = null )
        {
            if (string.IsNullOrWhiteSpace(productPath))
            {
                productPath = ConfigurationManager.AppSettings["ProductPath"];
            }
            
            var iniFile = new IniFile(productPath + "\\registrykey.ini");
            iniFile.Section = "registrykey";
            var registryRoot = iniFile.GetStrVal("emailsecuritykey", "");

            MiddleManHelper.Log.Info(String.Format("Reading registrykey.ini...ok[{0}]", registryRoot));
            return registryRoot;
        }
        
        /// <summary>
        /// Used by RefreshContextHelper as the parent of the Engines\ENGCFG key.
        /// </summary>
        public static string GetAntispamRegistryPath(string productPath = null)
        {
            if (string.IsNullOrWhiteSpace(productPath))
            {
                productPath = ConfigurationManager.AppSettings["ProductPath"];
            }
            
            var iniFile = new IniFile(productPath + "\\registrykey.ini");
            iniFile.Section = "registrykey";
            var registryRoot = iniFile.GetStrVal("antispamkey", "");

            MiddleManHelper.Log.Info(String.Format("Reading registrykey.ini...ok[{0}]", registryRoot));
            return registryRoot;
        }

        /// <summary>
        /// Same lookup as the other two methods, for the suitekey entry.
        /// </summary>
        public static string GetProductRegistryPath(string productPath = null)
        {
            if (string.IsNullOrWhiteSpace(productPath))
            {
                productPath = ConfigurationManager.AppSettings["ProductPath"];
            }
            
            var iniFile = new IniFile(productPath + "\\registrykey.ini");
            iniFile.Section = "registrykey";
            // An empty default means a missing key returns "".
            var registryRoot = iniFile.GetStrVal("suitekey", "");

            MiddleManHelper.Log.Info(String.Format("Reading registrykey.ini...ok[{0}]", registryRoot));
            return registryRoot;
        }
    }
}
