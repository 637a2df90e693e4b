/*
 * Shows the license agreement in the pane's rtf control when the pane loads. The handler builds a
 * pack URI for an RTF resource in this assembly's Data folder, named by the current localization
 * culture's two-letter language. If that resource does not load, it falls back to the neutral
 * EULA.rtf. TryGetResourceStream turns lookup failures into a false result, and PaneLoaded logs
 * any other exception, so the pane is left without text rather than failing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using ZalriNia.Logger;
using ZalriNia.Utilities.WPF.Localization;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes
{
    /// <summary>
    /// Interaction logic for LicenseAgreementViewerPane.xaml
    /// </summary>
    public partial class LicenseAgreementViewerPane : UserControl 
    {
        #region Private Data
        private static readonly ILoggerEx Log = LogManager.GetLogger("LicenseAgreementViewer");
        #endregion


        #region Ctor
        public LicenseAgreementViewerPane()
        {
            InitializeComponent();
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// Returns true and sets stream only when a resource is found; on false, stream is always
        /// null. IOException is dropped without logging, and the caller's warning reports the miss.
        /// </summary>
        private bool TryGetResourceStream(string url, out Stream stream)
        {
            Log.Info("TryGetResourceStream('{0}') >> ", url);

            stream = null;

            try
            {
                var resource = Application.GetResourceStream(new Uri(url, UriKind.Relative));
                if (resource != null)
                {
                    Log.Info("TryGetResourceStream('{0}') >> Resource Loaded", url);
                    stream = resource.Stream;
                    return true;
                }
            }
            catch (IOException)
            {
                // ok
            }
            catch (Exception ex)
            {
                Log.Error("General Exception: {0}", ex);
            }

            Log.Info("TryGetResourceStream('{0}') >> Resource Failed to Load", url);
            return false;
        }
        #endregion


        #region Event Handlers
        private void PaneLoaded(object sender, RoutedEventArgs e)
        {
            Log.Info("PaneLoaded >>");

            var lang = LocalizationCore.Instance.Culture.TwoLetterISOLanguageName;
            try
            {
                Log.Info("Loading EULA for culture [{0}]", lang);

                // For example, an assembly named "Setup" with lang "de" gives
                // "/Setup;component/Data/EULA.de.rtf".
                string url = string.Format("/{0};component/Data/EULA.{1}.rtf", Assembly.GetExecutingAssembly().GetName().Name, lang);
                Stream stream;
                if (!TryGetResourceStream(url, out stream))
                {
                    Log.Warn("Failed to load translated EULA, loading default ...");
                    
                    url = string.Format("/{0};component/Data/EULA.rtf", Assembly.GetExecutingAssembly().GetName().Name);
                    if (!TryGetResourceStream(url, out stream))
                    {
                        Log.Warn("Failed to load default EULA");
                        return;
                    }
                }

                // Disposes the resource stream once Load has read it. The range spans the
                // document's start and end, so the loaded RTF replaces all of its content.
                using (stream)
                {
                    var textRange = new System.Windows.Documents.TextRange(rtf.Document.ContentStart, rtf.Document.ContentEnd);
                    textRange.Load(stream, DataFormats.Rtf);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception: {0}", ex);
            }

            Log.Info("PaneLoaded <<");
        }
        #endregion
    }

}
