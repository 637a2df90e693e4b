namespace ZalriNia.Utilities.Composition
{
    public interface IConcreteTypeRegistration
    {
        IConcreteTypeRegistration Named(string name);

        IConcreteTypeRegistration Scoped(ReuseScope scope);

        /// <summary>
        /// Indicates if the container should keep track of disposable services. Please
        /// note that the default value is <c>true</c>.
        /// </summary>
        IConcreteTypeRegistration Tracked(bool tracked = true);
    }

    public interface IConcreteTypeRegistration<TService>
    {
        IConcreteTypeRegistration<TService> Named(string name);

        IConcreteTypeRegistration<TService> Scoped(ReuseScope scope);

        /// <summary>
        /// Indicates if the container should keep track of disposable services. Please
        /// note that the default value is <c>true</c>.
        /// </summary>
        IConcreteTypeRegistration<TService> Tracked(bool tracked = true);

    }
}
