using System;

namespace ZalriNia.Utilities.Composition
{
	/// <summary>
	/// Defines internal methods required by the DI framework. 
	/// </summary>
	public interface IInternalContainer
	{		
		object Resolve(IResolutionContext resolutionContext, Type serviceType);
		
		bool TryResolve(IResolutionContext resolutionContext, Type serviceType, out object serviceInstance);
      
		TService Resolve<TService>(IResolutionContext resolutionContext);

		IDependencyResolverFactory GetDependencyResolverFactory();
	}
}
