/*
 * Internal builder holding untyped Data and producing an IServiceFactory.
 */
namespace ZalriNia.Utilities.Composition
{
	internal interface IFactoryBuilder
	{
		IServiceFactory GetFactory();

		object Data { get; set; }
	}
}
