/*
 * Combinable flags; the value 3 marks a language group as both installed and supported.
 */
using System;

namespace ZalriNia.Utilities.Globalization
{
	[Flags]
	public enum LanguageGroupFlags : uint
	{
		Installed                                               = 0x01,
		Supported                                               = 0x02
	}
}
