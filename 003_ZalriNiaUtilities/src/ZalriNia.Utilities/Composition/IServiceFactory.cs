/*
 * Internal factory that produces service instances for a container, carrying its reuse scope,
 * disposal setting and untyped data.
 */
namespace ZalriNia.Utilities.Composition
{
	internal interface IServiceFactory
	{
		object FactoryData { get; set; }

		ReuseScope Scope { get; set; }

		bool DisposeOnCleanup { get; set; }
		
		void Initialize();

		object Get(IInternalContainer container, IResolutionContext resolutionContext, string serviceName, params object[] args);

		void Cleanup();
	}
}
