/*
 * Stores templates as folders under one root path. An uploaded zip stream is written beside the
 * folder, extracted into a folder named after the template and then removed, and any existing
 * folder and zip of the same name are cleared first. A stored template is sent back by zipping its
 * folder and reading the bytes into a contract. Listing returns the template folders but leaves
 * out obsolete ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using MEC.Configuration.Base;

using ZalriNia.Logger;

namespace ZalriNia.ControlLists.TemplateManager
{
    public class CTemplateManagerHandler
    {
        public CTemplateManagerHandler(string path)
        {
            _tmPath = path;
        }

        public bool AddTemplateManager(string name, Stream template)
        {
            _log.Info(">> AddTemplateManager()");

            bool bSuccess = true;

            string templatePath = Path.Combine(_tmPath, name);

            // Generate the dest zip name
            string destZipPath = Path.Combine(_tmPath, name + ".zip");

            _log.Info("Template Path : {0}", templatePath);

            //
            // remove existing directory and data
            //
            if (Directory.Exists(templatePath))
            {
                // Clearing the old folder first means no file from the previous version survives
                // beside the newly extracted ones.
                DeleteDirectory(templatePath);
            }

            if (File.Exists(destZipPath))
            {
                File.Delete(destZipPath);
            }

            //
            // Save the template zipfile
            //
            if (CHelper.SaveBinaryFile(destZipPath, template))
            {
                _log.Info("Successfully Saved Template");
                // An exception from extraction is not caught here, so it leaves this method and
                // the zip stays on disk.
                ZipHelper.ExtractZipFile(destZipPath, null, templatePath);

                File.Delete(destZipPath);
            }
            else
            {
                _log.Error("Failed to save template!!");
                bSuccess = false;
            }

            _log.Info("<< AddTemplateManager({0})", bSuccess);

            return bSuccess;
        }

        public TEMContract GetTemplateManager(string templateName)
        {
            string tmpPath = Path.Combine(_tmPath, templateName);

            string zipFilePath = Path.Combine(_tmPath, templateName + ".zip");

            _log.Info(">> GetTemplateManager({0})", templateName);

            // The folder is compressed into templateName.zip, overwriting any earlier zip, and
            // that file is then read back. The zip remains on disk until a later add of the same
            // name deletes it.
            ZipHelper.Compress(zipFilePath, null, tmpPath);

            TEMContract temContract = new TEMContract();

            temContract.Template = CHelper.ReadBinaryFile(zipFilePath);
            temContract.TemplateName = templateName;

            _log.Info("<< GetTicketManager()");

            return temContract;
        }

        public List<string> GetAllTemplateNames()
        {
            _log.Info(">> GetAllTemplateNames()");

            // Full directory paths are returned, not bare names, and any path containing .Obsolete
            // anywhere, including in the root itself, is skipped.
            var items = Directory.EnumerateDirectories(_tmPath).Where(p => !p.Contains(ObsoleteDirectory)).ToList();

            _log.Info("Number of available templates: ({0})", items?.Count);

            _log.Info("<< GetAllTemplateNames()");

            return items;
        }

        /// <summary>
        /// Deletes the specified target directory (recursively)
        /// </summary>
        /// <param name="targetDir"></param>
        private static void DeleteDirectory(string targetDir)
        {
            // Attributes are reset so read-only files can be deleted. Subfolders are emptied
            // recursively before the non-recursive Directory.Delete, so it always finds an empty
            // folder.
            string[] files = Directory.GetFiles(targetDir);
            string[] dirs = Directory.GetDirectories(targetDir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(targetDir, false);
        }

        #region Private Vars
        static ILoggerEx _log = LogManager.GetLogger(typeof(CTemplateManagerHandler).Namespace);

        string _tmPath;

        private const string ObsoleteDirectory = ".Obsolete";
        #endregion
    }
}
