using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;

namespace ZalriNia.Utilities.WPF.Localization
{
    /// <summary>
    /// Translations kept as string resources named "path_property" in the resources "&lt;assembly&gt;.Localization"
    /// of an assembly and of its satellite assemblies (&lt;culture&gt;\&lt;assembly&gt;.resources.dll beside it).
    /// </summary>
    public class ResourcesSatelliteLocalizationDictionary : ILocalizationDictionary
    {
        private const string ResourcesName = "Localization";

        // The assembly whose satellites DiscoverSatellites looks for: the one last given to Create
        private static Assembly _assembly;

        private readonly ResourceManager _resources;

        private ResourcesSatelliteLocalizationDictionary(ResourceManager resources, CultureInfo culture)
        {
            _resources = resources;
            Culture = culture;
        }

        public CultureInfo Culture { get; private set; }

        public FlowDirection Flow
        {
            get { return Culture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight; }
        }

        /// <summary>
        /// The translation, or null if the resources hold none.
        /// </summary>
        public string Translate(string path, string property)
        {
            return _resources.GetString(path + "_" + property, Culture);
        }

        public static ResourcesSatelliteLocalizationDictionary Create(Assembly assembly, CultureInfo culture)
        {
            _assembly = assembly;
            var resources = new ResourceManager(assembly.GetName().Name + "." + ResourcesName, assembly);
            return new ResourcesSatelliteLocalizationDictionary(resources, culture);
        }

        public static IEnumerable<ResourcesSatelliteLocalizationDictionary> DiscoverSatellites()
        {
            var assembly = _assembly;
            var folder = Path.GetDirectoryName(assembly.Location);
            var satellite = assembly.GetName().Name + ".resources.dll";

            return Directory.GetDirectories(folder)
                .Where(d => File.Exists(Path.Combine(d, satellite)))
                .Select(d => Create(assembly, new CultureInfo(Path.GetFileName(d))))
                .ToList();
        }
    }
}
