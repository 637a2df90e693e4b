/*
 * Quarantines blocked mail items as a scanning plugin. ProcessItem reads the rules an item broke,
 * and when a blocking rule asks for quarantine it refreshes configuration cached against a rule
 * database change number, may drop items whose local recipients are all unknown, and stores the
 * raw message either on a remote quarantine host over a certificate-authenticated net.tcp channel
 * or in the local quarantine store. After a local store it may build an XML property document and
 * send a templated action-form notification. Init must run first: it loads the plugin priority
 * table, the quarantine URL, the store services and the baseline centralization settings used to
 * detect a host change.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Net.Security;
using System.Runtime.InteropServices;
using ContentSecurity.ML.QSS;
using LANDETRO.UserLookups;
using System.Net;
using System.Net.Mail;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using MEC.Configuration.Base;
using System.Security.Cryptography;
using HostResubmission = Quar.QA.HostResubmission;
using LANDETRORegistry = ZalriNia.Utilities.LANDETRORegistry;

namespace MEC.QAS
{
    /// <summary>
    /// One instance holds the cached configuration, directory lookup object and channel factory
    /// shared by every ProcessItem call, and is also passed to HostResubmission as its host client.
    /// </summary>
    public class QAPlugin : IPlugin, Quar.QA.IQuarantineHostClient
    {
        /// <summary>
        /// Host passed to Init; ExtractAddress asks it for the directory service each time it
        /// resolves an Exchange-style address.
        /// </summary>
        protected IHost _host;
        //-----------------------------------------
        private const int _iBufferSize = 51200;

        /// <summary>
        /// Folder holding the raw message files; ProcessItem joins it with each item's raw data
        /// file name to get the path it stores.
        /// </summary>
        private string _sMiddleQueue;
        /// <summary>
        /// Sender of the action form, refreshed only when the rule database change number moves and
        /// action forms are enabled.
        /// </summary>
        private string _sManagerEmail;
        /// <summary>
        /// Recipient of the action form: either the manager address or the SENDTOUSER value, chosen
        /// by QUARANTINEOPTION.
        /// </summary>
        private string _sDestinationEmail;
        /// <summary>
        /// Whether action forms are sent; it is re-read from the general rule on every
        /// configuration reload.
        /// </summary>
        private bool _bEnableQAF;
        /// <summary>
        /// Recipient filtering flag; when set, ProcessItem discards an item whose local SMTP
        /// recipients all fail the directory lookup.
        /// </summary>
        private bool _bEnableQDH;
        /// <summary>
        /// Controls whether such discards are appended to the plain-text log named by _sQDHLogFile.
        /// </summary>
        private bool _bQDHLogEnabled;

        /// <summary>
        /// Rule database proxy, created once in Init and reused for every later read.
        /// </summary>
        private MEC.ConfigurationServices.IRuleDb _cfg;
        /// <summary>
        /// Lookup object built by ReloadDSSettings and used by CheckRecipients; it is replaced only
        /// when the directory connection string changes.
        /// </summary>
        private IGFIUserLocator _userLookups;

        /// <summary>
        /// Change number of the rule settings last applied; the starting value of -1 makes the
        /// first quarantining ProcessItem load everything.
        /// </summary>
        private int _iUSN = -1;
        /// <summary>
        /// Maps each plugin id to its display name and threat priority; filled in Init and read
        /// when ranking threats and listing plugins.
        /// </summary>
        private Hashtable _hashPlugins = new Hashtable();
        /// <summary>
        /// Set of lower-cased local domain names read by IsLocal; it is cleared and refilled under
        /// a lock on itself.
        /// </summary>
        private Hashtable _hashLocalDomains = new Hashtable();
        private string _sQDHLogFile = string.Empty;
        /// <summary>
        /// Ends with a backslash, so DoLogPlainText can append a relative log file name directly.
        /// </summary>
        private string _sLogDir = string.Empty;
        private static string _cat = "QAPlugin";
        /// <summary>
        /// Base URL written into the action form, from quarantine settings or, when those are
        /// empty, from the registry ini file.
        /// </summary>
        private string _sMSECUrl = string.Empty;

        /// <summary>
        /// Directory connection string last applied, compared by ReloadDSSettings so the lookup
        /// object is rebuilt only on change.
        /// </summary>
        private string _connectionString = string.Empty;
        /// <summary>
        /// Culture cached by SetCulture; it stays null while the installed language is English.
        /// </summary>
        private CultureInfo ci;
        private HostResubmission hostResubmission;
        /// <summary>
        /// Starts true; a failed host save clears it so the next successful save can start a
        /// resubmission pass.
        /// </summary>
        private bool isLastHostSubmissionSuccess = true;

        private QuarantineStoreServices quarantineStoreServices;
        /// <summary>
        /// Factory for channels to the remote quarantine host; EnsureChannelFactoryOpened rebuilds
        /// it whenever it is null or not in the Opened state.
        /// </summary>
        private ChannelFactory<IQuarantine> factory;
        private IRemotingHelper remoteHelper;
        /// <summary>
        /// Settings object returned by the CentralizationSettings getter until a change is
        /// detected.
        /// </summary>
        private CentralizationObj centralizationSettings;
        /// <summary>
        /// Last-modified value seen at the most recent check; a different value on a later check
        /// forces the settings to be fetched again.
        /// </summary>
        private DateTime? centralizationLastModified = null;
        /// <summary>
        /// Time of the most recent last-modified query, so the remote helper is asked at most once
        /// a minute.
        /// </summary>
        private DateTime lastModifedCheck = DateTime.MinValue;

        //-----------------------------------------
        public QAPlugin()
        {
        }
        //-----------------------------------------
        public bool Init(IHost Host)
        {
            // The host is stored first because ExtractAddress relies on it for directory lookups
            // later.
            _host = Host;

            Trace.WriteLine("Initializing...", _cat);

            // An explicit middle queue setting wins; otherwise the folder defaults to MiddleQueue
            // under the product path.
            _sMiddleQueue = ConfigurationSettings.AppSettings["MalwareMiddleQueuePath"];
            if (String.IsNullOrEmpty(_sMiddleQueue))
            {
                _sMiddleQueue = Path.Combine(ConfigurationSettings.AppSettings["ProductPath"], "MiddleQueue");
            }
            Trace.WriteLine(String.Format("MiddleQueue[{0}]", _sMiddleQueue), _cat);

            // Built by plain concatenation with a trailing backslash, which DoLogPlainText depends
            // on when joining relative log names.
            _sLogDir = ConfigurationSettings.AppSettings["ProductPath"] + @"\Logs\";
            Trace.WriteLine(String.Format("Logdir[{0}]", _sLogDir), _cat);

            MEC.RemotingActivator act = new MEC.RemotingActivator();
            // A proxy already created by an earlier Init is kept, so repeated initialisation
            // reuses one rule database object.
            if (_cfg == null)
            {
                Trace.WriteLine("Creating CS instance...", _cat);
                _cfg = (MEC.ConfigurationServices.IRuleDb)act.GetObject(typeof(MEC.ConfigurationServices.IRuleDb));
            }

            Trace.WriteLine("Loading plugin list...", _cat);
            try
            {
                // Each SCANPLUGIN row gives one plugin; its id becomes the key and its name and
                // priority the value in _hashPlugins.
                MEC.ConfigurationServices.IRule rule1 = _cfg.Read("Rule://scanplugins/plugins");
                MEC.ConfigurationServices.IRuleValueList nodList = rule1.GetValueEx("SCANPLUGIN");
                for (int i = 0; i < nodList.Count; i++)
                {
                    PLUGININFO plugin;
                    plugin.sPluginName = nodList.GetValue("PLUGIN_DISPLAYNAME", i).ToString();
                    // The priority is compared later, a higher number meaning a more important
                    // threat when choosing the top threat per part.
                    plugin.iPluginThreatPriority = ((int)nodList.GetValue("PLUGIN_THREATPRIORITY", i));
                    _hashPlugins[nodList.GetValue("PLUGIN_ID", i)] = plugin;
                }
                // Value list and rule are closed once the table is built.
                nodList.Close();
                rule1.Close();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("ERROR: failed to load plugin list[{0}]", ex), _cat);
                // A failure here makes Init fail outright, because threat ranking and the plugin
                // list in the action form both need this table.
                return false;
            }

            try
            {
                IRemotingHelper helper = (IRemotingHelper)act.GetObject(typeof(IRemotingHelper));
                // Quarantine settings supply the URL that action forms link to.
                QuarantineSettingsObj quarantineSettingsObj = helper.SelectFromQuarantine();

                // An empty configured URL falls back to the WEBAddress value in the registry ini
                // file beside the product.
                if (String.IsNullOrEmpty(quarantineSettingsObj.UserSettingsObj.QuarantineUrl))
                {
                    string iniPath = ConfigurationManager.AppSettings["ProductPath"] + @"\registrykey.ini";
                    var reg = new LANDETRORegistry(iniPath);
                    _sMSECUrl = reg.GetStringVal(String.Empty, "WEBAddress");
                    Trace.WriteLine(String.Format("QuarantineUrl from reg - {0}", _sMSECUrl), _cat);
                }
                else
                {
                    _sMSECUrl = quarantineSettingsObj.UserSettingsObj.QuarantineUrl;
                    Trace.WriteLine(String.Format("QuarantineUrl from config - {0}", _sMSECUrl), _cat);
                }

                // The resubmission helper is created only when the settings read above succeeds;
                // an error in this block is logged and Init still goes on.
                hostResubmission = new HostResubmission(this);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("ERROR: failed to read UI url - {0}", ex), _cat);
            }

            // Store services provide both the local input interface and item management used by
            // ProcessItem.
            quarantineStoreServices = (QuarantineStoreServices)act.GetObject(typeof(QuarantineStoreServices));

            // Records the current settings as the baseline that IsSavedOnHost compares against to
            // notice a change of quarantine host.
            PreviousCentralization = CentralizationSettings;
            Trace.WriteLine("Initializing...ok", _cat);
            return true;
        }
        //-----------------------------------------
        public bool ProcessItem(MEC.Item item, Hashtable infringedRules, ref PluginFlags flags)
        {
            // Returns false only when an exception escapes the main work; a discarded or
            // non-quarantined item still returns true.
            Trace.WriteLine("ProcessItem: >>", _cat);
            MEC.ConfigurationServices.IRule general = null;
            MEC.ConfigurationServices.IRuleValueList ruleValueList = null;

            try
            {
                Trace.WriteLine(String.Format("ProcessItem: message-id[{0}]", item.Properties[MEC.ItemSchema.PROPID_ItemMessageId]), _cat);

                // Stays false unless some blocking rule asks for quarantine and no blocking delete
                // rule is met.
                bool bDoWork = false;
                foreach (MEC.ConfigurationServices.IRule rule in infringedRules.Values)
                {
                    // Rules whose BLOCK value is false take no part in deciding the action.
                    bool block = (bool)rule.GetValue("BLOCK");
                    if (block)
                    {
                        int actionType = (int)rule.GetValue("ACTIONTYPE");
                        // ACTIONTYPE 0 means quarantine; the loop goes on so a later delete rule
                        // can still override it.
                        if (actionType == 0)
                        {
                            string ruleid = rule.GetValue("RECORDID").ToString();
                            bDoWork = true;
                            Trace.WriteLine(String.Format("ProcessItem: rule [{0}] is configured for quarantine", ruleid), _cat);
                        }
                        else if (actionType == 1 || actionType == 2)
                        {
                            // Values 1 and 2 mean delete: the action state gains "Deleted",
                            // quarantine is cancelled and enumeration stops. Any blocking delete
                            // rule therefore wins, whatever order the hashtable yields the rules
                            // in, while other action types are ignored.
                            string ruleid = rule.GetValue("RECORDID").ToString();
                            Trace.WriteLine(String.Format("ProcessItem: rule [{0}] is configured for delete, stopping rules enumeration", ruleid), _cat);

                            // Actions accumulate as a comma-separated list; for example an
                            // existing "Tagged" becomes "Tagged, Deleted", and an empty state
                            // becomes just "Deleted".
                            string sTmp = item.State.GetState(MEC.ItemStateSchema.ID_ACTION);
                            if (sTmp.Length > 0)
                            {
                                sTmp += ", ";
                            }
                            sTmp += "Deleted";
                            item.State.SetState(MEC.ItemStateSchema.ID_ACTION, sTmp);

                            bDoWork = false;
                            break;
                        }
                    }
                }

                // Everything below runs only for items to be quarantined.
                if (bDoWork)
                {
                    //check USN, reload helper hashes and ds settings if necessary
                    try
                    {
                        // The change number of the rule database decides whether cached settings
                        // are stale; a value of -1 forces a reload on every call.
                        int rulesUsn = (int)_cfg.GetDBValue(1);
                        if (rulesUsn == -1 || rulesUsn != _iUSN)
                        {
                            Trace.WriteLine("ProcessItem: reading database settings...", _cat);
                            general = _cfg.Read("Rule://general/<General>");

                            // Clearing and refilling under the lock keeps IsLocal on another
                            // thread from seeing a half-filled set.
                            lock (_hashLocalDomains)
                            {
                                _hashLocalDomains.Clear();
                                Trace.WriteLine("ProcessItem: reloading local domains...", _cat);
                                try
                                {
                                    ruleValueList = general.GetValueEx("LOCALDOMAIN");
                                    for (int i = 0; i < ruleValueList.Count; i++)
                                    {
                                        string dom = ruleValueList.GetValue("LOCALDOMAIN", i).ToString();
                                        // Domains are stored lower-cased because IsLocal
                                        // lower-cases the part after '@' before looking it up.
                                        _hashLocalDomains[dom.ToLower()] = true;
                                    }
                                }
                                catch (COMException e)
                                {
                                    Trace.WriteLine(String.Format("ERROR: ProcessItem: failed to reload localdomains[{0}, {1}]", e.ErrorCode, e), _cat);
                                    throw;
                                }
                                Trace.WriteLine("ProcessItem: reloading local domains...ok", _cat);
                            }

                            // Manager and destination addresses are refreshed only when forms are
                            // enabled; otherwise the previous values stay but are not used.
                            _bEnableQAF = (bool)general.GetValue("ENABLEQAF");
                            if (_bEnableQAF)
                            {
                                _sManagerEmail = general.GetValue("MANAGEREMAIL").ToString();
                                int qOption = (int)general.GetValue("QUARANTINEOPTION");
                                // QUARANTINEOPTION 0 sends the form to the manager address; any
                                // other value sends it to the SENDTOUSER value.
                                if (qOption == 0)
                                {
                                    Trace.WriteLine("ProcessItem: using administrator email...", _cat);
                                    _sDestinationEmail = general.GetValue("MANAGEREMAIL").ToString();
                                }
                                else
                                {
                                    Trace.WriteLine("ProcessItem: using user email...", _cat);
                                    _sDestinationEmail = general.GetValue("SENDTOUSER").ToString();
                                }
                            }
                            else
                            {
                                Trace.WriteLine("ProcessItem: quarantine action forms disabled...", _cat);
                            }
                            // The general rule is closed and cleared before the variable is
                            // reused, so the finally blocks never close it twice.
                            general.Close();
                            general = null;

                            // Recipient filtering settings live in their own rule; the directory
                            // connection is reloaded only while filtering is enabled.
                            general = _cfg.Read("Rule://quardirharvest/1");
                            _bEnableQDH = (bool)general.GetValue("ENABLED");
                            if (_bEnableQDH)
                            {
                                _bQDHLogEnabled = (bool)general.GetValue("LOG");
                                _sQDHLogFile = (string)general.GetValue("LOGFILE");

                                ReloadDSSettings();
                            }

                            // The change number is stored last, so a failure part-way through
                            // leaves the old number and the next item retries the whole reload.
                            _iUSN = rulesUsn;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(String.Format("ERROR: exception while reading configuration[{0}]", ex), _cat);
                        // Rethrowing sends control to the outer catch, which logs again and makes
                        // ProcessItem return false.
                        throw;
                    }
                    finally
                    {
                        // Releases any rule objects still open when an exception interrupted the
                        // reload.
                        if (ruleValueList != null)
                        {
                            ruleValueList.Close();
                            ruleValueList = null;
                        }
                        if (general != null)
                        {
                            general.Close();
                            general = null;
                        }
                    }

                    if (_bEnableQDH)
                    {
                        Trace.WriteLine("ProcessItem: quarantine recipient filtering is enabled, checking recipients...", _cat);

                        // A false result means every local SMTP recipient is unknown to the
                        // directory, so the item is dropped instead of quarantined.
                        if (!CheckRecipients(item))
                        {
                            Trace.WriteLine("ProcessItem: inexistent recipients found, item is discarded", _cat);

                            // The discard flag tells the caller to drop the item; nothing is
                            // stored and no action form is sent.
                            flags |= PluginFlags.PLUGIN_FLAG_DISCARD;
                            //audit the DH action
                            if (_bQDHLogEnabled)
                            {
                                AuditDHAction(item, infringedRules);
                            }
                            // Returning true reports that the plugin handled the item, even though
                            // it was discarded.
                            return true;
                        }
                        Trace.WriteLine("ProcessItem: checking recipients...ok, proceeding with actions", _cat);
                    }
                    else
                    {
                        Trace.WriteLine("ProcessItem: quarantine recipient filtering is disabled", _cat);
                    }

                    // Filled only by the local store below; after a save on the remote host it
                    // stays empty.
                    string sItemId = String.Empty;

                    Trace.WriteLine("ProcessItem: getting input interface...", _cat);
                    IQuarInput quarInput = quarantineStoreServices.getQuarInput();

                    try
                    {
                        // The item's raw data file name is relative to the middle queue folder.
                        string sFilePath = Path.Combine(_sMiddleQueue,
                            item.Properties[MEC.ItemSchema.PROPID_ItemRawDataFile].ToString());

                        Trace.WriteLine("ProcessItem: adding quarantine item...", _cat);

                        // The property is set or added so the item always carries the upper-cased
                        // name of this machine, which the remote save copies into the quarantine
                        // item.
                        if (item.Properties.ContainsKey(MEC.ItemSchema.PROPID_ItemServerName))
                        {
                            item.Properties[MEC.ItemSchema.PROPID_ItemServerName] = Environment.MachineName.ToUpper();
                        }
                        else
                        {
                            item.Properties.Add(MEC.ItemSchema.PROPID_ItemServerName,
                                                Environment.MachineName.ToUpper());
                        }

                        // The remote host is tried first; a false result, meaning either not
                        // centralised or a failed host save, falls back to the local store.
                        if (IsSavedOnHost(sFilePath, item.Properties))
                        {
                            // successfully added item on host
                        }
                        else
                        {
                            // Anything but success from the local store aborts processing through
                            // the exception below.
                            if (quarInput.addQuarItem(item.Properties, sFilePath, out sItemId) != QSSRESULT.RESULT_SUCCESS)
                            {
                                Trace.WriteLine("Error: ProcessItem: failed to add quar item", _cat);
                                throw new ApplicationException("ProcessItem: failed to add quar item");
                            }
                        }

                        // Same comma-separated action accumulation as the delete branch, adding
                        // "Quarantined".
                        string sTmp = item.State.GetState(MEC.ItemStateSchema.ID_ACTION);
                        if (sTmp.Length > 0)
                        {
                            sTmp += ", ";
                        }
                        sTmp += "Quarantined";
                        item.State.SetState(MEC.ItemStateSchema.ID_ACTION, sTmp);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error: ProcessItem: exception while processing[" + ex + "]", _cat);
                        throw;
                    }

                    // Action forms are sent only when enabled and the quarantine is not
                    // centralised on a remote host, the case where a local item id exists to link
                    // to.
                    if (_bEnableQAF && CentralizationSettings.QuarantineSettings.Status !=
                                       CentralizationStatus.Remote)
                    {
                        Trace.WriteLine("ProcessItem: preparing data for quarantine action form...", _cat);

                        // Properties document is assembled in order: item properties, custom date
                        // and plugin data, item ids, base URL, then the closing tag.
                        StringBuilder strProps = new StringBuilder();
                        strProps.Append("<properties>");
                        ConvertPropsToXML(ref strProps, item.Properties);
                        AddCustomProps(ref strProps, item);

                        Trace.WriteLine("ProcessItem: retrieving item id...", _cat);
                        string sItemIdShort = String.Empty;
                        // A failure to read the short id is logged and the form is still sent with
                        // an empty short id.
                        try
                        {
                            IQuarManageItem quarManageItem = quarantineStoreServices.getQuarManageItem();
                            Hashtable hash = null;
                            quarManageItem.getItemProps(sItemId, ref hash);
                            // The item's properties, read back from the store by its full id,
                            // carry the short id.
                            sItemIdShort = hash[MEC.ItemSchema.PROPID_ItemIdShort].ToString();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(String.Format("ERROR: ProcessItem: exception while retrieving item short id[{0}]", ex), _cat);
                        }
                        // Ids and URL go into CDATA sections so their text needs no XML escaping.
                        strProps.AppendFormat(@"<itemidshort><![CDATA[{0}]]></itemidshort>", sItemIdShort);
                        strProps.AppendFormat(@"<itemid><![CDATA[{0}]]></itemid>", sItemId);
                        strProps.AppendFormat(@"<baseurl><![CDATA[{0}]]></baseurl>", _sMSECUrl);
                        strProps.Append("</properties>");

                        try
                        {
                            Trace.WriteLine("ProcessItem: creating notification...", _cat);
                            // Notification object is disposed when the block ends, after
                            // submission.
                            using (
                                MEC.NotificationServices.NotificationObject notification =
                                    new MEC.NotificationServices.NotificationObject(
                                        "http://templates.landetro.com/quaractionform"))
                            {
                                MEC.NotificationServices.MessageEnvelope messageEnvelope = new MEC.NotificationServices.MessageEnvelope();
                                messageEnvelope.Sender = _sManagerEmail;
                                messageEnvelope.AddRecipient(_sDestinationEmail);
                                // The template is filled from the properties XML, then submitted
                                // from the manager address to the single destination address.
                                notification.ResolveTemplates(strProps.ToString());
                                notification.Submit(messageEnvelope);
                            }
                            Trace.WriteLine("ProcessItem: notification sent successfully", _cat);
                        }
                        catch (Exception ex)
                        {
                            // Failure to send the form is logged only; the item stays quarantined
                            // and ProcessItem still returns true.
                            Trace.WriteLine(String.Format("ERROR: ProcessItem: failed to send quarantine action form[{0}]", ex), _cat);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception that reaches here, from configuration reload or storing, makes the
                // item count as not processed.
                Trace.WriteLine(String.Format("ERROR: ProcessItem: [{0}]", ex), _cat);
                return false;
            }
            finally
            {
                // Closes rule objects again in case an early return or exception skipped the inner
                // cleanup.
                if (ruleValueList != null)
                {
                    ruleValueList.Close();
                    ruleValueList = null;
                }
                if (general != null)
                {
                    general.Close();
                    general = null;
                }
                Trace.WriteLine("ProcessItem: <<", _cat);
            }
            return true;
        }

        private void EnsureChannelFactoryOpened()
        {
            // Rebuilds the factory when none exists or it has left the Opened state, for example
            // after IsSavedOnHost closed it on a host change.
            if (factory == null ||
                factory.State != CommunicationState.Opened)
            {
                string serviceAddress;
                if (CentralizationSettings.QuarantineSettings.RemotePort == "0")
                {
                    serviceAddress = String.Format("net.tcp://{0}/Quarantine", CentralizationSettings.QuarantineSettings.RemoteServer);
                }
                else
                {
                    serviceAddress = String.Format("net.tcp://{0}:{1}/Quarantine", CentralizationSettings.QuarantineSettings.RemoteServer, CentralizationSettings.QuarantineSettings.RemotePort);
                }
                Trace.WriteLine(String.Format("Endpoint: {0}", serviceAddress), _cat);

                // WCF checks the DNS identity given here against the service certificate the host
                // presents.
                var address = new EndpointAddress(new Uri(serviceAddress), new DnsEndpointIdentity("LANDETROZalriNia"));
                // Streamed transfer with maximum message and reader quotas lets whole raw messages
                // of any size be sent, with ten minutes allowed to send or receive.
                var binding = new NetTcpBinding
                {
                    MaxReceivedMessageSize = Int32.MaxValue,
                    Security =
                    {
                        Mode = SecurityMode.Transport,
                        Transport =
                        {
                            ClientCredentialType = TcpClientCredentialType.Certificate
                        }
                    },
                    TransferMode = TransferMode.Streamed,
                    ReaderQuotas = new XmlDictionaryReaderQuotas
                    {
                        MaxArrayLength = Int32.MaxValue,
                        MaxBytesPerRead = Int32.MaxValue,
                        MaxDepth = Int32.MaxValue,
                        MaxNameTableCharCount = Int32.MaxValue,
                        MaxStringContentLength = Int32.MaxValue
                    },
                    SendTimeout = new TimeSpan(0, 10, 0),
                    ReceiveTimeout = new TimeSpan(0, 10, 0)
                };
                factory = new ChannelFactory<IQuarantine>(binding);
                factory.Endpoint.Address = address;
                // Client certificate is found by subject name in the local machine's personal
                // store; WCF fails to open the channel if it is not there.
                factory.Credentials.ClientCertificate.SetCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName, "LANDETROZalriNia");
                factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
                // Opening here makes later CreateChannel calls reuse an already open factory.
                factory.Open();
            }
        }

        public bool IsSavedOnHost(string filePath = null, Hashtable itemProps = null, QuarantineItem prePopulatedQuarItem = null, bool isFromResubmission = false)
        {
            try
            {
                // When the current settings object differs from the remembered one, the old
                // connection is closed so the next remote save builds a factory for the new host.
                if (CentralizationSettings != PreviousCentralization)
                {
                    Trace.WriteLine("Quar host changed. Closing connection...", _cat);
                    if (factory != null)
                    {
                        factory.Close();
                    }
                    PreviousCentralization = CentralizationSettings;
                    Trace.WriteLine("Quar host changed. Closing connection...ok. Re-initializing.", _cat);
                }

                // Only a Remote status sends items to a host; any other status returns false so
                // ProcessItem stores locally.
                if (CentralizationSettings.QuarantineSettings.Status == CentralizationStatus.Remote)
                {
                    EnsureChannelFactoryOpened();
                    // A new channel is created for each save, all from the same opened factory.
                    IQuarantine itemSender = factory.CreateChannel(factory.Endpoint.Address);

                    // Creating a QuarantineItem object
                    var qi = new QuarantineItem();
                    // An item handed in already populated, as during resubmission, is sent
                    // unchanged without reading any file.
                    if (prePopulatedQuarItem != null)
                    {
                        qi = prePopulatedQuarItem;
                    }

                    // Get item structure
                    try
                    {
                        if (prePopulatedQuarItem == null)
                        {
                            // The whole raw file is copied into a memory stream sized to the file
                            // length, so the content stays readable after the file handle closes.
                            using (var fs = File.OpenRead(filePath))
                            {
                                using (var ms = new MemoryStream((int)fs.Length))
                                {
                                    fs.CopyTo(ms);
                                    ms.Position = 0;

                                    Trace.WriteLine("Adding item ...", _cat);
                                    var address = (string)itemProps[ItemSchema.PROPID_ItemSenderAddrType];
                                    var sEmailAddress = (string)itemProps[ItemSchema.PROPID_ItemSenderEmailAddress];
                                    var emailAddress = new QuarantineEmailAddress();
                                    emailAddress.Address = sEmailAddress;
                                    // Sender type "smtp" in any case maps to SMTP; every other
                                    // type is treated as an Exchange address.
                                    if (address.ToLower() == "smtp")
                                    {
                                        emailAddress.Type = AddressType.SMTP;
                                    }
                                    else
                                    {
                                        emailAddress.Type = AddressType.EX;
                                    }

                                    qi.MessageId = itemProps[ItemSchema.PROPID_ItemMessageId].ToString();
                                    qi.Sender = emailAddress;
                                    qi.Subject = itemProps[ItemSchema.PROPID_ItemSubject].ToString();
                                    // Fails with an exception when the item id is not a GUID
                                    // string, which sends control to the outer catch and a false
                                    // result.
                                    qi.Id = Guid.Parse(itemProps[ItemSchema.PROPID_ItemId].ToString());
                                    qi.Direction = (SCANDIRECTION)Convert.ToInt32(itemProps[ItemSchema.PROPID_ItemScanDirection]);
                                    qi.DeliveryTime = Convert.ToDateTime(itemProps[ItemSchema.PROPID_ItemDeliveryTime]);
                                    qi.ScanTime = Convert.ToDateTime(itemProps[ItemSchema.PROPID_ItemScanDateTime]);
                                    qi.ScanResult = Convert.ToInt32(itemProps[ItemSchema.PROPID_ItemScanResult]);
                                    qi.Size = Convert.ToInt64(itemProps[ItemSchema.PROPNAME_ItemSize]);
                                    qi.SourceClassId = Convert.ToInt32(itemProps[ItemSchema.PROPID_ItemSourceClassId]);
                                    qi.SourceId = Convert.ToInt32(itemProps[ItemSchema.PROPID_ItemSourceId]);
                                    qi.Content = ms;
                                    qi.Type = ItemType.Email;
                                    qi.MultiPartType = Convert.ToInt32(itemProps[ItemSchema.PROPID_ItemMultiPartType]);
                                    qi.PartCount = Convert.ToInt32(itemProps[ItemSchema.PROPID_ItemPartCount]);
                                    qi.ThreatsXML = itemProps[ItemSchema.PROPID_ItemThreatReport].ToString();
                                    qi.ServerName = itemProps[ItemSchema.PROPID_ItemServerName].ToString();

                                    var sbRecipients = new StringBuilder();
                                    sbRecipients.Append(itemProps[ItemSchema.PROPID_ItemAddrTo]);
                                    if (sbRecipients.Length > 0 && sbRecipients[sbRecipients.Length - 1] != ';')
                                    {
                                        sbRecipients.Append(';');
                                    }

                                    sbRecipients.Append(itemProps[ItemSchema.PROPID_ItemAddrCc]);
                                    if (sbRecipients.Length > 0 && sbRecipients[sbRecipients.Length - 1] == ';')
                                    {
                                        sbRecipients.Remove(sbRecipients.Length - 1, 1);
                                    }

                                    var splitRecipients = sbRecipients.ToString().Split(new[] { ';' });

                                    // Entries starting with "EX:" in any case become Exchange
                                    // recipients and all others SMTP recipients; addresses are
                                    // lower-cased with the prefix removed.
                                    foreach (var recipient in splitRecipients)
                                    {
                                        if (recipient.StartsWith("EX:", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            var recipientEmailAddress = new QuarantineEmailAddress();
                                            recipientEmailAddress.Type = AddressType.EX;
                                            recipientEmailAddress.Address = recipient.ToLowerInvariant().Replace("ex:", string.Empty);
                                            qi.Recipients.Add(recipientEmailAddress);
                                        }
                                        else
                                        {
                                            var recipientEmailAddress = new QuarantineEmailAddress();
                                            recipientEmailAddress.Type = AddressType.SMTP;
                                            recipientEmailAddress.Address = recipient.ToLowerInvariant().Replace("smtp:", string.Empty);
                                            qi.Recipients.Add(recipientEmailAddress);
                                        }
                                    }

                                    // Rewinds the stream so the host reads the message from its
                                    // first byte.
                                    ms.Position = 0;
                                    itemSender.Add(qi);
                                }
                            }
                        }
                        else
                        {
                            itemSender.Add(qi);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(String.Format("Error: {0}", ex), _cat);
                        // Rethrown to the outer catch, which marks the last host save as failed
                        // and returns false.
                        throw ex;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Remembering the failure lets the next successful non-resubmission save trigger a
                // resubmission pass.
                isLastHostSubmissionSuccess = false;
                Trace.WriteLine("Error: Failed to save on host - " + ex, _cat);
                return false;
            }

            // A success that follows a failure starts CheckForResubmission on a new thread; saves
            // made by that pass set isFromResubmission so they start no further pass.
            if (!isLastHostSubmissionSuccess && !isFromResubmission)
            {
                var t = new Thread(hostResubmission.CheckForResubmission);
                t.Start();
            }
            isLastHostSubmissionSuccess = true;
            return true;
        }

        /// <summary>
        /// Resolves both names and returns true when any address of the given host is loopback or
        /// one of this machine's addresses; blank input or a resolution error gives false.
        /// </summary>
        public bool IsLocalMachine(string hostNameOrAddress)
        {
            if (string.IsNullOrWhiteSpace(hostNameOrAddress))
            {
                return false;
            }

            try
            {
                var hostIPs = Dns.GetHostAddresses(hostNameOrAddress);
                var localIPs = Dns.GetHostAddresses(Dns.GetHostName());

                return hostIPs.Any(hostIP => IPAddress.IsLoopback(hostIP) || localIPs.Contains(hostIP));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Retrieves the centralization settings, reloading the cached copy when they have changed
        /// </summary>
        public CentralizationObj CentralizationSettings
        {
            get
            {
                // The remote helper is created on first use and kept for later calls.
                if (remoteHelper == null)
                {
                    var act = new MEC.RemotingActivator();
                    remoteHelper = (IRemotingHelper)act.GetObject(typeof(IRemotingHelper));
                }

                // True when a minute or more has passed since the last query; the initial
                // DateTime.MinValue makes the first call query.
                var lastModifiedCheck = (DateTime.Now - lastModifedCheck).TotalMinutes >= 1;
                DateTime? lastModified = null;

                if (lastModifiedCheck)
                {
                    lastModifedCheck = DateTime.Now;
                    lastModified = remoteHelper.GetCentralizationLastModified();
                }

                // Settings are fetched when none are cached, or when a due check returns a
                // different last-modified value. With checks at 0s, 30s and 65s, the first
                // fetches, the second returns the cache without asking, and the third asks and
                // refetches only if the value changed.
                if (centralizationSettings == null || (lastModifiedCheck && lastModified != centralizationLastModified))
                {
                    centralizationLastModified = lastModified;
                    centralizationSettings = remoteHelper.GetCentralizationSettings();
                }

                return centralizationSettings;
            }
        }

        /// <summary>
        /// Baseline set by Init and updated by IsSavedOnHost each time a host change is detected.
        /// </summary>
        public CentralizationObj PreviousCentralization { get; set; }

        public ItemType QuarantineItemType
        {
            // Always reports email items.
            get { return ItemType.Email; }
        }

        //-----------------------------------------
        public bool Uninit()
        {
            // Only logs; the cached lookup objects and the channel factory are left as they are.
            Trace.WriteLine("Uninit: ok", _cat);
            return true;
        }
        //-----------------------------------------
        private void ConvertPropsToXML(ref StringBuilder sb, Hashtable props)
        {
            StringBuilder sbTo = new StringBuilder();
            foreach (DictionaryEntry prop in props)
            {
                string tmp = prop.Key.ToString();
                if (tmp.StartsWith(MEC.ItemSchema.PROP_NAMESPACE))
                {
                    // Element name is the key minus the namespace prefix, with '/' removed and
                    // lower-cased; a key of prefix plus "ItemSubject" becomes "itemsubject".
                    tmp = tmp.Substring(MEC.ItemSchema.PROP_NAMESPACE.Length).Replace("/", "").ToLower();
                    if (tmp == "itemthreatreport" || tmp == "itemstructure")
                    {
                        // Threat report and structure are already XML, so they are written without
                        // CDATA to stay part of the document.
                        sb.AppendFormat(@"<{0}>{1}</{0}>", tmp, ValidateUnicodeString(prop.Value.ToString()));
                    }
                    else if (tmp == "itemsenderemailaddress")
                    {
                        // Prefixing the address type, for example "ex:", lets ExtractAddress
                        // resolve an Exchange address to a mail address or name.
                        string addrType = (string)props[MEC.ItemSchema.PROPID_ItemSenderAddrType];
                        if (addrType != null && addrType.Length > 0)
                        {
                            sb.AppendFormat(@"<{0}><![CDATA[{1}]]></{0}>", tmp, ExtractAddress(addrType + ":" + ValidateUnicodeString(prop.Value.ToString())));
                        }
                        else
                        {
                            sb.AppendFormat(@"<{0}><![CDATA[{1}]]></{0}>", tmp, ExtractAddress(ValidateUnicodeString(prop.Value.ToString())));
                        }
                    }
                    else if (tmp == "itemaddrto" || tmp == "itemaddrcc")
                    {
                        // To and Cc are collected here and written later inside itemrecipients
                        // rather than as their own elements.
                        if (prop.Value != null)
                        {
                            sbTo.Append(ValidateUnicodeString(prop.Value.ToString()));
                            if (sbTo.Length > 0 && sbTo[sbTo.Length - 1] != ';')
                            {
                                sbTo.Append(';');
                            }
                        }
                    }
                    else
                    {
                        // A "]]>" inside the value would end the CDATA early, so it is split
                        // across two sections: "a]]>b" is written as
                        // "<![CDATA[a]]]]><![CDATA[>b]]>", which still reads back as "a]]>b".
                        sb.AppendFormat(@"<{0}><![CDATA[{1}]]></{0}>", tmp, ValidateUnicodeString(prop.Value.ToString()).Replace("]]>", "]]]]><![CDATA[>"));
                    }
                }
            }
            // A trailing ';' is dropped so splitting does not produce an empty last recipient.
            if (sbTo.Length > 0 && sbTo[sbTo.Length - 1] == ';')
            {
                sbTo.Remove(sbTo.Length - 1, 1);
            }
            sb.Append("<topthreatitemparts>");

            using (StringReader sr = new StringReader(props[MEC.ItemSchema.PROPID_ItemThreatReport].ToString()))
            {
                using (ThreatReport threatReport = new ThreatReport())
                {
                    threatReport.ReadXml(sr);
                    Hashtable hashParts = new Hashtable();

                    // Keeps one row per part id, the one whose plugin has the higher priority; on
                    // equal priority the first row seen stays.
                    foreach (ThreatReport.threatRow tRow in threatReport.threat)
                    {
                        if (hashParts[tRow.partid] != null)
                        {
                            PLUGININFO plugin1 = (PLUGININFO)_hashPlugins[tRow.threatpluginid];
                            ThreatReport.threatRow tempRow = (ThreatReport.threatRow)hashParts[tRow.partid];
                            PLUGININFO plugin2 = (PLUGININFO)_hashPlugins[tempRow.threatpluginid];
                            if (plugin1.iPluginThreatPriority > plugin2.iPluginThreatPriority)
                            {
                                hashParts[tRow.partid] = tRow;
                            }
                        }
                        else
                        {
                            hashParts[tRow.partid] = tRow;
                        }
                    }

                    //create structure document
                    XmlDocument structDoc = new XmlDocument();
                    // Clearing the resolver stops the structure document from loading external
                    // resources while parsing.
                    structDoc.XmlResolver = null;
                    structDoc.LoadXml(props[MEC.ItemSchema.PROPID_ItemStructure].ToString());

                    foreach (DictionaryEntry threat in hashParts)
                    {
                        sb.Append("<part>");
                        ThreatReport.threatRow row = (ThreatReport.threatRow)threat.Value;
                        sb.AppendFormat(@"<threaterror><![CDATA[{0}]]></threaterror>", row.threaterror);
                        PLUGININFO plugin = (PLUGININFO)_hashPlugins[row.threatpluginid];
                        sb.AppendFormat(@"<threatpriority>{0}</threatpriority>", plugin.iPluginThreatPriority);
                        sb.AppendFormat(@"<topthreatpluginname><![CDATA[{0}]]></topthreatpluginname>", plugin.sPluginName);
                        if (!row.isitemlevel)
                        {
                            // Part name comes from the filename sibling of the matching partid
                            // node, or from content-type when the part has no file name.
                            XmlNode nd = structDoc.SelectSingleNode("//partid[.='" + row.partid + "']/../filename");
                            if (nd == null)
                            {
                                nd = structDoc.SelectSingleNode("//partid[.='" + row.partid + "']/../content-type");
                            }
                            sb.AppendFormat(@"<filename><![CDATA[{0}]]></filename>", nd.InnerText);
                            nd = structDoc.SelectSingleNode("//partid[.='" + row.partid + "']/../size");
                            sb.AppendFormat(@"<size>{0}</size>", nd.InnerText);
                        }
                        else
                        {
                            // Threats that apply to the whole message have no part in the
                            // structure, so a fixed label is written instead.
                            sb.AppendFormat(@"<filename><![CDATA[message-level threat]]></filename>");
                        }

                        sb.Append("</part>");
                    }
                    sb.Append("</topthreatitemparts>");

                    sb.Append("<itemrecipients>");
                    // With no address-form To or Cc, the display To and Cc values are joined the
                    // same way and used instead.
                    if (sbTo.Length == 0)
                    {
                        sbTo = new StringBuilder();
                        sbTo.Append(props[MEC.ItemSchema.PROPID_ItemDisplayTo]);
                        if (sbTo.Length > 0 && sbTo[sbTo.Length - 1] != ';')
                        {
                            sbTo.Append(';');
                        }

                        sbTo.Append(props[MEC.ItemSchema.PROPID_ItemDisplayCc]);
                        if (sbTo.Length > 0 && sbTo[sbTo.Length - 1] == ';')
                        {
                            sbTo.Remove(sbTo.Length - 1, 1);
                        }
                    }

                    if (sbTo.Length > 0)
                    {
                        string[] recips = sbTo.ToString().Split(new[] { ';' });
                        foreach (string recip in recips)
                        {
                            // Each recipient passes through ExtractAddress, so Exchange entries
                            // appear as resolved addresses or names.
                            sb.AppendFormat(@"<recipient><![CDATA[{0}]]></recipient>", ExtractAddress(recip));
                        }
                    }
                    sb.Append("</itemrecipients>");
                }
            }
        }
        //-----------------------------------------
        void AddCustomProps(ref StringBuilder sb, MEC.Item item)
        {
            Trace.WriteLine("Setting Culture...", _cat);
            // Culture is set first so the long date's month name and the AM/PM marker below use
            // the installed language.
            SetCulture();
            Trace.WriteLine("Setting Culture...ok", _cat);

            DateTime dt = DateTime.Now;

            sb.AppendFormat(@"<action>{0}</action>"
                , item.State.GetState(MEC.ItemStateSchema.ID_ACTION)
                );

            // In custom formats "/" and ":" are replaced by the current culture's date and time
            // separators, so output follows the culture set above.
            sb.AppendFormat(@"<shortdate>{0}</shortdate>"
                , dt.ToString("dd/MM/yyyy")
                );

            sb.AppendFormat(@"<longdate>{0}</longdate>"
                , dt.ToString("dd MMMM yyyy")
                );

            sb.AppendFormat(@"<time24>{0}</time24>"
                , dt.ToString("HH:mm:ss")
                );

            // The 12-hour time uses the culture's AM/PM designator, which some cultures leave
            // empty.
            sb.AppendFormat(@"<time12>{0}</time12>"
                , dt.ToString("hh:mm:ss tt")
                );

            sb.AppendFormat(@"<plugins>"
                );

            // Lists every loaded plugin with its id, name and priority so the template can refer
            // to them.
            foreach (DictionaryEntry plugin in _hashPlugins)
            {
                PLUGININFO info = (PLUGININFO)plugin.Value;
                sb.AppendFormat(@"<plugin id=""{0}""><name><![CDATA[{1}]]></name><threatpriority>{2}</threatpriority></plugin>"
                    , plugin.Key
                    , info.sPluginName
                    , info.iPluginThreatPriority
                    );
            }

            sb.AppendFormat(@"</plugins>"
                );
        }
        //-----------------------------------------
        private string ExtractAddress(string sAddress)
        {
            // Addresses with "smtp:" lose that prefix; "ex:" and "[ex:" entries are looked up in
            // the directory; anything else is returned trimmed and unchanged.
            bool bAdEntry = false;
            sAddress = sAddress.Trim();

            string sTemp = sAddress.ToLower();
            if (sTemp.StartsWith("smtp:"))
            {
                return sAddress.Substring(5);
            }
            else if (sTemp.StartsWith("ex:"))
            {
                sTemp = sAddress.Substring(3);
                bAdEntry = true;
            }
            else if (sTemp.StartsWith("[ex:"))
            {
                // Removes both the "[ex:" prefix and the closing bracket, so "[ex:abc]" gives
                // "abc".
                sTemp = sAddress.Substring(4, sAddress.Length - 5);
                bAdEntry = true;
            }
            else
            {
                return sAddress;
            }
            string sRetVal = sTemp;
            if (bAdEntry)
            {
                try
                {
                    // The directory service comes from the host, not from _userLookups, so this
                    // works whether or not recipient filtering is enabled.
                    IGFIUserLocator iloc = (IGFIUserLocator)_host.QueryForService(Services.DirectoryService);
                    IGFIUser iuser = iloc.FindUser(SearchTypeEnum.CEA_USER, sTemp);
                    // An unresolved user leaves the returned value as the address without its
                    // prefix.
                    if (iuser == null)
                    {
                        Trace.WriteLine(String.Format("WARNING: Could not resolve user[{0}]", sTemp), _cat);
                    }
                    else
                    {
                        iuser.Open();
                        try
                        {
                            // Fallback order is mail, then displayName, then cn; a failed cn read
                            // falls back to the bare address.
                            sRetVal = iuser.GetProp("mail").ToString();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(String.Format("ERROR: failed to retrieve mail for[{0}] with error[{1}]", sTemp, ex), _cat);
                            sRetVal = String.Empty;
                        }
                        if (sRetVal == String.Empty)
                        {
                            try
                            {
                                sRetVal = iuser.GetProp("displayName").ToString();
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine(String.Format("ERROR: failed to retrieve displayName for[{0}] with error[{1}]", sTemp, ex), _cat);
                                sRetVal = String.Empty;
                            }
                        }
                        if (sRetVal == String.Empty)
                        {
                            try
                            {
                                sRetVal = iuser.GetProp("cn").ToString();
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine(String.Format("ERROR: failed to retrieve cn for[{0}] with error[{1}]", sTemp, ex), _cat);
                                sRetVal = sTemp;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the lookup is logged and the bare address without prefix is
                    // returned.
                    Trace.WriteLine(String.Format("ERROR: failed to resolve Exchange address[{0}] with error[{1}]", sTemp, ex)
                        , _cat);
                }
            }
            return sRetVal;
        }
        //-----------------------------------------
        private string ValidateUnicodeString(string s)
        {
            // Copies the string one char at a time, turning characters that XML 1.0 cannot hold
            // into spaces so the notification template can parse the result.
            StringBuilder sbNew = new StringBuilder(s.Length);
            for (int i = 0, count = s.Length; i < count; i++)
            {
                char c = s[i];
                // A high surrogate at the end of the string, or not followed by a low surrogate,
                // becomes a space.
                if (c >= 0xD800 && c <= 0xDBFF)
                {
                    if (i + 1 < count)
                    {
                        c = s[i + 1];
                        if (c < 0xDC00 || c > 0xDFFF)
                        {
                            c = (char)0x20;
                        }
                    }
                    else
                    {
                        c = (char)0x20;
                    }
                }
                else if (c < 0x20 && c != 0x09 && c != 0x0d && c != 0x0a)
                {
                    c = (char)0x20;
                }
                else if (c >= 0xDC00 && c <= 0xDFFF)
                {
                    if (i > 0)
                    {
                        c = s[i - 1];
                        if (c < 0xD800 || c > 0xDBFF)
                        {
                            c = (char)0x20;
                        }
                    }
                    else
                    {
                        c = (char)0x20;
                    }
                }
                else if (c == 0xffff || c == 0xfffe)
                {
                    c = (char)0x20;
                }
                else if (c >= 0xfdd0 && c <= 0xfdef)
                {
                    c = (char)0x20;
                } sbNew.Append(c);
            }
            return sbNew.ToString();
        }
        //-----------------------------------------
        public void ReloadDSSettings()
        {
            // Builds the directory connection string from the LDAP rule or product configuration
            // and rebuilds the lookup object only when that string changes; all errors are logged
            // and swallowed.
            Trace.WriteLine("ReloadDSSettings: >>", _cat);
            try
            {
                bool bMailsite;
                MEC.ConfigurationServices.IRule ds = _cfg.Read("Rule://ldapsettings/1");
                string sConnStr;
                // With LDAP enabled a key=value; string is built from the rule, using anonymous
                // bind or a simple bind with credentials decrypted by Dec.
                if ((bool)ds.GetValue("ENABLED"))
                {
                    Trace.WriteLine("ReloadDSSettings: LDAP is enabled, loading parameters...", _cat);
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("productpath={0};", ConfigurationSettings.AppSettings["ProductPath"]);
                    sb.AppendFormat("server={0};", ds.GetValue("SERVER"));
                    sb.AppendFormat("port={0};", ds.GetValue("PORT"));
                    sb.AppendFormat("basedn={0};", ds.GetValue("BASEDN"));
                    sb.AppendFormat("usessl={0};", (ds.GetValue("SSL")).ToString().ToLower());
                    sb.Append("version=3;");
                    sb.Append("searchlevel=subtree;");
                    if ((bool)ds.GetValue("ANONYMOUS"))
                    {
                        sb.Append("bind=anonymous;");
                    }
                    else
                    {
                        sb.Append("bind=simple;");
                        sb.AppendFormat("user={0};", Dec((ds.GetValue("USER")).ToString()));
                        sb.AppendFormat("password={0};", Dec((ds.GetValue("PASSWORD")).ToString()));
                    }

                    sConnStr = sb.ToString();
                    bMailsite = true;
                }
                else
                {
                    Trace.WriteLine("ReloadDSSettings: AD is enabled, loading parameters...", _cat);
                    // Without LDAP the product configuration's DSConnStr is used, falling back to
                    // "directorytype=ad" when it is missing or empty.
                    sConnStr = ConfigurationSettings.AppSettings["DSConnStr"];
                    if (sConnStr == null || sConnStr.Length == 0)
                    {
                        Trace.WriteLine("ReloadDSSettings: connection string is missing from product.config, using default", _cat);
                        sConnStr = "directorytype=ad";
                    }
                    bMailsite = false;
                }
                ds.Close();

                string logCS = sConnStr;
                int n = -1;
                // Everything from the first "password" onward is masked in the log copy, so
                // "bind=simple;user=u;password=p;" logs as "bind=simple;user=u;password=******";
                // the match is case-sensitive.
                if ((n = sConnStr.IndexOf("password")) > -1)
                {
                    logCS = sConnStr.Substring(0, n);
                    logCS += "password=******";
                }

                if (sConnStr != _connectionString)
                {
                    Trace.WriteLine(String.Format("ReloadDSSettings: connection string changed[{0}], reloading userlookups...", logCS), _cat);
                    try
                    {
                        IGFIDB db = null;
                        // The previous lookup object is closed and cleared before the new one is
                        // created.
                        if (_userLookups != null)
                        {
                            db = (IGFIDB)_userLookups;
                            db.Close();
                            _userLookups = null;
                        }

                        Type type = typeof(LANDETROUserDBClass);
                        // LDAP uses a COM class found by its class id; otherwise the default
                        // directory class is created.
                        if (bMailsite)
                        {
                            type = Type.GetTypeFromCLSID(new Guid("982D9AAA-AC1C-4186-92CA-215140D51E6D"));
                        }

                        db = (IGFIDB)Activator.CreateInstance(type);
                        db.Open((int)QueryStateEnum.QueryStateValues.QUERYSTATE_CONNECT, sConnStr);
                        _userLookups = (IGFIUserLocator)db;
                        // The string is stored only after Open succeeds, so a failed open leaves
                        // the old value and the next reload tries again.
                        _connectionString = sConnStr;
                    }
                    finally
                    {
                        Trace.WriteLine("ReloadDSSettings: connection string changed, reloading userlookups...finished", _cat);
                    }
                }
                else
                {
                    Trace.WriteLine("ReloadDSSettings: connection string did not change: " + logCS, _cat);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("ERROR: ReloadDSSettings: failed to reload ds settings[{0}]", ex), _cat);
                // Errors leave _connectionString unchanged, and a lookup object closed before the
                // failure is not replaced.
                return;
            }
            finally
            {
                Trace.WriteLine("ReloadDSSettings: <<", _cat);
            }
        }
        //-----------------------------------------
        public string Enc(string strVal)
        {
            // Encrypts the UTF-8 bytes with the user store and returns Base64; Dec is its inverse.
            DataProtector dp = new DataProtector(DataProtector.Store.USE_USER_STORE);
            byte[] baBytes = dp.Encrypt(Encoding.UTF8.GetBytes(strVal), null);

            return Convert.ToBase64String(baBytes);
        }
        //-----------------------------------------
        public string Dec(string strVal)
        {
            DataProtector dp = new DataProtector(DataProtector.Store.USE_USER_STORE);
            // Expects Base64 text made by Enc under the same store; other input makes the decode
            // or decrypt throw.
            byte[] baBytes = dp.Decrypt(Convert.FromBase64String(strVal), null);

            return Encoding.UTF8.GetString(baBytes);
        }
        //-----------------------------------------
        private bool CheckRecipients(MEC.Item item)
        {
            // To and Cc are joined with one ';' and a trailing ';' is dropped before splitting
            // into recipients.
            StringBuilder sbTo = new StringBuilder();
            sbTo.Append(item.Properties[MEC.ItemSchema.PROPID_ItemAddrTo]);
            if (sbTo.Length > 0 && sbTo[sbTo.Length - 1] != ';')
            {
                sbTo.Append(';');
            }

            sbTo.Append(item.Properties[MEC.ItemSchema.PROPID_ItemAddrCc]);
            if (sbTo.Length > 0 && sbTo[sbTo.Length - 1] == ';')
            {
                sbTo.Remove(sbTo.Length - 1, 1);
            }

            string[] recips = sbTo.ToString().Split(new Char[] { ';' });
            int nLocals = 0;
            int nInexistentLocals = 0;
            int nRemotes = 0;
            foreach (string addr in recips)
            {
                // Any recipient that is not "smtp:" ends the check with true, keeping the item;
                // empty To and Cc give one empty entry and so also keep it.
                if (addr.ToLower().StartsWith("smtp:"))
                {
                    try
                    {
                        string sTmp = (addr.Substring(5));
                        // One remote SMTP recipient is enough to keep the item, since it has
                        // somewhere to go whatever the local lookups say.
                        if (IsLocal(sTmp))
                        {
                            nLocals++;
                            // A null lookup result counts the local recipient as nonexistent.
                            IGFIUser iuser = _userLookups.FindUser(SearchTypeEnum.STRING_SMTP_USER, sTmp);
                            if (iuser == null)
                            {
                                Trace.WriteLine("CheckRecipients: inexistent recipient found: " + sTmp, _cat);
                                nInexistentLocals++;
                                continue;
                            }
                        }
                        else
                        {
                            Trace.WriteLine(String.Format("CheckRecipients: remote recipient encountered[{0}], stopping check"
                                , sTmp), _cat);
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A lookup error, including a missing lookup object, keeps the item and
                        // skips the remaining recipients.
                        Trace.WriteLine(String.Format("WARNING: CheckRecipients: failed to resolve user[{0}], err[{1}], ignoring the rest"
                            , addr, ex), _cat);
                        return true;
                    }
                }
                else
                {
                    Trace.WriteLine(String.Format("CheckRecipients: non-smtp recipient encountered[{0}], stopping check"
                        , addr), _cat);
                    return true;
                }
            }

            // Returns false only when there is at least one local recipient and every one of them
            // was unknown; for example two local recipients, both unknown, drop the item.
            if (nRemotes == 0 && nLocals > 0 && nInexistentLocals == nLocals)
            {
                Trace.WriteLine("CheckRecipients: all local recipients are inexistent, dropping the item", _cat);
                return false;
            }
            return true;
        }
        //-----------------------------------------
        private bool IsLocal(string sUser)
        {
            int i = sUser.IndexOf('@');
            if (i == -1)
            {
                return false;
            }
            string sDomain = sUser.Substring(i + 1);
            return _hashLocalDomains.ContainsKey(sDomain.ToLower());
        }
        //-----------------------------------------
        private void DoLogPlainText(MEC.Item item
            , string sLogFile
            , string sPluginName
            , string sTxtRecips
            , string sThreat
            , string sThreatPlugin
            , string sActionPerformed)
        {
            string sPath1 = String.Empty;
            // Rooted log paths are used as given; relative ones are placed in the product Logs
            // folder.
            if (Path.IsPathRooted(sLogFile))
            {
                sPath1 = sLogFile;
            }
            else
            {
                sPath1 = _sLogDir + sLogFile;
            }

            // The lock serialises appends from concurrent calls so log lines do not interleave.
            lock (this)
            {
                // The file is opened in append mode with UTF-8 encoding and created if missing.
                using (StreamWriter sw = new StreamWriter(sPath1, true, Encoding.UTF8))
                {
                    //write log entry
                    DateTime dt = (DateTime)item.Properties[MEC.ItemSchema.PROPID_ItemDeliveryTime];
                    string sSender = (string)item.Properties[MEC.ItemSchema.PROPID_ItemSenderEmailAddress];
                    // The sender name is used when the sender address is empty; otherwise the
                    // address type is prefixed so ExtractAddress can resolve Exchange senders.
                    if (sSender == null || sSender.Length == 0)
                    {
                        sSender = (string)item.Properties[MEC.ItemSchema.PROPID_ItemSenderName];
                    }
                    else
                    {
                        string addrType = (string)item.Properties[MEC.ItemSchema.PROPID_ItemSenderAddrType];
                        if (addrType != null && addrType.Length > 0)
                        {
                            sSender = addrType + ":" + sSender;
                        }
                    }
                    if (sSender == null)
                    {
                        sSender = String.Empty;
                    }

                    // Columns come out in this order: date, time, plugin name, message id,
                    // subject, sender, recipients, threat plugin, threat detail, action.
                    sw.WriteLine(@"""{0}"",""{8}"",""{1}"",""{7}"",""{2}"",""{3}"",""{4}"",""{9}"",""{5}"",""{6}""",
                        dt.ToString("dd/MM/yyyy"),
                        sPluginName,
                        item.Properties[MEC.ItemSchema.PROPID_ItemSubject],
                        ExtractAddress(sSender),
                        sTxtRecips,
                        sThreat,
                        sActionPerformed,
                        item.Properties[MEC.ItemSchema.PROPID_ItemMessageId],
                        dt.ToString("HH:mm:ss"),
                        sThreatPlugin);

                    sw.Close();
                }
            }
        }
        //-----------------------------------------
        private void AuditDHAction(MEC.Item item, Hashtable infringedRules)
        {
            // Finds the threat with the highest plugin priority, builds a short recipient list and
            // appends one line for the discarded item to the filtering log.
            Trace.WriteLine("AudotDHAction: searching for top threat...", _cat);
            StringReader sr = new StringReader(item.Properties[MEC.ItemSchema.PROPID_ItemThreatReport].ToString());
            ThreatReport threatReport = new ThreatReport();
            threatReport.ReadXml(sr);

            // Only priorities above zero can be picked, so if no plugin scores higher the threat
            // and plugin name stay empty.
            int topPriority = 0;
            string sThreat = String.Empty;
            string topPluginName = String.Empty;
            foreach (ThreatReport.threatRow tRow in threatReport.threat)
            {
                PLUGININFO plugin = (PLUGININFO)_hashPlugins[tRow.threatpluginid];
                // Strictly greater keeps the first row seen among threats of equal top priority.
                if (plugin.iPluginThreatPriority > topPriority)
                {
                    topPriority = plugin.iPluginThreatPriority;
                    sThreat = tRow.threatdetail;
                    topPluginName = plugin.sPluginName;
                }
            }

            Trace.WriteLine("AuditDHAction: preparing recipient lists...", _cat);
            string sTemp = String.Empty;
            // Lower-cased To and Cc are joined with one ';' and a trailing ';' is trimmed before
            // splitting.
            if (item.Properties[MEC.ItemSchema.PROPID_ItemAddrTo] != null)
            {
                sTemp = item.Properties[MEC.ItemSchema.PROPID_ItemAddrTo].ToString().ToLower();
            }
            if (!sTemp.EndsWith(";"))
            {
                sTemp += ";";
            }

            if (item.Properties[MEC.ItemSchema.PROPID_ItemAddrCc] != null)
            {
                sTemp += item.Properties[MEC.ItemSchema.PROPID_ItemAddrCc].ToString().ToLower();
            }
            if (sTemp.EndsWith(";"))
            {
                sTemp = sTemp.TrimEnd(new char[] { ';' });
            }
            string[] sRecips = sTemp.Split(new Char[] { ';' });

            string sText = String.Empty;
            object[,] opScanResults = new object[sRecips.Length, 2];
            int n = 0;
            string sCurAddr;
            foreach (string sAddr in sRecips)
            {
                sCurAddr = ExtractAddress(sAddr);
                opScanResults[n, 0] = sCurAddr;
                opScanResults[n, 1] = IsLocal(sCurAddr);

                //part of audit action logging
                if (n < 20)
                {
                    if (sText.Length > 0)
                    {
                        sText += "; ";
                    }
                    sText += sCurAddr;
                }
                else if (n == 20)
                {
                    sText += "; ...";
                }
                n++;
            }

            //log this
            DoLogPlainText(item
                , _sQDHLogFile
                , "Directory Harvest Protection"
                , sText
                , sThreat
                , topPluginName
                , "Deleted");

            Trace.WriteLine("AuditDHAction: done", _cat);
        }

        public IRemotingHelper GetRemotingHelperInstance()
        {
            // Creates a new activator and helper proxy on every call.
            MEC.RemotingActivator act = new MEC.RemotingActivator();
            return (IRemotingHelper)act.GetObject(typeof(IRemotingHelper));
        }

        private void SetCulture()
        {
            // The installed language is fetched only while no culture is cached; an "en" result
            // leaves ci null, so English installs ask again on each call.
            if (ci == null)
            {
                string sLanguage = GetRemotingHelperInstance().GetInstalledLanguage();

                if (sLanguage.ToLower() != "en")
                {
                    ci = new CultureInfo(sLanguage, false);

                    // Both the formatting culture and the UI culture of the calling thread are
                    // set.
                    Thread.CurrentThread.CurrentCulture = ci;
                    Thread.CurrentThread.CurrentUICulture = ci;
                    Trace.WriteLine(String.Format("Culture setting - {0}", sLanguage), _cat);
                }
                else
                    Trace.WriteLine("Culture english... skipping", _cat);
            }
            else
            {
                // A cached culture is reapplied only when the current thread differs, which can
                // happen when calls come in on different threads.
                if (ci.Name == Thread.CurrentThread.CurrentCulture.Name)
                {
                    Trace.WriteLine("Culture already set... skipping", _cat);
                    return;
                }

                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
                Trace.WriteLine(String.Format("Culture setting cached - {0}", ci.Name), _cat);
            }
        }
    }
}
