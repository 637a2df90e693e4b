/*
 * Moves items from the local quarantine to the central quarantine host while centralization is
 * enabled. The constructor starts a timer whose handler stops it, runs CheckForResubmission and
 * starts it again, so timer runs never overlap. The plugin can also start CheckForResubmission on
 * its own thread, and the volatile flag makes a second run that finds it set return at once. For
 * an Email item type, items are drained from QuarantineStoreServices; otherwise the local IQuar
 * database is paged through a snapshot. Each item goes through Plugin.IsSavedOnHost and is deleted
 * locally only after the host accepts it.
 */
using ContentSecurity.ML.Quar;
using ContentSecurity.ML.Quar.Base;
using ContentSecurity.ML.QSS;
using ZalriNia.Utilities;
using ZalriNia.Utilities.WCF;
using MEC;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using MEC.QAS;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;

namespace Quar.QA
{
    public class HostResubmission
    {
        /// <summary>
        /// Trace category shared by every message this class writes.
        /// </summary>
        private static string _cat = "QuarQA";
        
        /// <summary>
        /// Supplies the centralization settings, the local-machine check and the host submission
        /// that each pass relies on.
        /// </summary>
        public IQuarantineHostClient Plugin { get; set; }
        
        /// <summary>
        /// Set for the length of one CheckForResubmission run and cleared in its finally. Runs from
        /// the timer and from threads the plugin starts read it to avoid working on the same items
        /// twice.
        /// </summary>
        private volatile bool isInResubmission = false;
        
        public HostResubmission(IQuarantineHostClient plugin)
        {
            Plugin = plugin;
            
            // A missing QASubmissionMinutes setting gives a one-hour interval. A set value is read
            // as minutes, so "15" becomes TimeSpan(0,0,15,0,0), which is 900000 ms. A non-numeric
            // value makes int.Parse throw out of the constructor.
            var resubmissionTimeMinutes = System.Configuration.ConfigurationManager.AppSettings["QASubmissionMinutes"];
            System.Timers.Timer resubmissionTimer;
            
            if (resubmissionTimeMinutes == null)
                resubmissionTimer = new System.Timers.Timer(new TimeSpan(0, 1, 0, 0, 0).TotalMilliseconds);
            else
                resubmissionTimer = new System.Timers.Timer(new TimeSpan(0, 0, int.Parse(resubmissionTimeMinutes), 0, 0).TotalMilliseconds);

            // The handler stops and restarts the timer itself, so each interval is counted from
            // the end of the previous pass.
            resubmissionTimer.Elapsed += resubmissionTimer_Elapsed;
            resubmissionTimer.Start();
        }

        /// <summary>
        /// The timer is stopped before the pass and started again in finally. This keeps passes
        /// from overlapping and restarts the timer even if the pass throws.
        /// </summary>
        private void resubmissionTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ((System.Timers.Timer)sender).Stop();

            try
            {
                this.CheckForResubmission();
            }
            finally
            {
                ((System.Timers.Timer)sender).Start();
            }
        }

