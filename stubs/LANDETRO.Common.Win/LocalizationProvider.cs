// Stands in for the maker's LANDETRO.Common.Win localization: the name of a template set in the user interface's language.
using System.Globalization;

namespace LANDETRO.Common.Win.Localization
{
    public static class LocalizationProvider
    {
        /// <summary>The base name of the template set for the current UI language (English when none is set).</summary>
        public static string GetLocalizedTemplateName(string templateSet)
        {
            var culture = CultureInfo.CurrentUICulture;
            var language = culture.Equals(CultureInfo.InvariantCulture) ? "en" : culture.TwoLetterISOLanguageName;
            return "http://templates.landetro.com/" + templateSet + "/" + language + "/";
        }
    }
}
