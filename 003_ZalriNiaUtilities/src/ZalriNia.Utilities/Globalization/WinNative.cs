/*
 * Callback delegates that receive one language group, or one locale of a group, plus an IntPtr
 * value.
 */
using System;

namespace ZalriNia.Utilities.Globalization
{
	public delegate bool EnumLangGroupDelegate(LanguageGroupId languageGroupId, string languageGroup, string languageGroupName, LanguageGroupFlags flags, IntPtr lParam);

	public delegate bool EnumLangGroupLocaleDelegate(LanguageGroupId languageGroupId, uint localeId, string localeString, IntPtr lParam);
}
