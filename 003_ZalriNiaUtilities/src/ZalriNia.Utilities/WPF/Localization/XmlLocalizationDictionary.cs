using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ZalriNia.Utilities.WPF.Localization
{
	/// <summary>
	/// Manages translations from a translation file
	/// </summary>
	public class XmlLocalizationDictionary : ILocalizationDictionary
	{
		readonly SerializableLanguageStore _store;

		public XmlLocalizationDictionary(SerializableLanguageStore store)
		{
			_store = store;
		}

		public SerializableLanguageStore Store { get { return _store; } }

		/// <summary>
		/// Gets the flow direction of the current language
		/// </summary>
		public FlowDirection Flow { get { return _store.Direction; } }

		/// <summary>
		/// Returns the translated value for <paramref name="property"/> in the element stored under <paramref name="path"/>
		/// </summary>
		public string Translate(string path, string property)
		{
			try
			{
				// A missing key throws KeyNotFoundException, which becomes null here;
				// TranslationHelper treats null as untranslated and falls back to its default
				// value.
				return _store[path].GetValueFor(property);
			}
			catch (KeyNotFoundException)
			{
				return null;
			}
		}

	}
}
