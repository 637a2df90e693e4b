/*
 * Records the version and related operation that InstallerCoreBase.ProcessBundleDetection stores
 * for a related bundle found during detection.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ZalriNia.Installer.Bootstrapper
{
    public class DetectedBundle
    {
        public Version DetectedVersion
        {
            get; set;
        }

        public RelatedOperation Operation
        {
            get; set;
        }
    }
}
