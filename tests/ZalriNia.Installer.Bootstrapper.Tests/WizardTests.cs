/*
 * Builds the silent wizard without WPF and drives it as an unattended launch does.
 * ContainerPaneFactory resolves pane models from the container in place of the view-model manager.
 * The WizardTests constructor registers an empty English dictionary, lets InstallerCoreSetup set
 * up the container with a RecordingSink as core, then adds the factory and four pane models.
 * Launch adds the install and uninstall sequences, loads the first pane of the chosen mode and
 * runs every Next. The sink has no bridge, so Plan and the variables stay in it for the tests to
 * read.
 */
using System;
using System.Globalization;
using System.Reflection;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ZalriNia.Installer.Bootstrapper.Commands;
using ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels;
using ZalriNia.Installer.Bootstrapper.Wizard;
using ZalriNia.Utilities.Composition;
using ZalriNia.Utilities.WPF.Localization;
using Xunit;

namespace ZalriNia.Installer.Bootstrapper.Tests
{
    // The pane factory without the view-model manager, whose views need WPF (missing under Mono):
    // the container creates the pane models, as the manager does.
    public class ContainerPaneFactory : IWizardPaneFactory
    {
        public IContainer Container { get; set; }
        /// <summary>
        /// Going through the container gives pane models their injected properties; the new()
        /// constraint is not used to construct them.
        /// </summary>
        public TPaneModel CreatePane<TPaneModel>() where TPaneModel : IWizardPaneModel, new() { return Container.Resolve<TPaneModel>(); }
        public IWizardPaneModel CreatePane(Type type) { return (IWizardPaneModel)Container.Resolve(type); }
        /// <summary>
        /// Discovery and metadata come from the view-model manager and are not offered here.
        /// </summary>
        public void DiscoverPanes(Assembly assembly) { throw new NotSupportedException(); }
        public WizardPaneMetadata GetPaneMetadata(Type wizardPaneModelType) { throw new NotSupportedException(); }
    }

    // The unattended wizard of the Outlook plug-in: the container set up by InstallerCoreSetup for a silent run,
    // the plug-in's sequences, then what its user interface does when launched unattended.
    public class WizardTests
    {
        private readonly Container _container = new Container();
        private readonly RecordingSink _core = new RecordingSink();

        public WizardTests()
        {
            LocalizationCore.RegisterDictionary(new CultureInfo("en"), null);   // the English texts need WPF to load
            new InstallerCoreSetup().Execute(_container, _core, true);
            _container.Setup(c =>
            {
                // UnitOfWork scope makes the navigator and the test share one factory instance.
                c.Register<IWizardPaneFactory>().FromConcreteType<ContainerPaneFactory>().Scoped(ReuseScope.UnitOfWork);
                foreach (var paneModel in new[] { typeof(LangSelectAndLicenseAgreementViewModel), typeof(InstallConfigViewModel),
                    typeof(DestinationFolderViewModel), typeof(UninstallConfirmationViewModel) })
                {
                    c.Register(paneModel);
                }
            });
        }

        /// <summary>
        /// The sequence comes from the container; its Mode picks the wizard mode it serves, and
        /// FirstPane then names its first pane.
        /// </summary>
        private ISequenceConfiguration AddSequence(InstallerMode mode)
        {
            var sequence = _container.Resolve<ISequenceConfiguration>();
            sequence.Mode = mode;
            return sequence;
        }

        // the sequences of the plug-in's configurator (Prepare), then its Launch when unattended
        private IWizardController Launch(InstallerMode mode)
        {
            AddSequence(InstallerMode.Install).FirstPane<LangSelectAndLicenseAgreementViewModel>();
            AddSequence(InstallerMode.Uninstall).FirstPane<UninstallConfirmationViewModel>();

            var controller = _container.Resolve<IWizardController>();
            controller.Mode = mode;
            // FirstPanes is keyed by mode, so the controller starts on the first pane of the
            // sequence for its Mode.
            controller.LoadPane(controller.FirstPanes[controller.Mode]);
            controller.ExecuteAllNext();
            return controller;
        }

        [Fact]
        public void ContainerJoinsTheSilentWizardThroughItsProperties()
        {
            // The casts prove the silent controller and navigator are registered, and the Same
            // checks prove their properties were injected.
            var controller = (SilentWizardController)_container.Resolve<IWizardController>();
            var navigator = (SilentWizardNavigator)_container.Resolve<IWizardNavigator>();
            var install = _container.Resolve<StartInstallCommand>();

            Assert.Same(_container, controller.Container);
            Assert.Same(controller, navigator.Controller);
            Assert.Same(_container.Resolve<IWizardPaneFactory>(), navigator.PaneFactory);
            Assert.Same(controller, install.Controller);
            Assert.Same(_core, install.InstallerCore);
            // A second resolve returns the same command, so it is shared, not recreated.
            Assert.Same(install, _container.Resolve<StartInstallCommand>());
        }

        [Fact]
        public void UnattendedInstallGoesThroughThePanesToPlanTheInstall()
        {
            // Seeds the variables an unattended install reads: the agreement, a site address and
            // an install folder holding the [ProgramFilesFolder] token.
            _core.Variables["AGREETOLICENSE"] = "Yes";
            _core.Variables["WEBSITE_ADDRESS"] = "http://mail.example.invalid/";
            _core.Variables["InstallFolder"] = "[ProgramFilesFolder]ZalriNia";

            var controller = Launch(InstallerMode.Install);

            // The run stops on the destination folder pane after planning Install once. The folder
            // is formatted by the sink's local FormatString, EULA_ACCEPTED is taken from
            // AGREETOLICENSE, and the language comes from the registered English dictionary.
            Assert.IsType<DestinationFolderViewModel>(controller.CurrentPane);
            Assert.Equal(new[] { "Plan Install" }, _core.Calls);
            Assert.Equal("/opt/ZalriNia", _core.Variables["InstallFolder"]);
            Assert.Equal("Yes", _core.Variables["EULA_ACCEPTED"]);
            Assert.Equal("en", _core.Variables["BOOTSTRAPPER_LANGUAGE"]);
        }

        [Fact]
        public void UnattendedRemovalPlansTheUninstall()
        {
            Launch(InstallerMode.Uninstall);

            // Removal needs no seeded variables; it records only the Uninstall plan.
            Assert.Equal(new[] { "Plan " + LaunchAction.Uninstall }, _core.Calls);
        }
    }
}
