namespace ZalriNia.Utilities.Composition
{
    /// <summary>
    /// Defines how a type instance is created.
    /// </summary>
    public interface IActivator
    {
        /// <summary>
        /// Creates an instance of the given type with the given constructor arguments.
        /// </summary>
        /// <returns>An instance of the given type.</returns>
        T Create<T>(params object[] args) where T : class;

        /// <summary>
        /// Creates an instance of the given type with the given constructor arguments.
        /// </summary>
        /// <returns>An instance of the given type.</returns>
        object Create(System.Type type, params object[] args);
    }
}
