/*
 * Quarantines mail items whose current action has the move-to-quarantine bit, and acts as the
 * client of the central quarantine host. Init resolves the middle-queue directory, loads the
 * preview-quarantine settings and creates the HostResubmission poller. ProcessItem reads sender,
 * recipients and the raw file from item properties, then checks disk space. It either sends the
 * mail on directly, copies it to the preview folder, or tries IsSavedOnHost before falling back to
 * the local IQuar store, and then clears the action bit. IsSavedOnHost sends items over a
 * certificate-secured net.tcp channel whose factory is rebuilt when CentralizationSettings
 * changes. A failure followed by a success starts a resubmission thread.
 */
using ContentSecurity.ML.Quar;
using ContentSecurity.ML.Quar.Base;
using ZalriNia.Utilities;
using ZalriNia.Utilities.WCF;
using MEC;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using MEC.ML.QuarFilterManager;
using MEC.QAS;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Text;
using System.Threading;
using System.Xml;
using ContentSecurity.ML.QAS;

namespace Quar.QA
{
    public class QuarantineAction : IPlugin, IQuarantineHostClient
    {
        private static string _cat = "QuarQA";

        /// <summary>
        /// Bit tested in the item's current-action flags. For example, action 2049 has this bit
        /// set, and clearing it leaves 1.
        /// </summary>
        private const int MES_ACTION_MOVE_TO_QUARANTINE = 2048;

        /// <summary>
        /// Property keys are built from the actions definitions namespace and read from item
        /// properties in both ProcessItem and IsSavedOnHost.
        /// </summary>
        private readonly string MES_ACTIONS_QUARANTINE_PROP_PLUGIN_ID = MEC.ItemSchema.MES_ACTIONS_DEFINITIONS_NAMESPACE + "quarantine/pluginid";
        private readonly string MES_ACTIONS_QUARANTINE_PROP_PROCESS_TIME = MEC.ItemSchema.MES_ACTIONS_DEFINITIONS_NAMESPACE + "quarantine/processtime";
        private readonly string MES_ACTIONS_QUARANTINE_PROP_EMAIL_ID = MEC.ItemSchema.MES_ACTIONS_DEFINITIONS_NAMESPACE + "quarantine/emailid";

        /// <summary>
        /// Directory that relative raw-data file names are resolved against.
        /// </summary>
        private string m_sMiddleQueue;

        /// <summary>
        /// Preview mode loaded by QuarHelp.QuarSave. 0 or less disables preview. 1 previews mail
        /// for recipients listed in quarPreEmailsArr, and 2 previews mail for recipients not listed
        /// there.
        /// </summary>
        private int quarSave;
        private string quarpreDir;
        /// <summary>
        /// Only the keys are used; addresses are looked up lower-cased.
        /// </summary>
        private Dictionary<string, int> quarPreEmailsArr; //int will not be used
        private HostResubmission hostResubmission;

        private IRuleDb _ruleDB = null;
        
        /// <summary>
        /// Fetched through the remoting activator on first access and then reused.
        /// </summary>
        public IRuleDb RuleDB
        {
            get
            {
                if(_ruleDB == null)
                {
                    var activator = new MEC.RemotingActivator();
                    _ruleDB = (IRuleDb)activator.GetObject(typeof(IRuleDb));
                }

                return _ruleDB;
            }
        }

