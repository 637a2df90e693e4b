namespace ZalriNia.Utilities.Composition
{
    /// <summary>
    /// Classes that want to be automatically initialized can implement this interface.
    /// </summary>
    public interface IInitializable
    {
        /// <summary>
        /// Allows to initialize any dependencies.
        /// </summary>
        void Initialize();
    }
}
