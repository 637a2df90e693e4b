/*
 * Numeric identifiers for language groups, backed by uint and numbered 0x1 through 0x11, with one
 * value shared by two names.
 */
namespace ZalriNia.Utilities.Globalization
{
	public enum LanguageGroupId : uint
	{
		/// <summary>
		/// This is not a flags enum, because the values run in sequence, so combining them with a
		/// bitwise OR gives another member, e.g. Baltic | Greek is 0x7, which equals Japanese.
		/// </summary>
		WesternEurope                                           = 0x1,
		CentralEurope                                           = 0x2,
		Baltic                                                  = 0x3,
		Greek                                                   = 0x4,
		Cyrillic                                                = 0x5,
		/// <summary>
		/// Turkic and Turkish both equal 0x6, so they compare equal and parsing either name yields
		/// the same value; ToString on 0x6 may return either name.
		/// </summary>
		Turkic                                                  = 0x6,
		Turkish                                                 = 0x6,
		Japanese                                                = 0x7,
		Korean                                                  = 0x8,
		TraditionalChinese                                      = 0x9,
		SimplifiedChinese                                       = 0xA,
		Thai                                                    = 0xB,
		Hebrew                                                  = 0xC,
		Arabic                                                  = 0xD,
		Vietnamese                                              = 0xE,
		Indic                                                   = 0xF,
		Georgian                                                = 0x10,
		Armenian                                                = 0x11
	}
}