        /// <summary>
        /// Returns false and traces the error if preview setup or HostResubmission construction
        /// throws, for example on a non-numeric QASubmissionMinutes value.
        /// </summary>
        public bool Init(IHost Host)
        {
            // product的路徑
            string path = System.Configuration.ConfigurationManager.AppSettings["ProductPath"];
            // ZalriNia產品的檔案移轉目錄
            m_sMiddleQueue = System.Configuration.ConfigurationManager.AppSettings["AntispamMiddleQueuePath"];

            if (string.IsNullOrEmpty(m_sMiddleQueue))
            {
                // Without an explicit setting, the middle queue is a MiddleQueue subdirectory of
                // the product path.
                m_sMiddleQueue = System.IO.Path.Combine(path, "MiddleQueue");
            }

            try
            {
                //Added for preview quarantine
                ContentSecurity.ML.Quar.QuarHelp.QuarSave("QuarPre", ref quarSave, ref quarpreDir, ref quarPreEmailsArr);
                // The preview directory is created only when preview mode is on.
                if (quarSave > 0)
                {
                    if (!System.IO.Directory.Exists(quarpreDir))
                    {
                        System.IO.Directory.CreateDirectory(quarpreDir);
                    }
                }

                // Creating HostResubmission starts its timer, so resubmission begins as soon as
                // Init succeeds.
                hostResubmission = new HostResubmission(this);
            }
            catch (System.Exception ex)
            {
                error(ex.ToString());

                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts calls that reach the disk-space check; every tenth one re-reads free space.
        /// </summary>
        private ulong counter;

        /// <summary>
        /// Last free-space reading from QuarHelp.GetDiskFreeSpace, compared against the 512 and
        /// 1024 limits below. Starting at 0 forces a reading on the first call.
        /// </summary>
        private int freespace = 0;

        /// <summary>
        /// Local quarantine store, created on first use and cleared by Uninit.
        /// </summary>
        private IQuar q = null;

        private volatile bool quarantineStopped = false;

        /// <summary>
        /// Returns true when the item was handled or needs no quarantine. Returns false when
        /// sender, raw file or recipients are missing or an exception is thrown. The quarantine bit
        /// is cleared only on the true paths that did the work.
        /// </summary>
        public bool ProcessItem(MEC.Item item, System.Collections.Hashtable infringedRules, ref PluginFlags flags)
        {
            bool isPreQuar = false;

            try
            {
                // A missing action property converts to 0, which lacks the bit, so the item passes
                // through untouched.
                int action = System.Convert.ToInt32(item.Properties[MEC.ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION]);

                // 如果不處理該action
                if ((action & MES_ACTION_MOVE_TO_QUARANTINE) != MES_ACTION_MOVE_TO_QUARANTINE)
                {
                    debug("Action not move to quarantine");
                    return true;
                }

                // Braces are trimmed, so "{guid}" of 38 characters becomes 36. Anything shorter
                // than 34 characters afterwards is treated as no id.
                string msgid = System.Convert.ToString(item.Properties[MES_ACTIONS_QUARANTINE_PROP_EMAIL_ID]);
                //有時會出現帶有{}大括號的RuleID，在此修剪
                if(!string.IsNullOrEmpty(msgid))
                {
                    msgid = msgid.Trim(_trimC);
                    if (msgid.Length < 34)  //72ea179b-d694-4c06-ae98-d18dda78eac4
                        msgid = string.Empty;
                }
                
                string sMsgID = System.Convert.ToString(item.Properties[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID]);
                
                debug(msgid + " - " + sMsgID);
                
                string sSender = null;

                if (null == item.Properties[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER])
                {
                    debug("Empty Sender");
                    
                    return false;
                }
                else
                {
                    Array sExSender = (Array)item.Properties[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER];
                    // The last entry that contains '@' or is exactly "<>" becomes the sender. If
                    // no entry matches, sSender stays null.
                    foreach (string szAddr in sExSender)
                    {
                        debug("Sender Value: " + szAddr);
                        if (szAddr.IndexOf('@') > -1)
                        {
                            sSender = szAddr.Trim();
                        }
                        else if(szAddr.Equals("<>"))
                        {
                            sSender = szAddr.Trim();
                        }
                        debug("Sender Value after trim: " + sSender);
                    }
                }

                string sSubject = System.Convert.ToString(item.Properties[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT]);

                string rawDataPath = null;
                if (null == item.Properties[MEC.ItemSchema.PROPID_ItemRawDataFile])
                {
                    debug("Invalid RawData Property");
                    return false;
                }
                else
                {
                    rawDataPath = item.Properties[MEC.ItemSchema.PROPID_ItemRawDataFile].ToString();
                    // Path.Combine returns the second argument unchanged when it is rooted, so
                    // absolute raw-data paths are accepted as well.
                    rawDataPath = System.IO.Path.Combine(m_sMiddleQueue, rawDataPath);

                    if (!System.IO.File.Exists(rawDataPath))
                    {
                        debug("File not Found " + rawDataPath);
                        return false;
                    }
                }

                System.DateTime when_scaned = System.DateTime.Now;
                // A missing process time converts to DateTime.MinValue. A missing block report
                // makes ToString throw, which the catch turns into a false result.
                System.DateTime sent = System.Convert.ToDateTime(item.Properties[MES_ACTIONS_QUARANTINE_PROP_PROCESS_TIME]);
                string sMatchRule = item.Properties[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_BLOCK_REPORT].ToString();
                int pluginId = System.Convert.ToInt32(item.Properties[MES_ACTIONS_QUARANTINE_PROP_PLUGIN_ID]);

                if (null == item.Properties[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST])
                {
                    debug("No Recipients");
                    return false;
                }
                else
                {
                    Array sDecRecipList = (Array)item.Properties[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST];

                    //Added for preview quarantine
                    isPreQuar = false;
                    List<string> recpList = new List<string>();

                    StringBuilder sbRecipList = new StringBuilder(15 * sDecRecipList.Length);

                    // Only entries with '@' after the first character count. They are joined as
                    // "a@x; b@y" for the record and kept separately for the store call.
                    foreach (string szAddr in sDecRecipList)
                    {
                        if (szAddr.IndexOf('@') > 0)
                        {
                            string decRecip = szAddr.Trim();

                            debug("Quar " + decRecip);

                            if (sbRecipList.Length == 0)
                            {
                                sbRecipList.Append(decRecip);
                            }
                            else
                            {
                                sbRecipList.AppendFormat("; {0}", decRecip);
                            }

                            recpList.Add(decRecip);

                            // A single matching recipient marks the whole message for preview.
                            // With mode 1 and one listed recipient among three, the message goes
                            // only to the preview folder.
                            if (quarSave > 0)
                            {
                                if (quarPreEmailsArr.ContainsKey(decRecip.ToLowerInvariant()))
                                {
                                    if (quarSave == 1)
                                    {
                                        isPreQuar = true;
                                    }
                                }
                                else
                                {
                                    if (quarSave == 2)
                                    {
                                        isPreQuar = true;
                                    }
                                }
                            }
                        }
                    }
                    // The post-increment compares the old value, so the check runs on calls 0, 10,
                    // 20 and so on, and on any call after a reading of zero or less.
                    if (counter++ % 10 == 0 || freespace <= 0)
                    {
                        //每10次郵件處理前，或者上次剩餘磁碟為0，則再次檢查剩餘磁碟空間
                        freespace = QuarHelp.GetDiskFreeSpace(Config.GetDBDrive());
                    }

                    // Below the limit, the mail is sent on to its recipients instead of being
                    // quarantined. The bit is still cleared and true returned, so the pipeline
                    // treats the item as handled.
                    if (freespace < 512)//DB自身會預留256MB以上的空間。故只需需要提前處理512M以下磁碟空間情況，
                    {
                        warning("Out of Disk Space");

                        if (!quarantineStopped)
                        {
                            quarantineStopped = true;
                        }

                        Stream qf = new FileStream(rawDataPath, FileMode.Open, FileAccess.Read);

                        SendMail.SendWholeEMail(qf, sSender, recpList.ToArray());
                        qf.Close(); qf.Dispose();

                        action -= MES_ACTION_MOVE_TO_QUARANTINE;
                        item.Properties[MEC.ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION] = action;

                        return true;
                    }
                    else
                    {
                        // Both branches reset quarantineStopped; low space only adds a warning.
                        if (freespace <= 1024)
                        {
                            warning("Low Disk Space");
                            //磁碟雖然仍適合隔離，但快要滿了。
                            quarantineStopped = false;
                        }
                        else
                        {
                            quarantineStopped = false;
                        }
                    }

                    string sRecips = sbRecipList.ToString();
                    string host = System.Environment.MachineName.ToUpperInvariant();
                    
                    // The local store record uses the upper-cased machine name and the scan time
                    // taken when processing began.
                    QuarItemProps toAdd = QuarItemProps.CreateQuarItemProps(sMsgID, sRecips, sSender, sSubject,
                        sMatchRule, pluginId, sent, when_scaned, host);

                    // May be empty when the email id was missing or too short.
                    toAdd.itemid = msgid;
                    
                    #region Memory optimization
                    // The stream is read only by the preview branch. The other branch closes it at
                    // once and passes the file path instead.
                    Stream fStream = new FileStream(rawDataPath, FileMode.Open, FileAccess.Read);
                    using (fStream)
                    #endregion
                    {
                        if (isPreQuar)
                        {
                            //只做preview
                            #region Memory optimization
                            
                            string dstfile = Guid.NewGuid().ToString() + ".txt";
                            
                            debug("PreQuar Saving Email to " + dstfile);
                            // FileMode.CreateNew throws if the name already exists; a fresh GUID
                            // name makes that unlikely.
                            using (Stream fDst = new FileStream(System.IO.Path.Combine(quarpreDir, dstfile), FileMode.CreateNew))
                            {
                                QuarHelp.CopyStream(fStream, fDst); //Only copy the stream to fDst
                            }

                            action -= MES_ACTION_MOVE_TO_QUARANTINE;
                            item.Properties[MEC.ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION] = action;

                            fStream.Close();
                            
                            return true;
                            #endregion
                        }
                        else
                        {
                            #region Memory optimization
                            fStream.Close();
                            
                            if (q == null)
                            {
                                q = GetQuarInstance();
                            }

                            // The central host is tried first. The local store receives the item
                            // only when IsSavedOnHost returns false, which includes centralization
                            // being disabled and any host failure.
                            if (!IsSavedOnHost(rawDataPath, item.Properties))
                                q.AddQuarItem(recpList.ToArray(), toAdd, rawDataPath);

                            #endregion
                        }
                    }
                    
                    recpList = null;
                    sDecRecipList = null;
                    
                    debug("Quar OK");
                    
                    // Subtraction is safe because the bit was verified set at the start. It tells
                    // later stages that quarantine is done.
                    action -= MES_ACTION_MOVE_TO_QUARANTINE;
                    item.Properties[MEC.ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION] = action;
                }
                
            }
            catch (ESE.JetException jex)
            {
                error("QA ProcessItem:" + jex);

                return false;

            }
            catch (System.Exception ex)
            {
                error(ex.ToString());

                return false;
            }
            
            return true;
        }

        // Fields and methods for Quarantine centralization
        bool isLastHostSubmissionSuccess = true;
        char[] _trimC = new char[] { '{', '}' };
        ChannelFactory<IQuarantine> factory;
        MEC.Configuration.Base.IRemotingHelper remoteHelper;
        /// <summary>
        /// Last-modified stamp of the centralization settings that were loaded, compared once per
        /// minute.
        /// </summary>
        DateTime? centralizationLastModified = null;
        /// <summary>
        /// MinValue makes the first settings access query the modification time.
        /// </summary>
        DateTime lastModifedCheck = DateTime.MinValue;
        MEC.Configuration.Base.CentralizationObj centralizationSettings;

        private void EnsureChannelFactoryOpened()
        {
            if (factory == null || factory.State != CommunicationState.Opened)
            {
                string endpoint = null;
                if (CentralizationSettings.QuarantineSettings.RemotePort == "0")
                    endpoint = string.Format("net.tcp://{0}/Quarantine", CentralizationSettings.QuarantineSettings.RemoteServer);
                else
                    endpoint = string.Format("net.tcp://{0}:{1}/Quarantine", CentralizationSettings.QuarantineSettings.RemoteServer, CentralizationSettings.QuarantineSettings.RemotePort);

                Trace.WriteLine(string.Format("Endpoint: {0}", endpoint), _cat);
                var address = new EndpointAddress(new Uri(endpoint), new DnsEndpointIdentity("LANDETROZalriNia"));
                // Streamed transfer with maximum quotas and ten-minute timeouts lets large
                // messages go to the host in one call.
                var binding = new NetTcpBinding()
                {
                    MaxReceivedMessageSize = int.MaxValue,
                    Security = new NetTcpSecurity() { Mode = SecurityMode.Transport, Transport = new TcpTransportSecurity() { ClientCredentialType = TcpClientCredentialType.Certificate } },
                    TransferMode = TransferMode.Streamed,
                    ReaderQuotas = new XmlDictionaryReaderQuotas() { MaxArrayLength = int.MaxValue, MaxBytesPerRead = int.MaxValue, MaxDepth = int.MaxValue, MaxNameTableCharCount = int.MaxValue, MaxStringContentLength = int.MaxValue },
                    SendTimeout = new TimeSpan(0, 10, 0),
                    ReceiveTimeout = new TimeSpan(0, 10, 0)
                };


                factory = new ChannelFactory<IQuarantine>(binding);
                factory.Endpoint.Address = address;
                // The client certificate comes from the local machine's personal store, matched by
                // subject name. Opening fails if it is missing.
                factory.Credentials.ClientCertificate.SetCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName, "LANDETROZalriNia");
                factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;

                factory.Open();
            }
        }
        /// <summary>
        /// Returns true only after q.Add succeeds. Items come either prepopulated, from
        /// resubmission, or are built from filePath and itemProps. Returns false when
        /// centralization is disabled or anything throws, so callers keep the item locally.
        /// </summary>
        public bool IsSavedOnHost(string filePath = null, Hashtable itemProps = null, QuarantineItem prePopulatedQuarItem = null, bool isFromResubmission = false)
        {
            try
            {
                //Handle changes in host only
                if (CentralizationSettings != PreviousCentralizationSettings)
                {
                    Trace.WriteLine("Quar host changed. Closing connection...", _cat);
                    if (factory != null)
                        factory.Close();

                    PreviousCentralizationSettings = CentralizationSettings;
                    Trace.WriteLine("Quar host changed. Closing connection...ok. Re-initializing.", _cat);
                }

                if (CentralizationSettings.QuarantineSettings.Status == CentralizationStatus.CENTRALIZATION_STATUS_ENABLED)
                {
                    EnsureChannelFactoryOpened();
                    using (WcfClientChannel<IQuarantine> client = factory.GetClientChannel(factory.Endpoint.Address))
                    {
                        IQuarantine q = client.Channel;

                        QuarantineItem item = new QuarantineItem();

                        if (prePopulatedQuarItem != null)
                            item = prePopulatedQuarItem;

                        try
                        {
                            if (prePopulatedQuarItem == null)
                            {
                                //Copied from original plugin as-is
                                using (FileStream stream = File.OpenRead(filePath))
                                {
                                    // The whole raw file is copied into memory and sent as the
                                    // item content.
                                    using (MemoryStream mem = new MemoryStream((int)stream.Length))
                                    {
                                        stream.CopyTo(mem);
                                        mem.Position = 0;

                                        ThreatReport th = new ThreatReport();
                                        th.threat.AddthreatRow(Convert.ToInt32(itemProps[MES_ACTIONS_QUARANTINE_PROP_PLUGIN_ID]), string.Empty, itemProps[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_BLOCK_REPORT].ToString(), string.Empty, string.Empty, false);


                                        try
                                        {
                                            Trace.WriteLine("Adding item ...", _cat);
                                            string senderAddress = null;

                                            // The same sender rule as ProcessItem: the last entry
                                            // containing '@' or equal to "<>".
                                            if (null != itemProps[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER])
                                            {
                                                Array sExSender = (Array)itemProps[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER];
                                                foreach (string szAddr in sExSender)
                                                {
                                                    debug("Sender Value: " + szAddr);
                                                    if (szAddr.IndexOf('@') > -1)
                                                    {
                                                        senderAddress = szAddr.Trim();
                                                    }
                                                    else if (szAddr.Equals("<>"))
                                                    {
                                                        senderAddress = szAddr.Trim();
                                                    }
                                                }
                                            }

                                            var sender = new QuarantineEmailAddress();
                                            sender.Address = senderAddress;
                                            sender.Type = AddressType.ADDRESS_TYPE_SENDER;

                                            var host = System.Environment.MachineName.ToUpper();

                                            item.MessageId = itemProps[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID].ToString();
                                            item.Sender = sender;
                                            item.Subject = itemProps[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT].ToString();
                                            // Guid.Parse also accepts the braced form, so the
                                            // untrimmed email id works here. A non-GUID value
                                            // throws and returns false through the inner catch.
                                            item.Id = Guid.Parse(itemProps[MES_ACTIONS_QUARANTINE_PROP_EMAIL_ID].ToString());
                                            item.Direction = SCANDIRECTION.SCANDIRECTION_INBOUND;
                                            item.DeliveryTime = Convert.ToDateTime(itemProps[MES_ACTIONS_QUARANTINE_PROP_PROCESS_TIME]);
                                            item.ScanTime = item.DeliveryTime;
                                            item.ScanResult = 0;
                                            item.Size = 0;
                                            item.SourceClassId = Convert.ToInt32(itemProps[MES_ACTIONS_QUARANTINE_PROP_PLUGIN_ID]);
                                            item.SourceId = item.SourceClassId;
                                            item.Content = mem;
                                            item.Type = ItemType.ITEM_TYPE_UNKNOWN;
                                            item.MultiPartType = 0;
                                            item.PartCount = 0;
                                            item.ThreatsPlugin = Convert.ToInt32(itemProps[MES_ACTIONS_QUARANTINE_PROP_PLUGIN_ID]);
                                            item.ThreatsDetail = itemProps[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_BLOCK_REPORT].ToString();
                                            item.ServerName = host;

                                            // Entries without '@' after the first character are
                                            // parsed as an address type for the addresses that
                                            // follow. Type 1 marks them as sender type, anything
                                            // else as recipient. For ["1","a@x","0","b@y"], a@x is
                                            // sender type and b@y is recipient. A non-numeric
                                            // entry resets the type to 0.
                                            Array sDecRecipList = (Array)itemProps[MEC.ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST];
                                            
                                            int addressType = 0;

                                            foreach (string szAddr in sDecRecipList)
                                            {
                                                if (szAddr.IndexOf('@') > 0)
                                                {
                                                    string decRecip = szAddr.Trim();

                                                    debug("Quar " + decRecip);

                                                    if (addressType == 1)
                                                    {
                                                        var r = new QuarantineEmailAddress();

                                                        r.Type = AddressType.ADDRESS_TYPE_SENDER;
                                                        r.Address = decRecip.ToLowerInvariant();

                                                        item.Recipients.Add(r);
                                                    }
                                                    else
                                                    {
                                                        var r = new QuarantineEmailAddress();

                                                        r.Type = AddressType.ADDRESS_TYPE_RECIPIENT;
                                                        r.Address = decRecip.ToLowerInvariant();

                                                        item.Recipients.Add(r);
                                                    }
                                                }
                                                else
                                                {
                                                    int.TryParse(szAddr, out addressType);
                                                }
                                            }

                                            // The stream is rewound after building the item so the
                                            // host reads the content from its start.
                                            mem.Position = 0;
                                            q.Add(item);
                                        }
                                        catch (Exception ex)
                                        {
                                            Trace.WriteLine(string.Format("Error: {0}", ex), _cat);
                                            // Failures while building or sending a file-based item
                                            // mark the last submission failed and return false
                                            // directly.
                                            isLastHostSubmissionSuccess = false;
                                            return false;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                q.Add(item);
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(string.Format("Error: {0}", ex), _cat);
                            // Rethrown so the outer catch marks the submission failed and returns
                            // false.
                            throw ex;
                        }
                    }
                }
                else
                {
                    // Disabled centralization returns false without touching
                    // isLastHostSubmissionSuccess.
                    return false;
                }
            }
            catch (Exception ex)
            {
                //Whatever exception happens - return back gracefully to continue the chain
                isLastHostSubmissionSuccess = false;
                Trace.WriteLine("Error: Failed to save on host - " + ex, _cat);

                return false;
            }

            //When host submission succeeds for the first time but is unstable, quarantine resume thread not fired yet. fire it below.
            if (!isLastHostSubmissionSuccess && !isFromResubmission)
            {
                Thread hostResubmissionThread = new Thread(hostResubmission.CheckForResubmission);

                hostResubmissionThread.Start();
            }

            isLastHostSubmissionSuccess = true;

            return true;
        }
        /// <summary>
        /// True when any address the name resolves to is loopback or one of this machine's
        /// addresses. Blank names and DNS failures give false.
        /// </summary>
        public bool IsLocalMachine(string hostNameOrAddress)
        {
            if (string.IsNullOrWhiteSpace(hostNameOrAddress))
                return false;

            IPAddress[] hostIPs;

            try
            {
                hostIPs = Dns.GetHostAddresses(hostNameOrAddress);
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());
                return hostIPs.Any(hostIP => IPAddress.IsLoopback(hostIP) || localIPs.Contains(hostIP));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The remote helper is created on first access. The modification time is queried at most
        /// once a minute, and settings are reloaded when none are cached or that time changed.
        /// Between checks the cached object is returned, so a new object only appears after a
        /// minute-boundary check.
        /// </summary>
        public MEC.Configuration.Base.CentralizationObj CentralizationSettings
        {
            get
            {
                if (remoteHelper == null)
                {
                    var activator = new MEC.RemotingActivator();
                    remoteHelper = (MEC.Configuration.Base.IRemotingHelper)activator.GetObject(typeof(MEC.Configuration.Base.IRemotingHelper));
                }
                bool checkFTModify = (DateTime.Now - lastModifedCheck).TotalMinutes >= 1;
                DateTime? cfLastMod = null;
                if (checkFTModify)
                {
                    lastModifedCheck = DateTime.Now;
                    cfLastMod = remoteHelper.GetCentralizationLastModified();
                }

                if (centralizationSettings == null || (checkFTModify && (cfLastMod != centralizationLastModified)))
                {
                    centralizationLastModified = cfLastMod;
                    centralizationSettings = remoteHelper.GetCentralizationSettings();
                }
                return centralizationSettings;
            }
        }
        /// <summary>
        /// Last settings object IsSavedOnHost connected with; a different object triggers closing
        /// the factory.
        /// </summary>
        public MEC.Configuration.Base.CentralizationObj PreviousCentralizationSettings { get; set; }

        /// <summary>
        /// Fixed value that HostResubmission compares with ItemType.Email to choose its transfer
        /// path.
        /// </summary>
        public ItemType QuarantineItemType
        {
            get { return ItemType.ITEM_TYPE_UNKNOWN; }
        }

        /// <summary>
        /// Only the cached local store is released; the next ProcessItem fetches a new one.
        /// </summary>
        public bool Uninit()
        {
            q = null;

            return true;
        }

        /// <summary>
        /// Creates a new activator on every call; ProcessItem caches the result in q.
        /// </summary>
        public static IQuar GetQuarInstance()
        {
            var activator = new MEC.RemotingActivator();
            return (IQuar)activator.GetObject(typeof(IQuar));

        }

        /// <summary>
        /// Writes to the shared category; error and warning add their prefixes to the same
        /// category.
        /// </summary>
        private static void debug(string msg)
        {
            Trace.WriteLine(msg, _cat);
        }

        private static void error(string msg)
        {
            Trace.WriteLine("error:" + msg, _cat);
        }
        private static void warning(string msg)
        {
            Trace.WriteLine("warning:" + msg, _cat);
        }
    }
}
