using System;

namespace ZalriNia.Utilities.Composition
{
    /// <summary>
    /// Defines methods that allow a service container to be configured, resolve 
    /// service instances and to inject dependencies into externally created instances.
    /// </summary>
    public interface IContainer : IDisposable
    {
        /// <summary>
        /// Configures the container.
        /// </summary>
        /// <param name="configurationAction">The configuration action.</param>
        void Setup(Action<IContainerConfiguration> configurationAction);

        /// <summary>
        /// Resolves a service of the given type.
        /// </summary>
        /// <param name="serviceType">Type of the service to resolve.</param>
        /// <returns>The service instance or <c>NULL</c> if no service could be resolved.</returns>
        object Resolve(Type serviceType);

        /// <summary>
        /// Tries to resolve a service of the given type.
        /// </summary>
        /// <param name="serviceType">Type of the service to resolve.</param>
        /// <param name="serviceInstance">The service instance.</param>
        /// <returns>True if the service could be resolved.</returns>
        bool TryResolve(Type serviceType, out object serviceInstance);

        /// <summary>
        /// Resolves a service of the given type.
        /// </summary>
        /// <returns>The service instance.</returns>
        TService Resolve<TService>();

        /// <summary>
        /// Tries to resolve a service of the given type.
        /// </summary>
        /// <param name="serviceInstance">The service instance.</param>
        /// <returns>True if the service could be resolved.</returns>
        bool TryResolve<TService>(out TService serviceInstance);

        /// <summary>
        /// Resolves a service of the given type and injects a custom parameter.
        /// </summary>
        /// <param name="param">The custom parameter to inject.</param>
        /// <returns>An instance of a service of the given type.</returns>
        TService ResolveWithParameters<TService, TParam>(TParam param);

        /// <summary>
        /// Resolves a service of the given type and injects two custom parameters.
        /// </summary>
        /// <param name="param1">The first custom parameter to inject.</param>
        /// <param name="param2">The second custom parameter to inject.</param>
        /// <returns>An instance of a service of the given type.</returns>
        TService ResolveWithParameters<TService, TP1, TP2>(TP1 param1, TP2 param2);

        /// <summary>
        /// Resolves a service of the given type and injects three custom parameters.
        /// </summary>
        /// <param name="p1">The first custom parameter to inject.</param>
        /// <param name="p2">The second custom parameter to inject.</param>
        /// <param name="p3">The third custom parameter to inject.</param>
        /// <returns>An instance of a service of the given type.</returns>
        TService ResolveWithParameters<TService, TP1, TP2, TP3>(TP1 p1, TP2 p2, TP3 p3);

        /// <summary>
        /// Resolves a service of the given type and injects four custom parameters.
        /// </summary>
        /// <param name="p1">The first custom parameter to inject.</param>
        /// <param name="p2">The second custom parameter to inject.</param>
        /// <param name="p3">The third custom parameter to inject.</param>
        /// <param name="p4">The fourth custom parameter to inject.</param>
        /// <returns>An instance of a service of the given type.</returns>
        TService ResolveWithParameters<TService, TP1, TP2, TP3, TP4>(TP1 p1, TP2 p2, TP3 p3, TP4 p4);

        /// <summary>
        /// Resolves a service with the given name and type.
        /// </summary>
        /// <param name="name">The service name.</param>
        /// <returns>The service with the given name.</returns>
        TService ResolveNamed<TService>(string name);

        /// <summary>
        /// Resolves a service with the given name and type.
        /// </summary>
        /// <param name="serviceType">Type of the service.</param>
        /// <param name="name">The service name.</param>
        /// <returns>The service with the given name.</returns>
        object ResolveNamed(Type serviceType, string name);
    }
}
