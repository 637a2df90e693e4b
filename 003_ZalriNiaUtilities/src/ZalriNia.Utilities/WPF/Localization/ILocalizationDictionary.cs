namespace ZalriNia.Utilities.WPF.Localization
{
    using System.Windows;

    /// <summary>
    /// Defines methods to assist in translating view elements.
    /// </summary>
    public interface ILocalizationDictionary
    {
        /// <summary>
        /// The flow direction of a UI element as define in the resource dictionary.
        /// </summary>
        FlowDirection Flow { get; }
        
        /// <summary>
        /// Translates the value of the given path and property as defined in the resource dictionary.
        /// </summary>
        string Translate(string path, string property);
    }
}
