namespace ZalriNia.Utilities.Composition
{
    /// <summary>
    /// Defines how a type instance is created.
    /// </summary>
	public interface ITypeActivator
	{
        /// <summary>
        /// Creates an instance of the type with the given constructor arguments.
        /// </summary>
        object CreateInstance(params object[] args);
	}
}
