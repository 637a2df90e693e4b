using System;

namespace ZalriNia.Utilities.Composition
{
    /// <summary>
    /// Defines methods to register a service with the container.
    /// </summary>
    public interface IContainerConfiguration
    {
        /// <summary>
        /// Registers a service.
        /// </summary>
        /// <typeparam name="TService">The type of the service to register.</typeparam>
        /// <returns>An object used to configure the service to register.</returns>
        IRegistration<TService> Register<TService>();

        /// <summary>
        /// Registers a service.
        /// </summary>
        /// <param name="serviceType">The type of the service to register.</param>
        /// <returns>An object used to configure the service to register.</returns>
        IRegistration Register(Type serviceType);

        /// <summary>
        /// Registers a concrete service, e.g. a service that does not depend
        /// on an interface.
        /// </summary>
        IConcreteTypeRegistration<TService> RegisterConcreteService<TService>();

        /// <summary>
        /// Registers a concrete service, e.g. a service that does not depend
        /// on an interface.
        /// </summary>
        IConcreteTypeRegistration RegisterConcreteService(Type serviceType);
    }
}
