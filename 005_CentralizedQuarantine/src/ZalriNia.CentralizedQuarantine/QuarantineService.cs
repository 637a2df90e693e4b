/*
 * Receives quarantined mail items over WCF and stores them in a remote spam or malware quarantine.
 * Also lets this node register or unregister itself as the centralized quarantine host. The
 * constructor gets the malware store, spam quarantine, rule database and temp folder through a
 * remoting activator and app settings, using virtual getters a subclass can replace. Add first
 * checks that this node is the quarantine host, spools the streamed content to a temp file, hands
 * the file to the matching store, and then tries to delete it. One instance serves all clients
 * concurrently, so its fields are shared between calls.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using ContentSecurity.ML.Quar;
using ContentSecurity.ML.QSS;
using ML.Svc.Utils;
using MEC;
using MEC.Configuration;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;

namespace ZalriNia.CentralizedQuarantine
{
    /// <summary>
    /// Every call shares this instance and calls may run at the same time. Fields such as
    /// remotingHelper and _notifRecipient are therefore read and written from several threads.
    /// </summary>
    [ServiceBehavior(
    InstanceContextMode = InstanceContextMode.Single,
    ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class QuarantineService : IQuarantine
    {
        private const string logCategory = "CentralizedQuarantine";

        /// <summary>
        /// Compared with the rule database's current USN in GetNotificationRecipient; starts at -1.
        /// </summary>
        private int _iUSN = -1;
        private string _notifRecipient = "";

        private readonly RemotingActivator _activator;
        private IQuar _quarSpam;
        private IQuarantineStore quarMalwareStore;
        private string _tempPath;
        private IRuleDb _cfg;
        private IRemotingHelper remotingHelper;

        /// <summary>
        /// The virtual getters run from this constructor, so an override runs before a derived
        /// class's constructor body and cannot rely on fields that body sets.
        /// </summary>
        public QuarantineService()
        {
            LogDebug("Quarantine::ctor()");

            _activator = new RemotingActivator();
            quarMalwareStore = GetQuarantineStore();
            _quarSpam = GetIquar();
            // Null when the TempPath setting is missing, in which case Path.Combine in Add throws.
            _tempPath = GetSetting("TempPath");


            if (_cfg == null)
            {
                LogDebug("Creating Config Service instance...");
                _cfg = (IRuleDb)_activator.GetObject(typeof(IRuleDb));
            }
        }


        protected virtual string GetSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        protected virtual IQuar GetIquar()
        {
            return (IQuar)_activator.GetObject(typeof(IQuar));
        }

        protected virtual IQuarantineStore GetQuarantineStore()
        {
            return (IQuarantineStore)_activator.GetObject(typeof(IQuarantineStore));
        }

        /// <summary>
        /// Needs remotingHelper to be set already, as Add does just before calling it. The node is
        /// the host only when the quarantine status is TrueAndWorking.
        /// </summary>
        protected virtual bool IsQuarantineHost()
        {
            var centrSettings = remotingHelper.GetCentralizationSettings();

            return centrSettings.QuarantineSettings.Status == CentralizationStatus.TrueAndWorking;
        }

        /// <summary>
        /// Re-reads the General rule when the database USN is -1 or differs from _iUSN; otherwise
        /// it returns the stored recipient. With action forms enabled, option 0 yields the manager
        /// address and any other option the per-user value. Disabled forms or a read failure give
        /// an empty string. The USN read is outside the try, so its failure reaches the caller.
        /// </summary>
        public string GetNotificationRecipient()
        {
            int iusn = (int)_cfg.GetDBValue(DbProps.USN);

            if ((iusn == -1) || (iusn != _iUSN))
            {
                _notifRecipient = "";

                try
                {
                    var prop = _cfg.Read("Rule://general/<General>");

                    if ((bool)prop.GetValue("ENABLEQAF"))
                    {
                        if ((int)prop.GetValue("QUARANTINEOPTION") == 0)
                        {
                            LogDebug("GetNotificationRecipient: using administrator email...");
                            _notifRecipient = (prop.GetValue("MANAGEREMAIL")).ToString();
                        }
                        else
                        {
                            LogDebug("GetNotificationRecipient: using user email...");
                            _notifRecipient = (prop.GetValue("SENDTOUSER")).ToString();
                        }
                    }
                    else
                    {
                        LogDebug("GetNotificationRecipient: quarantine action forms disabled...");
                    }
                }
                catch (Exception ex)
                {
                    LogError("GetNotificationRecipient: An exception occurred while reading configuration : {0}", ex);

                    _notifRecipient = "";
                }
            }

            return _notifRecipient;
        }

        public void Add(QuarantineItem item)
        {
            try
            {
                if (remotingHelper == null)
                {
                    remotingHelper = GetRemotingHelper();
                }

                // Rejects the item before any file is written; like every failure here, the
                // exception is logged and rethrown.
                if (!IsQuarantineHost())
                {
                    throw new Exception("The node is not a quarantine host!");
                }

                LogDebug("Add >>");

                LogDebug("Subject: {0}", item.Subject);
                LogDebug("MessageId: {0}", item.MessageId);
                LogDebug("Item ID: {0}", item.Id);

                // A new Guid per call, e.g. quarwcf-<guid>.rdt, keeps concurrent Add calls from
                // sharing a spool file.
                string localPath =
                    Path.Combine(_tempPath, string.Format("quarwcf-{0}.rdt", Guid.NewGuid().ToString()));

                try
                {
                    using (var fileStream = File.Create(localPath))
                    {
                        // The stream is read to its end before the type is examined. A type other
                        // than Spam or Malware is spooled and deleted without being stored.
                        item.Content.CopyTo(fileStream);
                        fileStream.Flush();
                    }

                    switch (item.Type)
                    {
                        case ItemType.Spam:
                            {
                                LogDebug("Adding item to Spam QSS");

                                string toAddr = string.Join(";", item.Recipients.Select(r => r.Address));

                                QuarItemProps qProps = QuarItemProps.CreateQuarItemProps(item.MessageId, toAddr, item.Sender.Address, item.Subject,
                                        item.ThreatsDetail,
                                        item.ThreatsPlugin,
                                        item.DeliveryTime,
                                        DateTime.Now, item.ServerName);

                                // Default hyphenated Guid format, upper-cased, unlike the braced
                                // form used for malware items.
                                qProps.itemid = item.Id.ToString().ToUpperInvariant(); ;
                                _quarSpam.AddQuarItem(
                                    item.Recipients.Select(r => r.Address).ToArray(),
                                    qProps,
                                    localPath);

                                toAddr = null;
                                qProps = null;
                                break;
                            }

                        case ItemType.Malware:
                            {
                                IQuarInput quarInput = quarMalwareStore.getQuarInput();

                                LogDebug("Adding item to Malware QSS");

                                Hashtable _htProps = BuildMalwareItemProps(item);

                                _htProps[ItemSchema.PROPID_ItemRawDataFile] = localPath;

                                string itemName;
                                QSSRESULT result = quarInput.addQuarItem(_htProps, localPath, out itemName);

                                // Any result other than resNormal becomes an exception; it still
                                // passes through the finally block, so the spool file is deleted.
                                if (result != QSSRESULT.resNormal)
                                {
                                    throw new ApplicationException("Failed to add the quar item!");
                                }

                                _htProps.Clear();
                                _htProps = null;
                                break;
                            }
                    }
                }
                finally
                {
                    // Deletion is tried up to five times, 100 ms apart, and setting times to 5
                    // ends the loop after a success. A fifth failure is rethrown from here and
                    // replaces any exception from the store call. A missing file does not make
                    // File.Delete throw.
                    int times = 0;

                    while (times < 5)
                    {
                        try
                        {
                            File.Delete(localPath);
                            times = 5;
                        }
                        catch (Exception ex)
                        {
                            LogError("Failed to delete - {0}, {1}...", localPath, ex);
                            Thread.Sleep(100);

                            times++;
                            if (times >= 5)
                            {
                                throw;
                            }
                        }
                    }
                }

                LogDebug("<< Add");
            }
            catch (Exception ex)
            {
                LogError("Add - " + ex);
                throw;
            }
        }

        protected virtual IRemotingHelper GetRemotingHelper()
        {
            return (IRemotingHelper)_activator.GetObject(typeof(IRemotingHelper));
        }

        /// <summary>
        /// Has no body; a call that returns shows only that the endpoint and its transport security
        /// accepted the connection.
        /// </summary>
        public void TestConnection()
        {

        }

        /// <summary>
        /// Writes the settings back only when they do not already name this node. That is the case
        /// when the status is not TrueAndWorking, the host URL differs from this node's web address
        /// path ignoring case, or the remote server is not this machine. Errors are logged, not
        /// passed to the caller.
        /// </summary>
        public void ForceQuarantineHostRegistration()
        {
            LogDebug("ForceQuarantineHostRegistration() >>");

            try
            {
                if (remotingHelper == null)
                {
                    remotingHelper =
                        (IRemotingHelper)_activator.GetObject(typeof(IRemotingHelper));
                }

                CentralizationObj settings =
                    remotingHelper.GetCentralizationSettings();

                string webAddressPath =
                    remotingHelper.GetWebAddressPath();

                if (settings.QuarantineSettings.Status !=
                        CentralizationStatus.TrueAndWorking ||
                    settings.QuarantineSettings.HostURL.ToLowerInvariant() !=
                        webAddressPath.ToLowerInvariant() ||
                    !remotingHelper.IsMachinesTheSame(
                        settings.QuarantineSettings.RemoteServer,
                        Environment.MachineName.ToLowerInvariant()))
                {
                    settings.QuarantineSettings.Status = CentralizationStatus.TrueAndWorking;
                    settings.QuarantineSettings.HostURL = webAddressPath;

                    remotingHelper.SetCentralizationSettings(settings, true);
                }
            }
            catch (Exception ex)
            {
                LogError("ForceQuarantineHostRegistration - {0}", ex);
            }

            LogDebug("ForceQuarantineHostRegistration() <<");
        }

        /// <summary>
        /// Marks quarantine centralization as False and saves it in every case; errors are only
        /// logged.
        /// </summary>
        public void ForceQuarantineHostLeave()
        {
            LogDebug("ForceQuarantineHostLeave() >>");

            try
            {
                if (remotingHelper == null)
                {
                    remotingHelper =
                        (IRemotingHelper)_activator.GetObject(typeof(IRemotingHelper));
                }

                CentralizationObj settings =
                    remotingHelper.GetCentralizationSettings();

                settings.QuarantineSettings.Status = CentralizationStatus.False;

                remotingHelper.SetCentralizationSettings(settings, true);
            }
            catch (Exception ex)
            {
                LogError("ForceQuarantineHostLeave - {0}", ex);
            }

            LogDebug("ForceQuarantineHostLeave() <<");
        }

        /// <summary>
        /// Ids use the braced upper-case Guid form, e.g. "{1A2B...}", and the same value also fills
        /// the unique email id. Address types map to "SMTP" for Smtp and "EX" for any other type.
        /// </summary>
        private Hashtable BuildMalwareItemProps(QuarantineItem item)
        {
            Hashtable _htProps = new Hashtable();

            string strItemId = item.Id.ToString("B").ToUpper();

            _htProps[ItemSchema.PROPID_ItemId] = strItemId;
            LogDebug("ItemId: {0}", strItemId);

            _htProps[ItemSchema.PROPID_ItemMessageId] = item.MessageId;
            _htProps[ItemSchema.PROPID_ItemSenderEmailAddress] = item.Sender.Address;

            _htProps[ItemSchema.PROPID_ItemSenderAddrType] =
                (item.Sender.Type == AddressType.Smtp ? "SMTP" : "EX");

            _htProps[ItemSchema.PROPID_ItemDeliveryTime] = item.DeliveryTime;
            _htProps[ItemSchema.PROPID_ItemScanDateTime] = item.ScanTime;

            _htProps[ItemSchema.PROPID_ItemSize] = (ulong)item.Size;

            string strSinkItemId = item.Id.ToString("B").ToUpper();

            _htProps[ItemSchema.PROPID_ItemUniqueEmailId] = strSinkItemId;
            LogDebug("SinkItemId: {0}", strItemId);

            _htProps[ItemSchema.PROPID_ItemSubject] = item.Subject;
            _htProps[ItemSchema.PROPID_ItemScanDirection] = (uint)item.Direction;
            _htProps[ItemSchema.PROPID_ItemScanResult] = item.ScanResult;
            _htProps[ItemSchema.PROPID_ItemThreatReport] = item.ThreatsXML;

            StringBuilder addrTo = new StringBuilder(item.Recipients.Count * 50);

            var recipients = item.Recipients.Select(
                (ea) => string.Format("{0}:{1}", (ea.Type == AddressType.Smtp ? "SMTP" : "EX"), ea.Address));
            foreach (string rcpt in recipients)
            {
                addrTo.Append(rcpt);
                addrTo.Append(";");
            }

            _htProps[ItemSchema.PROPID_ItemAddrTo] = addrTo.ToString();

            _htProps[ItemSchema.PROPID_ItemPartCount] = (uint)item.PartCount;
            _htProps[ItemSchema.PROPID_ItemMultiPartType] = (uint)item.MultiPartType;


            _htProps[ItemSchema.PROPID_ItemSourceClassId] = (uint)item.SourceClassId;
            _htProps[ItemSchema.PROPID_ItemSourceId] = (uint)item.SourceId;

            // A fixed string, the same for every item whatever its actual content.
            _htProps[ItemSchema.PROPID_ItemStructure] = "<messageobject><bodyparts><body><size>40</size><content-type><![CDATA[text/plain]]></content-type><partid>0E554A55-0CFF-4AF9-804A-7ED2E92D76F2</partid></body></bodyparts></messageobject>";

            if (_htProps.ContainsKey(ItemSchema.PROPID_ItemServerName))
            {
                _htProps[ItemSchema.PROPID_ItemServerName] = item.ServerName;
            }
            else
            {
                _htProps.Add(ItemSchema.PROPID_ItemServerName, item.ServerName);
            }

            return _htProps;
        }

        private void LogDebug(string format, params object[] arg)
        {
            Trace.WriteLine(string.Format(format, arg), logCategory);
        }

        private void LogDebug(string log)
        {
            Trace.WriteLine(log, logCategory);
        }

        private void LogError(string format, params object[] arg)
        {
            Trace.WriteLine("Error: " + string.Format(format, arg), logCategory);
        }

        private void LogError(string log)
        {
            Trace.WriteLine("Error: " + log, logCategory);
        }
    }
}
