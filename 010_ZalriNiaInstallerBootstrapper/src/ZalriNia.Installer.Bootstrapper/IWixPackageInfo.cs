/*
 * Read-only indexer that returns PackageInformation for a string key; IInstallerCore exposes one
 * as Packages.
 */
namespace ZalriNia.Installer.Bootstrapper
{
    public interface IWixPackageInfo
    {
        PackageInformation this[string index] { get; }
    }
}
