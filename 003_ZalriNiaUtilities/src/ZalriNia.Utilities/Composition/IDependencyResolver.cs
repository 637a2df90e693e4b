namespace ZalriNia.Utilities.Composition
{
	/// <summary>
	/// Defines methods to inject service dependencies.
	/// </summary>
	public interface IDependencyResolver
	{     
		void ResolveDependenciesFor(IResolutionContext resolutionContext, object instance);
		
		string Name { get; set; }

		IInternalContainer Container { get; set; }
	}

	/// <summary>
	/// Defines methods to create instances of type <see cref="IDependencyResolver"/>.
	/// </summary>
	public interface IDependencyResolverFactory
	{
		/// <summary>
		/// Gets a dependency resolver for the given service-instance and service name and registers
		/// the service's dependencies (if any) for it.
		/// </summary>
		/// <typeparam name="TService">The type of the service.</typeparam>
		/// <param name="instance">The service instance to resolve its dependencies.</param>
		/// <param name="name">The service name or <c>NULL</c> if not name has been given.</param>
		/// <returns>An instance of a class that implements the <see cref="IDependencyResolver"/> interface.</returns>
		IDependencyResolver GetDependencyResolverFor<TService>(object instance, string name);
	}
}
