using System.Collections.Generic;
using System.Globalization;

namespace ZalriNia.Utilities.WPF.Localization
{
    /// <summary>
    /// The localization dictionaries of the user interface by culture, and the one in use.
    /// The first dictionary registered is in use until another one is switched to.
    /// </summary>
    public class LocalizationCore
    {
        private static readonly LocalizationCore _instance = new LocalizationCore();

        private readonly object _sync = new object();
        private readonly Dictionary<string, ILocalizationDictionary> _dictionaries = new Dictionary<string, ILocalizationDictionary>();
        private ILocalizationDictionary _current;

        public static LocalizationCore Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The culture of the dictionary in use.
        /// </summary>
        public CultureInfo Culture { get; private set; }

        public static ILocalizationDictionary GetCurrentDictionary()
        {
            return _instance._current;
        }

        public static void RegisterDictionary(CultureInfo culture, ILocalizationDictionary dictionary)
        {
            lock (_instance._sync)
            {
                _instance._dictionaries[culture.Name] = dictionary;
                if (_instance._current == null)
                {
                    _instance.Use(culture, dictionary);
                }
            }
        }

        /// <summary>
        /// Uses the dictionary of the culture or else of its nearest parent (de-AT, then de); keeps the one in use
        /// if none of them is registered.
        /// </summary>
        public static void SwitchDictionary(CultureInfo culture)
        {
            lock (_instance._sync)
            {
                for (var c = culture; !c.Equals(CultureInfo.InvariantCulture); c = c.Parent)
                {
                    ILocalizationDictionary dictionary;
                    if (_instance._dictionaries.TryGetValue(c.Name, out dictionary))
                    {
                        _instance.Use(c, dictionary);
                        return;
                    }
                }
            }
        }

        private void Use(CultureInfo culture, ILocalizationDictionary dictionary)
        {
            Culture = culture;
            _current = dictionary;
        }
    }
}
