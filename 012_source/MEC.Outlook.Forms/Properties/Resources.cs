/*
 * Exposes the add-in's localised strings through one lazily created ResourceManager bound to this
 * assembly's embedded Resources table; each property looks up its key in Culture, and a null
 * Culture means the current UI culture.
 */
using System.Globalization;
using System.Resources;

namespace MEC.Outlook.Forms.Properties
{
    /// <summary>
    ///   The add-in's texts (Resources.resx).
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                    resourceManager = new ResourceManager("MEC.Outlook.Forms.Properties.Resources", typeof(Resources).Assembly);
                return resourceManager;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string Addin_Title { get { return ResourceManager.GetString("Addin_Title", Culture); } }
        internal static string Addin_Expired { get { return ResourceManager.GetString("Addin_Expired", Culture); } }
        internal static string WebService_NewerServer { get { return ResourceManager.GetString("WebService_NewerServer", Culture); } }
        internal static string WebService_NewerClient { get { return ResourceManager.GetString("WebService_NewerClient", Culture); } }
    }
}
