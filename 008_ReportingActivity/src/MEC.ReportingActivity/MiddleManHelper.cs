/*
 * Prepares the MiddleMan queue components used for the "reportq" report queue. A private builder
 * fills one property bag with paths, queue names, log file names and recovery settings.
 * InitializeWriter uses it to start a transmit object. InitializeReader uses it to start a receive
 * object plus a recovery object that share the same bag. Both initializers catch every exception,
 * log it, null their out parameters and return false rather than throw. The static Log field is
 * also used by RegistryHelper for its own messages.
 */
using System;
using System.Configuration;
using MEC.ReportingActivity;
using LANDETRO.ML.MiddleMan;
using ZalriNia.Logger;
using ZalriNia.Utilities.Win32Interop;

namespace MEC.ReportingActivity
{
    internal static class MiddleManHelper
    {
        /// <summary>
        /// The registry root comes from the emailsecuritykey entry of registrykey.ini under the
        /// ProductPath app setting. isReader only decides whether the queue log name is stored as
        /// the receive or the transmit log file.
        /// </summary>
        private static ZalriNia.Utilities.Win32Interop.IPropertyBag BuildMiddlemanPropertyBag(string queueName, bool isReader)
        {            
            Log.Info("Reading registrykey.ini...");

            var productPath = ConfigurationManager.AppSettings["ProductPath"];
            
            var registryRoot = RegistryHelper.GetEmailSecurityRegistryPath(productPath);
            
            var pb = PropertyBag.CreatePropertyBag();
            object property = new object();

            // Drops one trailing '/' so the root is stored without a separator, e.g. "Root/"
            // becomes "Root". The length check keeps an empty value from indexing at -1.
            if ( registryRoot.Length > 0 && registryRoot[registryRoot.Length - 1] == '/')
            {
                registryRoot = registryRoot.Remove(registryRoot.Length - 1, 1);
            }

            property = registryRoot;
            pb.Write(ItemSchema.LANDETRO_PROPID_RegistryRoot, ref property);

            // The queue folder is always the MiddleQueue subfolder of the product path.
            property = productPath + "\\MiddleQueue";
            pb.Write(ItemSchema.LANDETRO_PROPID_MiddleManFolder, ref property);

            // For queueName "reportq" this gives "middleman_reportq". It goes to the receive or
            // transmit log property depending on isReader.
            property = "middleman_" + queueName;
            if (isReader)
            {
                pb.Write(ItemSchema.LANDETRO_PROPID_RxLogFile, ref property);
            }
            else
            {
                pb.Write(ItemSchema.LANDETRO_PROPID_TxLogFile, ref property);
            }

            // A fixed pool of three queues.
            property = 3;
            pb.Write(ItemSchema.LANDETRO_PROPID_NumberOfQueues, ref property);

            // The queue name base for "reportq" is "landetroreportq".
            property = "landetro" + queueName;
            pb.Write(ItemSchema.LANDETRO_PROPID_QueueNameBase, ref property);

            property = true;
            pb.Write(ItemSchema.LANDETRO_PROPID_RecoveryEnable, ref property);

            property = "recovery";
            pb.Write(ItemSchema.LANDETRO_PROPID_QueueNameRecovery, ref property);

            // The recovery log name for "reportq" is "middleman_reportq_rec".
            property = "middleman_" + queueName + "_rec";
            pb.Write(ItemSchema.LANDETRO_PROPID_RecoveryLogFile, ref property);

            return pb;
        }

        /// <summary>
        /// Returns true with a ready transmit object, or false with middleManTx set to null.
        /// </summary>
        public static bool InitializeWriter(out IMiddleManTx middleManTx)
        {
            Log.Info("Initializing MiddleManTx...");
            try
            {
                var pb = BuildMiddlemanPropertyBag("reportq", false);
                middleManTx = new MiddleManTxClass();
                middleManTx.Init((LANDETRO.ML.MiddleMan.IPropertyBag)pb);
                Log.Info("Initializing MiddleMan...ok");
                return true;
            }
            catch (System.Runtime.InteropServices.COMException exCom)
            {
                // COM failures are logged at Info level, one line with the message and one with
                // the stack trace, both carrying the HRESULT.
                Log.Info("COM exception while initialzing MiddleMan[{0}, {1}]", exCom.ErrorCode, exCom.Message);
                Log.Info("COM exception while initialzing MiddleMan[{0}, {1}]", exCom.ErrorCode, exCom.StackTrace);
                middleManTx = null;
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("Initializing MiddleMan: {0}", ex.Message);
                Log.Error("Initializing MiddleMan: {0}", ex.StackTrace);
                middleManTx = null;
                return false;
            }
        }

        /// <summary>
        /// Returns true only when both the receive and the recovery objects initialized. If
        /// recovery Init throws, both out parameters are still set to null.
        /// </summary>
        public static bool InitializeReader(out IMiddleManRx middleManRx, out IMiddleManRxRecovery middlemanRecovery)
        {
            Log.Info("Initializing MiddleMan...");
            try
            {
                var pb = BuildMiddlemanPropertyBag("reportq", true);
                middleManRx = new MiddleManRxClass();
                middleManRx.Init((LANDETRO.ML.MiddleMan.IPropertyBag)pb);
                Log.Info("Initializing MiddleMan...ok");
            
                // Recovery is initialized from the same bag, so it sees the same queue names and
                // recovery log file.
                middlemanRecovery = new MiddleManRxRecoveryClass();
                middlemanRecovery.Init((LANDETRO.ML.MiddleMan.IPropertyBag)pb);
                Log.Info("Initializing MiddleManRecovery...ok");
                return true;
            }
            catch (System.Runtime.InteropServices.COMException exCom)
            {
                Log.Info("COM exception while initialzing MiddleMan[{0}, {1}]", exCom.ErrorCode, exCom.Message);
                Log.Info("COM exception while initialzing MiddleMan[{0}, {1}]", exCom.ErrorCode, exCom.StackTrace);
                middleManRx = null;
                middlemanRecovery = null;
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("Initializing MiddleMan: {0}", ex.Message);
                Log.Error("Initializing MiddleMan: {0}", ex.StackTrace);
                middleManRx = null;
                middlemanRecovery = null;
                return false;
            }
        }

        /// <summary>
        /// Shared "ReportingActivity" logger, also written to by RegistryHelper.
        /// </summary>
        public static ILoggerEx Log = LogManager.GetLogger("ReportingActivity");
    }
}
