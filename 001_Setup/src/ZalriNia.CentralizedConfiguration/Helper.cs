/*
 * Gives one static entry point to the local installation's settings for configuration sync.
 * Product, data and template folders, the install mode and machine-name checks come from a
 * remoting proxy that is fetched once and kept in a static field. Timestamps, synched
 * certificates, the tickets path and the multi-node database name are passed on to
 * ZalriNia.ControlLists.CHelper. Channel factories for the synchronized-configuration service come
 * from one shared MultiNodeChannelFactoryCache, keyed by host, port and client certificate.
 * IsLocalModuleEnabled maps each Module to the sync flag that governs it.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ZalriNia.ControlLists;
using ZalriNia.Logger;
using ZalriNia.Utilities.WCF;
using MEC.Configuration.Base;
using MEC.TicketManager.Base;

namespace ZalriNia.CentralizedConfiguration
{
    public class CHelper
    {
        private static IRemotingHelper _remotingHelper = null;
        private static ITicketManager _tickMgr = null;
        /// <summary>
        /// One cache is shared by every caller in the process, so repeated requests for the same
        /// host, port and certificate reuse an already opened factory.
        /// </summary>
        private static readonly MultiNodeChannelFactoryCache _cache = new MultiNodeChannelFactoryCache();

        public static ChannelFactory<ISynchronizedConfiguration> BuildChannelFactory(string host, int port)
        {
            return _cache.GetChannelFactoryFor(host, port);
        }

        /// <summary>
        /// The node's port text goes through int.Parse, so "8080" becomes 8080, while empty,
        /// non-numeric or out-of-range text throws before any cache lookup.
        /// </summary>
        public static ChannelFactory<ISynchronizedConfiguration> BuildChannelFactory(CentralizationHost node)
        {
            return BuildChannelFactory(node.Server, int.Parse(node.ConfigurationPort));
        }

        public static CentralizationObj GetMasterServer()
        {
            return RemotingHelper.GetCentralizationSettings();
        }

        /// <summary>
        /// Several modules share one flag; for example, Keywords_Header and Keywords_Subject both
        /// return IsKeywordFilteringEnabled. configSync is read only inside a matching case, so a
        /// null configSync throws for a listed module but gives false for any other.
        /// </summary>
        public static bool IsLocalModuleEnabled(ConfigurationSyncObj configSync, Module module)
        {
            switch (module)
            {
                case Module.GlobalWhitelist:
                    return configSync.IsGlobalWLEnabled;
                case Module.GlobalBlacklist:
                    return configSync.IsGlobalBLEnabled;
                case Module.AutoWhitelist:
                    return configSync.IsAutoWhitelistEnabled;
                case Module.BECWhitelist:
                case Module.BECBlacklist:
                    return configSync.IsPersonalWLBLEnabled;
                case Module.Keywords_Subject:
                case Module.Keywords_HTMLBody:
                case Module.Keywords_TextBody:
                case Module.Keywords_Header:
                case Module.Keywords_BodyAuto:
                    return configSync.IsKeywordFilteringEnabled;
                case Module.Attachment_Extension:
                case Module.Attachment:
                case Module.Attachment_Type:
                    return configSync.IsAttachmentFilteringEnabled;
                case Module.Decompression_Optimization:
                case Module.Decompression_Compression:
                    return configSync.IsDecompressionEnabled;
                case Module.Advanced_EncodingExploits:
                case Module.Advanced_NewlineFlooding:
                    return configSync.IsAdvancedFilteringEnabled;
                case Module.Template_Misc:
                    return configSync.IsTemplatesEnabled;
                case Module.BodyModifierTag:
                case Module.BodyModifierTag_Text:
                case Module.BodyModifier_Simple:
                case Module.BodyModifier_Middle:
                    return configSync.IsGeneralSettingsEnabled;
                case Module.LocalDomains:
                    return configSync.IsLocalDomainsEnabled;
                case Module.PerimeterSmtpServers:
                    return configSync.IsPerimeterSmtpServersEnabled;
                // The SMTP authentication, fake delivery and tarpitting modules share the advanced
                // email security flag with the IP reputation lists further down.
                case Module.SMTPAuthenticationAttempts:
                case Module.FakeEmailDelivery:
                case Module.NetworkTarpitting:
                    return configSync.IsAdvancedEmailSecuritySettingsEnabled;
                case Module.AccessControl:
                    return configSync.IsAccessControlEnabled;
                case Module.AvailableAVEngines:
                case Module.SelectedAVEngines:
                case Module.AvScanningConfiguration:
                    return configSync.IsAvConfigurationEnabled;
                case Module.IPReputation_LocalWhitelist:
                case Module.IPReputation_LocalBlacklist:
                case Module.IPReputation_Wl_Bl_Settings:
                    return configSync.IsAdvancedEmailSecuritySettingsEnabled;
                // Any module without a case here counts as disabled.
                default:
                    return false;
            }
        }

        /// <summary>
        /// The proxy is created on first access through MEC.RemotingActivator and reused after
        /// that. Every folder, install-type and machine-comparison call in this class goes through
        /// this one proxy.
        /// </summary>
        private static IRemotingHelper RemotingHelper
        {
            get
            {
                if (_remotingHelper != null)
                    return _remotingHelper;

                // For our scenario we only connect to Multinode using the remoting
                // protocol.
                MEC.RemotingActivator ra = new MEC.RemotingActivator();
                _remotingHelper = (IRemotingHelper)ra.GetObject(typeof(IRemotingHelper));

                return _remotingHelper;
            }
        }

        public static string GetControlListDBPath()
        {
            // For example, a product folder of C:\Prod gives C:\Prod\Data.
            return System.IO.Path.Combine(RemotingHelper.MEProductFolder, "Data");
        }

        public static string GetConfigDBPath()
        {
            return RemotingHelper.MEProductFolder;
        }

        public static string GetAvapicfgDBPath()
        {
            // The trailing backslash in the literal makes the result end with a separator, so
            // C:\Prod gives C:\Prod\Data\.
            return Path.Combine(RemotingHelper.GetProductFolder(), @"Data\");
        }

        public static string GetTemplatesPath()
        {
            return Path.Combine(RemotingHelper.GetSuiteFolder(), @"Templates\");
        }

        public static string GetTicketManagerPath()
        {
            return ZalriNia.ControlLists.CHelper.GetTicketsPath(); // not the whole path lowercased: another folder off Windows
        }

        public static string GetAntispamConfigPath()
        {
            // Lowercases the antispam data path and removes every occurrence of "data" in it. For
            // example, C:\P\AntiSpam\Data becomes c:\p\antispam\.
            return RemotingHelper.GetAntispamDataPath().ToLowerInvariant().Replace("data", string.Empty);
        }
        public static string GetAccessControlPath()
        {
            // Every "antispam" in the lowercased path becomes "attendant" and then "data" is
            // appended. For example, C:\P\AntiSpam\ becomes c:\p\attendant\data. The result is
            // always lowercase.
            string path = RemotingHelper.GetAntispamDataPath();
            path = path.ToLowerInvariant().Replace("antispam", "attendant");
            return System.IO.Path.Combine(path, "data");
        }

        private static ITicketManager TicketManager
        {
            get
            {
                if (_tickMgr == null)
                {
                    MEC.RemotingActivator ra = new MEC.RemotingActivator();
                    _tickMgr = (ITicketManager)ra.GetObject(typeof(ITicketManager));
                }
                return _tickMgr;
            }
        }

        /// <summary>
        /// Both arguments are lowercased first, so a null argument throws. A case-insensitive match
        /// returns true without any remote call; otherwise the lowercased names go to the remoting
        /// proxy for comparison.
        /// </summary>
        public static bool IsServerNameEqualToMachineName(string valueA, string valueB)
        {
            valueA = valueA.ToLowerInvariant();
            valueB = valueB.ToLowerInvariant();

            if (valueA.Equals(valueB))
            {
                return true;
            }


            return RemotingHelper.IsMachinesTheSame(valueA, valueB);
        }

        public static bool IsSMTPMode()
        {
            return RemotingHelper.GetInstallTypeEnum() == InstallType.SMTP;
        }

        /// <summary>
        /// Wraps the single certificate in a one-element list and hands it to the list overload.
        /// </summary>
        public static bool SetSynchedCertificates(string cert)
        {
            List<string> certs = new List<string>();
            certs.Add(cert);
            return SetSynchedCertificates(certs);
        }

        public static bool SetSynchedCertificates(List<string> certs)
        {
            // The ticket manager keeps no list of synched certificates: the Tickets folder's Synched.txt does.
            return ZalriNia.ControlLists.CHelper.SetSynchedCertificates(certs);
        }

        // The module timestamps and the transfers database are the control lists' (ZalriNia.ControlLists.CHelper).
        public const string MultiNodeDBName = ZalriNia.ControlLists.CHelper.MultiNodeDBName;

        public static string GetControlListsPath()
        {
            return ZalriNia.ControlLists.CHelper.GetControlListsPath();
        }

        public static DateTime GetCurrentTimeStamp(Module module)
        {
            return ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(module);
        }

        public static TimeStampState GetTimeStampState(Module module, DateTime timeStamp)
        {
            return ZalriNia.ControlLists.CHelper.GetTimeStampState(module, timeStamp);
        }

        public static bool UpdateLocalTimestamp(Module module, DateTime timeStamp)
        {
            return ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(module, timeStamp);
        }
    }
}
