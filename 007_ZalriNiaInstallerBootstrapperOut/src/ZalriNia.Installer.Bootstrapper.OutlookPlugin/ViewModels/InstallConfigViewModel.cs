/*
 * Wizard pane for the web site address. Setup loads the address from the installer variable,
 * Validated allows Next only for an absolute http or https address, and Commit writes the address
 * back. Next can run a blocking HTTP request lasting up to 15 seconds. When nothing answers, Next
 * stays on this pane with UrlVerificationFailed set.
 */
using System;
using System.Net;
using ZalriNia.Installer.Bootstrapper.Wizard;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    /// <summary>
    /// The address of the ZalriNia web site the plug-in talks to (variable WEBSITE_ADDRESS). Next tests that the
    /// site answers, unless the test is skipped or the wizard runs unattended.
    /// </summary>
    public class InstallConfigViewModel : WizardPaneModel<InstallConfigViewModel>
    {
        private string _websiteAddress;
        private bool _skipConnectTest;
        private bool _urlVerificationFailed;

        #region Properties
        public IInstallerCore Installer { get; set; }

        public string WebsiteAddress
        {
            get { return _websiteAddress; }
            set
            {
                _websiteAddress = value;
                // Editing the address hides the earlier test failure. ValidUrl is announced as
                // well because it is computed from the address.
                UrlVerificationFailed = false;
                OnPropertyChanged(x => x.WebsiteAddress);
                OnPropertyChanged(x => x.ValidUrl);
            }
        }

        public bool ValidUrl
        {
            get
            {
                Uri uri;
                return Uri.TryCreate(_websiteAddress, UriKind.Absolute, out uri) &&
                       (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            }
        }

        public bool SkipConnectTest
        {
            get { return _skipConnectTest; }
            set
            {
                _skipConnectTest = value;
                OnPropertyChanged(x => x.SkipConnectTest);
            }
        }

        public bool UrlVerificationFailed
        {
            get { return _urlVerificationFailed; }
            set
            {
                _urlVerificationFailed = value;
                OnPropertyChanged(x => x.UrlVerificationFailed);
            }
        }
        #endregion

        public override void Setup()
        {
            WebsiteAddress = Installer.GetStringVariable("WEBSITE_ADDRESS");
        }

        public override bool Validated()
        {
            return ValidUrl;
        }

        public override void Commit()
        {
            Installer.SetStringVariable("WEBSITE_ADDRESS", _websiteAddress);
        }

        public override void Next(IWizardNavigator navigator)
        {
            // The checks run in order, so an unattended run or a ticked skip box never reaches the
            // network request.
            if (!IsSilent && !SkipConnectTest && !WebsiteAnswers())
            {
                UrlVerificationFailed = true;
                return;
            }

            navigator.NavigateTo<DestinationFolderViewModel>();
        }

        // Any HTTP answer, even an error status, shows the site is there
        private bool WebsiteAnswers()
        {
            try
            {
                var request = WebRequest.Create(_websiteAddress);
                // Timeout is in milliseconds, so this is 15 seconds.
                request.Timeout = 15000;
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException ex)
            {
                Log.Info("Web site [{0}] test: {1}", _websiteAddress, ex.Message);
                // A WebException carrying a response, such as a 404 or 500, still proves a server
                // answered. A timeout or a name lookup failure has no response and fails the test.
                return ex.Response != null;
            }
        }
    }
}
