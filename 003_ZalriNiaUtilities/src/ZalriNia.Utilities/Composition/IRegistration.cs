using System;

namespace ZalriNia.Utilities.Composition
{
    /// <summary>
    /// Exposes the API to configure non generic registered services.
    /// </summary>
    public interface IRegistration
    {
        /// <summary>
        /// Registers the given type under the given service type with the given name.
        /// </summary>
        /// <param name="name">[Optional] The service name.</param>
        /// <returns>The registration.</returns>
        IRegistration Named(string name);

        /// <summary>
        /// Registers the given type under the given service type.
        /// </summary>
        /// <param name="concreteType">The concrete type that implements the service type.</param>
        /// <returns>The registration.</returns>
        IRegistration FromConcreteType(Type concreteType);

        /// <summary>
        /// Registers the given method as a factory method for the given type. 
        /// </summary>
        /// <param name="method">The factory method.</param>
        /// <returns>The registration.</returns>
        IRegistration FromFactoryMethod(Func<object> method);
    }
}
