using System;

namespace ZalriNia.Utilities.Composition
{
    /// <summary>
    /// Defines methods to resolve service instances and to act as a service cache.
    /// </summary>
    public interface IResolutionContext
    {
        /// <summary>
        /// Resolves a service with the given type and name.
        /// </summary>
        /// <param name="serviceType">Type of the service.</param>
        /// <param name="name">The name.</param>
        /// <param name="activationFunction">A method that will create the service instance.</param>
        /// <param name="args">Optional arguments to inject into the service's constructor.</param>
        /// <returns>An instance of the requested service.</returns>
        object ResolveService(Type serviceType, string name, Func<object[], object> activationFunction, params object[] args);

        /// <summary>
        /// Resolves a service with the given type and name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="activationFunction">A method that will create the service instance.</param>
        /// <param name="args">Optional arguments to inject into the service's constructor.</param>
        /// <returns>An instance of the requested service.</returns>
        TService ResolveService<TService>(string name, Func<object[], object> activationFunction, params object[] args);

        /// <summary>
        /// Resolves a service with the given type and name.
        /// </summary>
        /// <param name="serviceType">Type of the service.</param>
        /// <param name="name">The name.</param>
        /// <returns>An instance of the requested service.</returns>
        object ResolveService(Type serviceType, string name);

        /// <summary>
        /// Resolves a service with the given type and name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>An instance of the requested service.</returns>
        TService ResolveService<TService>(string name);
    }
}
