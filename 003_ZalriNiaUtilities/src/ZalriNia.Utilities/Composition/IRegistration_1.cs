using System;

namespace ZalriNia.Utilities.Composition
{
    /// <summary>
    /// Exposes the API to configure a specific registered service.
    /// </summary>
    /// <typeparam name="TService">The service type.</typeparam>
    public interface IRegistration<TService>
    {
        /// <summary>
        /// Registers the given type under the given service type with the given name.
        /// </summary>
        /// <param name="name">The service name.</param>
        /// <returns>The registration.</returns>
        IRegistration<TService> Named(string name);

        /// <summary>
        /// Registers the given type under the given service type.
        /// </summary>
        /// <typeparam name="TConcrete">The type (class) that implements the service's contract (interface).</typeparam>
        /// <returns>The registration.</returns>
        IRegistration<TService> FromConcreteType<TConcrete>() where TConcrete : TService, new();

        /// <summary>
        /// Registers the given method as a factory method for the given type.
        /// </summary>
        /// <param name="method">The factory method.</param>
        /// <returns>The registration.</returns>
        IRegistration<TService> FromFactoryMethod(Func<TService> method);

        /// <summary>
        /// Registers the given method as a factory method for the given type.
        /// </summary>
        /// <param name="method">The factory method.</param>
        /// <returns>The registration.</returns>
        IRegistration<TService> FromFactoryMethod<TParam>(Func<TParam, TService> method);
        
        /// <summary>
        /// Indicates the scope to use to create and cache service instances.
        /// If not specified, the <see cref="ReuseScope.Container"/> scope is used.
        /// </summary>
        IRegistration<TService> Scoped(ReuseScope scope);

        /// <summary>
        /// Indicates if the container should keep track of disposable services. Please
        /// note that the default value is <c>true</c>.
        /// </summary>
        IRegistration<TService> Tracked(bool tracked = true);

        /// <summary>
        /// Registers the given service instance.
        /// </summary>
        IInstantiatedServiceRegistration<TService> FromInstance(TService serviceInstance);
    }
}
