using System;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Security.AccessControl;

namespace ZalriNia.ControlLists
{
    /// <summary>
    /// Wrappers over SharpZipLib that pack a folder tree into an archive and unpack an archive into
    /// a folder.
    /// </summary>
    public static class ZipHelper
    {
        public static void Compress(string outPathname, String password, string folderName)
        {
            FileStream fsOut = File.Create(outPathname);
            ZipOutputStream zipStream = new ZipOutputStream(fsOut);

            zipStream.SetLevel(3); //0-9, 9 being the highest level of compression
            zipStream.Password = password;  // optional. Null is the same as not setting.

            // This setting will strip the leading part of the folder path in the entries, to
            // make the entries relative to the starting folder.
            int folderOffset = folderName.Length + (folderName.EndsWith("\\") ? 0 : 1);

            // folderOffset example: "C:\data" (length 7) gives 8, and so does "C:\data\". Either
            // way "C:\data\a.txt" becomes the entry "a.txt".
            CompressFolder(folderName, zipStream, folderOffset);

            // Must be set before Close, otherwise the FileStream from File.Create stays open.
            zipStream.IsStreamOwner = true;	// Makes the Close also Close the underlying stream
            zipStream.Close();
        }

        /// <summary>
        /// Writes the files first, then recurses into subfolders depth-first. Empty folders add no
        /// entry. Every name is cut at the same folderOffset, so all names stay relative to the top
        /// folder.
        /// </summary>
        private static void CompressFolder(string path, ZipOutputStream zipStream, int folderOffset)
        {
            string[] files = Directory.GetFiles(path);

            foreach (string filename in files)
            {
                FileInfo fi = new FileInfo(filename);

                string entryName = filename.Substring(folderOffset); // Makes the name in zip based on the folder
                entryName = ZipEntry.CleanName(entryName); // Removes drive from name and fixes slash direction
                ZipEntry newEntry = new ZipEntry(entryName);
                newEntry.DateTime = fi.LastWriteTime; // Note the zip format stores 2 second granularity

                // Setting the Size keeps the zip readable by older extractors that do not understand Zip64.
                newEntry.Size = fi.Length;

                zipStream.PutNextEntry(newEntry);

                // Zip the file in buffered chunks
                // the "using" will close the stream even if an exception occurs
                byte[] buffer = new byte[4096];
                using (FileStream streamReader = File.OpenRead(filename))
                {
                    StreamUtils.Copy(streamReader, zipStream, buffer);
                }

                zipStream.CloseEntry();
            }

            string[] folders = Directory.GetDirectories(path);
            foreach (string folder in folders)
            {
                CompressFolder(folder, zipStream, folderOffset);
            }
        }

        /// <summary>
        /// Directory entries are skipped, and folders are created from the file paths instead.
        /// Existing files are overwritten by File.Create. A null or empty password leaves the
        /// archive password unset.
        /// </summary>
        public static void ExtractZipFile(string archiveFilenameIn, string password, string outFolder)
        {
            ZipFile zipFile = null;
            try
            {
                FileStream fs = File.OpenRead(archiveFilenameIn);
                zipFile = new ZipFile(fs);
                if (!String.IsNullOrEmpty(password))
                {
                    zipFile.Password = password;
                }

                foreach (ZipEntry zipEntry in zipFile)
                {
                    if (!zipEntry.IsFile)
                    {
                        continue;
                    }

                    String entryFileName = zipEntry.Name;

                    byte[] buffer = new byte[4096];
                    Stream zipStream = zipFile.GetInputStream(zipEntry);

                    // Entries whose resolved path falls outside outFolder, such as names
                    // containing "..", are skipped without error.
                    String fullZipToPath = Path.GetFullPath(Path.Combine(outFolder, entryFileName));
                    // The trailing separator stops a sibling such as "C:\out2" from passing the
                    // prefix test for "C:\out".
                    string rootPath = Path.GetFullPath(outFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (!fullZipToPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string directoryName = Path.GetDirectoryName(fullZipToPath);

                    if (directoryName.Length > 0)
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    using (FileStream streamWriter = File.Create(fullZipToPath))
                    {
                        StreamUtils.Copy(zipStream, streamWriter, buffer);
                    }
                }
            }
            finally
            {
                if (zipFile != null)
                {
                    // Set so that Close also releases the FileStream opened above.
                    zipFile.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zipFile.Close();
                }
            }
        }
    }
}
