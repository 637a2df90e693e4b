/*
 * First wizard pane. Setup seeds the acceptance box from the AGREETOLICENSE variable, and
 * Validated lets Next through only once the box is ticked. Commit writes the choice to two
 * variables, together with the two-letter language of the dictionary LocalizationCore has in use.
 * Next then goes to the web site pane.
 */
using System;
using ZalriNia.Installer.Bootstrapper.OutlookPlugin.Utils.Commands;
using ZalriNia.Installer.Bootstrapper.Wizard;
using ZalriNia.Utilities.WPF.Localization;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    /// <summary>
    /// First pane of the installation: the licence agreement, accepted here or already on the command line
    /// (AGREETOLICENSE=Yes); the language of the user interface becomes the language of the installation.
    /// </summary>
    public class LangSelectAndLicenseAgreementViewModel : WizardPaneModel<LangSelectAndLicenseAgreementViewModel>
    {
        private bool _licenseAccepted;

        public LangSelectAndLicenseAgreementViewModel()
        {
            BackButtonHidden = true;
        }

        #region Properties
        public IInstallerCore Installer { get; set; }

        public ViewLicenseAgreementCommand ViewLicenseCommand { get; set; }

        public bool LicenseAccepted
        {
            get { return _licenseAccepted; }
            set
            {
                _licenseAccepted = value;
                OnPropertyChanged(x => x.LicenseAccepted);
            }
        }
        #endregion

        public override void Setup()
        {
            string agreed;
            // Only a case-insensitive Yes pre-ticks the box, so yes or YES does, while an unset
            // variable or No leaves it clear. The field is set directly, so no change notification
            // is raised here.
            _licenseAccepted = Installer.TryGetStringVariable("AGREETOLICENSE", out agreed) &&
                               "Yes".Equals(agreed, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Validated()
        {
            return LicenseAccepted;
        }

        public override void Commit()
        {
            var agreed = LicenseAccepted ? "Yes" : "No";
            // Both variables always get the same Yes or No.
            Installer.SetStringVariable("AGREETOLICENSE", agreed);
            Installer.SetStringVariable("EULA_ACCEPTED", agreed);
            // Culture is set by the first dictionary registered. For example, de-AT in use gives
            // de.
            Installer.SetStringVariable("BOOTSTRAPPER_LANGUAGE", LocalizationCore.Instance.Culture.TwoLetterISOLanguageName);
        }

        public override void Next(IWizardNavigator navigator)
        {
            navigator.NavigateTo<InstallConfigViewModel>();
        }
    }
}
