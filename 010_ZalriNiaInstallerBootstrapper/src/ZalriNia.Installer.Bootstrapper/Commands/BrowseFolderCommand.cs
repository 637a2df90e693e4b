/*
 * Opens a Windows folder browser seeded with the view model's destination folder and writes the
 * picked path back to it.
 */
using System.Windows.Forms;

using ZalriNia.Installer.Bootstrapper.Wizard.StandardModels;
using ZalriNia.Installer.Bootstrapper.Ux;

namespace ZalriNia.Installer.Bootstrapper.Commands
{
  public class BrowseFolderCommand : BaseCommand<IDestinationFolderViewModel>
  {    
    public override void Execute(IDestinationFolderViewModel parameter)
    {
      using (var folderBrowser = new FolderBrowserDialog())
      {
        folderBrowser.ShowNewFolderButton = true;
        folderBrowser.SelectedPath = parameter.DestinationFolder;

        // Cancelling or closing the dialog leaves DestinationFolder unchanged.
        if (folderBrowser.ShowDialog() == DialogResult.OK)
        {
          parameter.DestinationFolder = folderBrowser.SelectedPath;
        }
      }
    }
  }
}
