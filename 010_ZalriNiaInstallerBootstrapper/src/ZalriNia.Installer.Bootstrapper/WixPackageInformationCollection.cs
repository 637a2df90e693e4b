/*
 * Package table keyed by package id, exposed as IWixPackageInfo.
 */
using System.Collections.Generic;

namespace ZalriNia.Installer.Bootstrapper
{
    internal class WixPackageInformationCollection : Dictionary<string, PackageInformation>, IWixPackageInfo
    {
        /// <summary>
        /// Hides the base indexer so a missing id returns null instead of throwing. Calls made
        /// through a Dictionary reference still throw.
        /// </summary>
        public new PackageInformation this[string index]
        {
            get { return ContainsKey(index) ? base[index] : null; }
        }
    }
}
