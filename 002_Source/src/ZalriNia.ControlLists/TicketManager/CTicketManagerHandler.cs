/*
 * Stores ticket manager certificates as name.bin files, with their properties XML-serialized into
 * matching name.prp files, and serves them back one at a time by page. Adding never overwrites:
 * each of the two files is written only when absent, and a failure on one does not stop the other.
 * Reading pages over the certificate ids from CHelper and loads the .bin and .prp of the first id
 * on the requested page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using MEC.Configuration.Base;
using MEC.TicketManager.Base;

using ZalriNia.Logger;

namespace ZalriNia.ControlLists.TicketManager
{
    public class CTicketManagerHandler
    {
        public CTicketManagerHandler(string path)
        {
            _tmPath = path;
        }

        public bool AddTicketManager(string name, Stream cert, TMCertificateProps prop)
        {
            _log.Info(">> AddTicketManager()");

            bool bSuccess = true;
            string certPath = Path.Combine(_tmPath, name + ".bin");
            String propPath = Path.Combine(_tmPath, name + ".prp");

            _log.Info("Certificate Path : {0}", certPath);
            _log.Info("Properties Path  : {0}", propPath);

            // If the file does not exist then save it
            if (!File.Exists(certPath))
            {
                // This runs only when the certificate file is absent. Adding a name again with a
                // new stream keeps the old certificate and still reports success.
                if (CHelper.SaveBinaryFile(certPath, cert))
                {
                    _log.Info("Successfully Saved Certificate");
                }
                else
                {
                    _log.Error("Failed to save certificate!!");
                    bSuccess = false;
                }
            }
            else
            {
                _log.Info("Certificate already exists...skipping saving again");
            }

            if (!File.Exists(propPath))
            {
                try
                {
                    using (StreamWriter writer = new StreamWriter(propPath))
                    {
                        // XmlSerializer writes the public members of TMCertificateProps. Any
                        // exception here, including a file that cannot be created, is logged and
                        // makes the result false, and a certificate already saved above is not
                        // removed.
                        System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(TMCertificateProps));
                        ser.Serialize(writer, prop);
                        writer.Flush();
                        writer.Close();
                    }
                }
                catch (Exception e)
                {
                    bSuccess = false;
                    _log.Error("Failed to save properties. Error Message: {0}", e.Message);
                    _log.Error("Full Error Details: {0}", e.ToString());
                }
            }
            else
            {
                _log.Info("Properties already exists...skipping saving again");
            }

            _log.Info("<< AddTicketManager({0})", bSuccess);

            return bSuccess;
        }

        public TMContract GetTicketManager(int pageNumber, int pageSize)
        {
            _log.Info(">> GetTicketManager(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);

            List<string> idList = CHelper.GetAllCertificateIDs();

            // Take keeps the ids up to the end of the requested page, and RemoveRange drops those
            // of earlier pages. With ids A to E and size 2, page 2 keeps A to D, then removes two
            // to leave C and D. Page 4 keeps all five, then removes min(5, 6) to leave none, and
            // page 0 keeps none.
            idList = idList.Take(pageNumber * pageSize).ToList();

            idList.RemoveRange(0, Math.Min(idList.Count, Math.Max(pageNumber - 1, 0) * pageSize));

            TMContract tm = new TMContract();

            if (idList.Count == 0)
            {
                _log.Info("<< GetTicketManager() - no certificate on requested page");
                return tm;
            }

            // Only the first certificate on the page is returned, so with a page size above one
            // the others on that page are not sent.
            tm.Certificate = CHelper.ReadBinaryFile(Path.Combine(_tmPath, idList[0] + ".bin"));
            tm.CertificateID = idList[0];
            tm.Properties = CHelper.GetTicketManagerProperties(Path.Combine(_tmPath, idList[0] + ".prp"));

            _log.Info("<< GetTicketManager()");

            return tm;
        }

        #region Private Vars
        static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.TicketManager");

        string _tmPath;
        #endregion
    } // public class CTicketManagerHandler
} // ZalriNia.ControlLists.TicketManager
