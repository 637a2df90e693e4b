namespace ZalriNia.Utilities.Composition
{
    /// <summary>
    /// Exposes the API to configure a container service that has been instantiated
    /// by an external process.
    /// </summary>
    /// <typeparam name="TService">The service type.</typeparam>
    public interface IInstantiatedServiceRegistration<TService>
    {        
        /// <summary>
        /// Registers the given type under the given service type with the given name.
        /// </summary>
        /// <param name="name">The service name.</param>
        /// <returns>The registration.</returns>
        IInstantiatedServiceRegistration<TService> Named(string name);

        /// <summary>
        /// Indicates if the container should keep track of disposable services. Please
        /// note that the default value is <c>true</c>.
        /// </summary>
        IInstantiatedServiceRegistration<TService> Tracked(bool tracked = true);
    }
}
