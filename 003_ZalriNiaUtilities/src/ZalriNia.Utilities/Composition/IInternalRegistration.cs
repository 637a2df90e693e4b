/*
 * Internal registration record: Name, Scope and Tracked are settable, ServiceType is read-only,
 * and GetFactory supplies the factory.
 */
using System;

namespace ZalriNia.Utilities.Composition
{
	internal interface IInternalRegistration
	{
		string Name { get; set; }

        Type ServiceType { get; }

		IServiceFactory GetFactory();

		ReuseScope Scope { get; set; }

		bool Tracked { get; set; }
	}
}