        /// <summary>
        /// Returns early when another pass is already running. It does nothing unless
        /// centralization is enabled and the remote server is a different machine. Every exit,
        /// early returns included, goes through the finally that clears isInResubmission.
        /// </summary>
        public void CheckForResubmission()
        {
            if (isInResubmission)
            {
                Trace.WriteLine("Already in Resubmission... skipping", _cat);

                return;
            }

            isInResubmission = true;
            
            try
            {
                // With centralization disabled, nothing is transferred and the method goes
                // straight to the finally.
                if(Plugin.CentralizationSettings.QuarantineSettings.Status == CentralizationStatus.CENTRALIZATION_STATUS_ENABLED)
                {
                    Trace.WriteLine("Checking if in need of transferring local quarantine...", _cat);

                    // IsLocalMachine resolves the configured server name. If any of its addresses
                    // is loopback or belongs to this machine, the pass is skipped instead of
                    // sending items to itself and then deleting them.
                    if (Plugin.IsLocalMachine(Plugin.CentralizationSettings.QuarantineSettings.RemoteServer))
                    {
                        Trace.WriteLine("Warning: The master is this very own server! Resubmission aborted!", _cat);

                        return;
                    }

                    var activator = new MEC.RemotingActivator();
                    if (Plugin.QuarantineItemType == ItemType.Email)
                    {
                        // the malware store: each item goes to the host from its mail and properties, as the plugin sends it
                        var store = ((QuarantineStoreServices)activator.GetObject(typeof(QuarantineStoreServices))).getQuarManageItem();
                        // Items are sent one at a time. A later item is attempted only after the
                        // previous one was accepted by the host.
                        foreach (string itemId in store.getItemIds())
                        {
                            Hashtable props = null;
                            // The property table is filled by reference, and IsSavedOnHost builds
                            // the host item from it together with the item file.
                            store.getItemProps(itemId, ref props);
                            // isFromResubmission keeps IsSavedOnHost from starting another
                            // resubmission thread from inside a pass.
                            if (!Plugin.IsSavedOnHost(store.getItemFile(itemId), props, isFromResubmission: true))
                            {
                                Trace.WriteLine("Error: Item not saved on host.", _cat);
                                // The first rejected item ends the pass. It and the rest stay in
                                // the local store for the next timer run.
                                break;
                            }
                            Trace.WriteLine("Item saved on host. Deleting locally...", _cat);
                            // The delete result is only traced. A failed delete leaves the item
                            // both on the host and locally.
                            Trace.WriteLine(store.deleteQuarItem(itemId) == QSSRESULT.RESULT_SUCCESS ? "Item saved on host. Deleting locally...ok"
                                : "Error: Item saved on host. Deleting locally failed! Check the quarantine logs.", _cat);
                        }
                        // The email path ends here; the snapshot path below is only used for other
                        // item types.
                        return;
                    }
                    var quar = (IQuar)activator.GetObject(typeof(IQuar));
                    
                    // Controls the paging loop. It is cleared when the snapshot is missing or
                    // empty, when the host rejects an item, and when a page throws.
                    bool canResume = true;

                    Trace.WriteLine("Get quar snapshot...", _cat);
                    IQuarSnapshot snapshot = null;

                    // A default FilterDefinitionXML, serialized, is the filter passed to the
                    // snapshot query.
                    string filterDefXML = ContentSecurity.ML.Quar.Base.FilterDefinitionXML.Serialize(new ContentSecurity.ML.Quar.Base.FilterDefinitionXML());
                    var filterManager = new MEC.ML.QuarFilterManager.FilterManager();
                    try
                    {
                        snapshot = filterManager.GetSnapshotWithXML(filterDefXML, 100);
                    }
                    catch (ESE.JetException jetEx)
                    {
                        // A JetException with this error code is treated as an empty quarantine.
                        // Any other Jet error is rethrown to the outer catch, which traces it and
                        // ends the pass.
                        if(jetEx.ErrorCode == -1603)
                        {
                            //No rows in quarantine
                            Trace.WriteLine("Number of pages are 0", _cat);
                            canResume = false;
                        }
                        else
                        {
                            throw;
                        }
                    }
                    
                    // A null or empty snapshot leaves canResume false, so the loop below never
                    // runs and only disposal remains.
                    if (snapshot == null)
                    {
                        Trace.WriteLine("ERROR: Failed to get snapshot", _cat);
                        canResume = false;
                    }
                    else if (snapshot.TotalItems == 0)
                    {
                        Trace.WriteLine("Number of pages are 0", _cat);
                        canResume = false;
                    }

                    Trace.WriteLine("Get quar snapshot...ok", _cat);

                    // Pages are requested from 1 upward until a null or empty page, a rejected
                    // item or an exception stops the loop.
                    int page = 1;
                    while (canResume)
                    {
                        var pageResult = snapshot.GetPage(page);

                        try
                        {
                            if (pageResult == null || pageResult.Count() == 0)
                                break;
                            
                            foreach (var qRecord in pageResult)
                            {
                                // Defaults for fields the record leaves null: empty strings, the
                                // current time for the received date, and 0 for the module.
                                String msgID = string.Empty;
                                QuarantineEmailAddress sender = new QuarantineEmailAddress();
                                List<QuarantineEmailAddress> recipients = new List<QuarantineEmailAddress>();

                                String subject = string.Empty;
                                String id = string.Empty;
                                DateTime recieved = DateTime.Now;
                                int module = 0;
                                String host = string.Empty;
                                
                                // 最外面一層
                                if (qRecord.MsgID != null)
                                {
                                    msgID = qRecord.MsgID;
                                }
                                if (qRecord.Received != null)
                                {
                                    DateTime dt = qRecord.Received;
                                    recieved = qRecord.Received;
                                }
                                if (qRecord.ID != null)
                                {
                                    id = qRecord.ID;
                                }

                                // 分離成不同變數
                                if (qRecord.Sender != null)
                                {
                                    sender.Address = qRecord.Sender;

                                    sender.Type = AddressType.ADDRESS_TYPE_SENDER;
                                }

                                if (qRecord.Subject != null)
                                {
                                    // Angle brackets are removed from the subject, so "<Hi>" is
                                    // sent as "Hi".
                                    subject = qRecord.Subject.ToString().Replace("<", "").Replace(">", "");
                                }

                                if (qRecord.Module != null)
                                {
                                    module = qRecord.Module;
                                }

                                // ServerName is the machine name as returned. QuarantineAction
                                // sends it upper-cased for items it submits itself.
                                host = System.Environment.MachineName;

                                var itemToQuarantine = new QuarantineItem();
                                #region Memory optimization

                                Stream fStream = null;
                                // The item content is filled by reference. The using below
                                // disposes it after the host call, whether or not that call
                                // succeeds.
                                quar.GetItemData(qRecord.ID, ref fStream);
                                
                                using (fStream)
                                {
                                    itemToQuarantine.MessageId = msgID;
                                    itemToQuarantine.Sender = sender;
                                    itemToQuarantine.Subject = subject;
                                    // A record ID that is not a GUID makes Guid.Parse throw. The
                                    // page catch then ends the pass.
                                    itemToQuarantine.Id = Guid.Parse(id);
                                    itemToQuarantine.Direction = SCANDIRECTION.SCANDIRECTION_INBOUND;
                                    itemToQuarantine.DeliveryTime = recieved;
                                    itemToQuarantine.ScanTime = itemToQuarantine.DeliveryTime;
                                    itemToQuarantine.ScanResult = 0;
                                    itemToQuarantine.Size = 0;
                                    itemToQuarantine.SourceClassId = module;
                                    itemToQuarantine.SourceId = itemToQuarantine.SourceClassId;
                                    itemToQuarantine.Content = fStream;
                                    itemToQuarantine.Type = ItemType.ITEM_TYPE_UNKNOWN;
                                    itemToQuarantine.MultiPartType = 0;
                                    itemToQuarantine.PartCount = 0;
                                    itemToQuarantine.ServerName = host;
                                    itemToQuarantine.ThreatsPlugin = itemToQuarantine.SourceId;
                                    itemToQuarantine.ThreatsDetail = qRecord.ThreatReport;

                                    // 收件人
                                    string[] receivers = qRecord.Recipients.Split(';');

                                    foreach (string recipient in receivers)
                                    {
                                        QuarantineEmailAddress quarantineRecipient = new QuarantineEmailAddress();

                                        quarantineRecipient.Type = AddressType.ADDRESS_TYPE_RECIPIENT;
                                        quarantineRecipient.Address = recipient;

                                        itemToQuarantine.Recipients.Add(quarantineRecipient);
                                    }
                                #endregion

                                    if (Plugin.IsSavedOnHost(prePopulatedQuarItem: itemToQuarantine, isFromResubmission: true))
                                    {
                                        Trace.WriteLine("Item saved on host. Deleting locally...", _cat);
                                        
                                        // The local copy is deleted once per affected user. When
                                        // no users are listed, it is deleted once with a null
                                        // user.
                                        var affectedRecipients = quar.GetQuarItemUsers(id);

                                        if (affectedRecipients == null || affectedRecipients.Length == 0)
                                        {
                                            var success = quar.DeleteQuarItem(id, null);
                                            if (!success)
                                            {
                                                Trace.WriteLine("Error: Item saved on host. Deleting locally failed! Check the quarantine logs.", _cat);
                                            }
                                            else
                                                Trace.WriteLine("Item saved on host. Deleting locally...ok", _cat);
                                        }
                                        else
                                        {
                                            foreach (var affectedRecp in affectedRecipients)
                                            {
                                                var success = quar.DeleteQuarItem(id, affectedRecp);
                                                if (!success)
                                                {
                                                    Trace.WriteLine("Error: Item saved on host. Deleting locally failed! Check the quarantine logs.", _cat);
                                                }
                                                else
                                                    Trace.WriteLine("Item saved on host. Deleting locally...ok", _cat);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Trace.WriteLine("Error: Item not saved on host.", _cat);

                                        // Only the flag is cleared here. The remaining records of
                                        // this page are still attempted, and the loop stops after
                                        // the page.
                                        canResume = false;
                                    }
                                }

                                System.GC.Collect();
                            }

                            if (!canResume)
                                break;
                        }
                        catch (Exception ex)
                        {
                            // Any exception while building or sending a record ends the whole
                            // pass, not just the current page.
                            Trace.WriteLine("Error: while parsing the items: " + ex.ToString(), _cat);
                            
                            canResume = false;

                            break;
                        }

                        page++;
                    }
                    
                    // Only a snapshot of the concrete QuarSnapshot type is disposed. A null
                    // snapshot makes the as-cast null, so the test is false.
                    if (snapshot as ContentSecurity.ML.Quar.QuarSnapshot is System.IDisposable)
                    {
                        Trace.WriteLine("Disposing snapshot ...", _cat);
                        (snapshot as ContentSecurity.ML.Quar.QuarSnapshot).Dispose();
                    }
                    Trace.WriteLine("Checking if in need of transferring local quarantine...ok", _cat);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are traced and not rethrown, so timer threads and plugin-started
                // threads never see them.
                Trace.WriteLine("Error: CheckForResubmission() - " + ex.ToString(), _cat);
            }
            finally
            {
                //Done
                isInResubmission = false;
            }
        }
    }
}
