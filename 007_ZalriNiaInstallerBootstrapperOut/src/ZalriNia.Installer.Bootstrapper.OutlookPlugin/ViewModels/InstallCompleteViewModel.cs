/*
 * Model for the pane shown after installation. It holds two bindable choices that raise change
 * notifications and acts on them in Commit. When OpenOutlook is set, it starts the program whose
 * path is in "OUTLOOK_PATH". When ShowQuickStartGuide is set, it opens a help page built from
 * "InstallFolder" and "BOOTSTRAPPER_LANGUAGE". Installer must be assigned before Commit runs.
 */
using System;
using System.Linq;
using ZalriNia.Installer.Bootstrapper.Wizard.StandardModels;
using ZalriNia.Installer.Bootstrapper.Wizard;
using System.Diagnostics;
using System.IO;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    public class InstallCompleteViewModel : ApplyCompleteViewModel<InstallCompleteViewModel>,IApplyComplete
    {
        public InstallCompleteViewModel()
        {
            NextButtonHidden = true;
            BackButtonHidden = true;
            FinishButtonEnabled = true;
        }

        #region Data
        private bool _openOutlook;
        private bool _showQuickStartGuide;
        #endregion


        #region Properties
        public bool OpenOutlook
        {
            get { return _openOutlook; }
            set 
            {
                _openOutlook = value;
                OnPropertyChanged(x => x.OpenOutlook);
            }
        }

        public bool ShowQuickStartGuide
        {
            get { return _showQuickStartGuide; }
            set 
            {
                _showQuickStartGuide = value;
                OnPropertyChanged(x => x.ShowQuickStartGuide);
            }
        }

        public IInstallerCore Installer { get; set; }

        #endregion

        public override void Commit()
        {
           Log.Info("InstallCompleteViewModel::Commit >>");

           if(OpenOutlook)
           {
               Log.Info("Launching outlook ...");

               var path = Installer.GetStringVariable("OUTLOOK_PATH");
               // Unlike the help launch below, this call has no try block, so an exception here
               // ends Commit before the guide step runs.
               Process.Start(path);
           }

           if (ShowQuickStartGuide)
           {
               Log.Info("Launching Help ...");

               var installFolder = Installer.GetStringVariable("InstallFolder");
               var lang = Installer.GetStringVariable("BOOTSTRAPPER_LANGUAGE");

               // For example, "C:\App" and "en" give "C:\App\Help\en\meplug.htm". FormatString
               // runs on the combined path, so variable references in the stored folder are
               // expanded too.
               var file = Path.Combine(installFolder, "Help", lang, "meplug.htm");
               file = Installer.FormatString(file);

               // A failure to open the guide is only logged, so Commit still completes.
               try
               {
                   Log.Info("Launching guide from [{0}]", file);
                   Process.Start(file);
               }
               catch (Exception ex)
               {
                   Log.Error("Exception: {0}", ex);
               }
           }

           Log.Info("InstallCompleteViewModel::Commit <<");
        }
    }
}
