namespace ZalriNia.Utilities.Composition
{
    /// <summary>
    /// Defines the different types of reuse scopes.
    /// </summary>
    public enum ReuseScope
    {
        /// <summary>
        /// Indicates that instances of a service are not cached. The service instance will be
        /// always disposed together with its container. 
        /// </summary>
        None,

        /// <summary>
        /// Indicates that instances of a service are cached by the container who created the instance
        /// or one level above depending on where the service was registered.
        /// </summary>
        Container,

        /// <summary>
        /// Indicates that instances of a service are cached by the container that created the instance. 
        /// </summary>
        Global,

        /// <summary>
        /// Indicates that instances of a service are cached for the unit of work the container serves:
        /// every service the container resolves shares one instance until the container is disposed.
        /// </summary>
        UnitOfWork
    }
}
