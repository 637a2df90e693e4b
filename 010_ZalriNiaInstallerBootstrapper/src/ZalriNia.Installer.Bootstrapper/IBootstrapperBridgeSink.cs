/*
 * Extends IInstallerCore with two inbound detection callbacks: one for each package's detected
 * state by id, and one for a related bundle with its relation, operation, product code and
 * version.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ZalriNia.Installer.Bootstrapper
{
    public interface IBootstrapperBridgeSink : IInstallerCore
    {	
		void ProcessPackageDetection(string packageId, PackageState state);
		void ProcessBundleDetection(RelationType relationType, RelatedOperation operation, string detectedProductCode, System.Version detectedVersion);
	}
}
