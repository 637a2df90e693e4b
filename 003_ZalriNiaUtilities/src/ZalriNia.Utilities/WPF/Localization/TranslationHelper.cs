/*
 * Serves as a WPF binding converter: the bound value should be a localization dictionary, and the
 * path and dependency property fixed at construction pick which translation to return. Any failed
 * lookup falls back to the stored default value.
 */
using ZalriNia.Logger;
using System;
using System.Windows;
using System.Windows.Data;

namespace ZalriNia.Utilities.WPF.Localization
{

	/// <summary>
	/// Get a translation from the given localization dictionary at run-time
	/// </summary>
	public class TranslationHelper : IValueConverter
	{
		readonly string _path;
		readonly DependencyProperty _property;
		readonly object _defaultValue;
		static ILogger Log = LogManager.GetLogger("Translations");
		public TranslationHelper(string path, DependencyProperty property, object defaultValue)
		{
			_path = path;
			_property = property;
            _defaultValue = defaultValue;
		}

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			ILocalizationDictionary dictionary = value as ILocalizationDictionary;

			Log.Info("Translating [{0} / {1}]", _path, _property.Name);
			if (dictionary == null)
			{
				Log.Warn("Failed to obtain dictionary ...");
				return _defaultValue;
			}

			// Flow direction comes straight from the dictionary's language setting rather than a
			// text lookup, so it never falls back to the default.
			if (_property == FrameworkElement.FlowDirectionProperty)
			{
				return dictionary.Flow;
			}

			string ret = dictionary.Translate(_path, _property.Name);
			// Null means no translation was found, as when the XML dictionary's store has no entry
			// under the path.
			if (ret == null)
			{
				Log.Warn("Failed to translate value for [{0} / {1}]", _path, _property.Name);
				return _defaultValue;
			}
			Log.Info("Translating [{0} / {1}] --> {2}", _path, _property.Name, ret);
			return ret;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}

	}
}
