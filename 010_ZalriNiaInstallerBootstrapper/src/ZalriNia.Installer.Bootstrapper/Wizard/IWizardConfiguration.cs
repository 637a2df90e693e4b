/*
 * Configuration surface for wizard setup. AddSequence starts one ISequenceConfiguration per
 * InstallerMode. The other members choose views for the default progress and apply-complete
 * models, or register the pane types found in an assembly.
 */
using System.Reflection;
using System.Windows.Controls;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
    public interface IWizardConfiguration
    {
	    ISequenceConfiguration AddSequence(InstallerMode installerMode);

	    /// <summary>
	    /// Takes both view types that the two methods below take one at a time.
	    /// </summary>
	    void UseDefaultProgressAndCompleteWithCustomViews<TProgressView, TInstallCompleteView>()
            where TProgressView : ContentControl
            where TInstallCompleteView : ContentControl;

        void UseDefaultProgressModelWith<TProgressView>() where TProgressView : ContentControl;

        void UseDefaultApplyCompleteModelWith<TInstallCompleteView>() where TInstallCompleteView : ContentControl;

        IWizardConfiguration DiscoverPanesInAssembly(Assembly assembly);
    }
}
