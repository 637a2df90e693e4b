/*
 * Copies the operation, version and product code from a related-MSI detection event into a
 * read-only object stored on PackageInformation.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ZalriNia.Installer.Bootstrapper
{
    public class RelatedPackageInfo
    {
        public RelatedPackageInfo(DetectRelatedMsiPackageEventArgs args)
        {
            Operation = args.Operation;
            Version = args.Version;
            ProductCode = args.ProductCode;
        }

        public string ProductCode
        {
            get;
            private set;
        }

        public RelatedOperation Operation
        {
            get;
            private set;
        }

        public Version Version
        {
            get;
            private set;
        }
    }
}
