/*
 * Holds one package's display name and description, together with the detection state and related
 * MSI package filled in by the detection callbacks.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ZalriNia.Installer.Bootstrapper
{
    public class PackageInformation
    {
        public string DisplayName { get; private set; }

        public string Description { get; private set; }

        public PackageState State { get; set; }

        public RelatedPackageInfo RelatedPackage { get; set; }

        public PackageInformation(string displayName, string description)
        {
            Description = description;
            DisplayName = displayName;
        }

        /// <summary>
        /// Becomes true once NotifyDetectionOfRelatedMsiPackage stores a related package.
        /// </summary>
        public bool RelatedPackageDetected
        {
            get { return RelatedPackage != null; }
        }
    }
}
