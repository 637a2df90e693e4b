/*
 * Chooses, per module, whether callers get a local database handler or a multi-node one. The
 * constructor fixes the setup type once, resolving AutoDetect through CHelper.IsMultiNodeSetup.
 * Most getters return the multi-node handler only when the setup is not LocalNode and CHelper
 * reports that module as locally enabled; otherwise they return the local handler. The perimeter
 * SMTP and SMTP user getters check only the setup type. Every call creates a new handler, and the
 * declared return type is the local handler's type, so callers use either variant the same way.
 */
using ZalriNia.ControlLists.AntiVirus.VirusScan;
using ZalriNia.ControlLists.AntiVirus.VirusScanList;
using ZalriNia.ControlLists.AdvancedEmailSecurity.EmailExploit;
using ZalriNia.ControlLists.AdvancedEmailSecurity.Trojan;
using ZalriNia.ControlLists.AWL;
using ZalriNia.ControlLists.ContentFiltering.AdvancedFiltering;
using ZalriNia.ControlLists.ContentFiltering.AttachmentFiltering;
using ZalriNia.ControlLists.ContentFiltering.ContentChecking;
using ZalriNia.ControlLists.ContentFiltering.DecompressionEngine;
using ZalriNia.ControlLists.GBL;
using ZalriNia.ControlLists.GeneralSettings.Antispam;
using ZalriNia.ControlLists.GeneralSettings.AccessControl;
using ZalriNia.ControlLists.GeneralSettings.Autoupdate;
using ZalriNia.ControlLists.GeneralSettings.PluginGroup;
using ZalriNia.ControlLists.GeneralSettings.Settings;
using ZalriNia.ControlLists.GWL;
using ZalriNia.ControlLists.HtmlSanitizer;
using ZalriNia.ControlLists.LocalDomain;
using ZalriNia.ControlLists.PerimeterSmtp;
using ZalriNia.ControlLists.Personal.Blacklist;
using ZalriNia.ControlLists.Personal.Whitelist;
using ZalriNia.ControlLists.SmtpUser;
using MEC.Configuration.Base;

namespace ZalriNia.ControlLists
{
    public class CDBFactory
    {
        /// <summary>
        /// After construction this holds the resolved setup, never AutoDetect.
        /// </summary>
        SetupType _setup;
        /// <summary>
        /// An explicit setup skips detection; AutoDetect asks CHelper only here, so this instance
        /// does not see a later change in the node layout.
        /// </summary>
        public CDBFactory(SetupType setup = SetupType.AutoDetect)
        {
            if (setup == SetupType.AutoDetect)
            {
                if (CHelper.IsMultiNodeSetup())
                {
                    _setup = SetupType.MultiNode;
                }
                else
                {
                    _setup = SetupType.LocalNode;
                }
            }
            else
            {
                _setup = setup;
            }
        }

        /// <summary>
        /// Example: MultiNode with GlobalWhitelist locally enabled gives CGWL_Multi_DBHandler;
        /// LocalNode, or MultiNode with the module disabled, gives CGWL_DBHandler.
        /// </summary>
        public CGWL_DBHandler GetGlobalWhitelistDB()
        {
            // Unlike the setup, the module state is read on each call, and short-circuit
            // evaluation skips that query entirely for LocalNode.
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.GlobalWhitelist) == false))
            {
                return new CGWL_DBHandler();
            }
            else
            {
                return new CGWL_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.GlobalBlacklist; MultiNode with that module disabled falls
        /// back to CGBL_DBHandler.
        /// </summary>
        public CGBL_DBHandler GetGlobalBlacklistDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.GlobalBlacklist) == false))
            {
                return new CGBL_DBHandler();
            }
            else
            {
                return new CGBL_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.AutoWhitelist.
        /// </summary>
        public CAWL_DBHandler GetAutoWhitelistDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.AutoWhitelist) == false))
            {
                return new CAWL_DBHandler();
            }
            else
            {
                return new CAWL_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.PersonalWhitelist; only MultiNode plus a locally enabled
        /// module gives CPWL_Multi_DBHandler.
        /// </summary>
        public CPWL_DBHandler GetPersonalWhitelistDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.PersonalWhitelist) == false))
            {
                return new CPWL_DBHandler();
            }
            else
            {
                return new CPWL_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.PersonalBlacklist.
        /// </summary>
        public CPBL_DBHandler GetPersonalBlacklistDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.PersonalBlacklist) == false))
            {
                return new CPBL_DBHandler();
            }
            else
            {
                return new CPBL_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Keyword filtering is governed by Module.ContentChecking, so enabling or disabling that
        /// module switches this handler.
        /// </summary>
        public CContCheck_DBHandler GetKeywordFilteringDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.ContentChecking) == false))
            {
                return new CContCheck_DBHandler();
            }
            else
            {
                return new CContCheck_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.AttachmentFiltering; the multi-node class here is
        /// CAttachFltr_Mulit_DBHandler.
        /// </summary>
        public CAttachFltr_DBHandler GetAttachmentFilteringDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.AttachmentFiltering) == false))
            {
                return new CAttachFltr_DBHandler();
            }
            else
            {
                return new CAttachFltr_Mulit_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.DecompressionEngine.
        /// </summary>
        public CDecEng_DBHandler GetDecompressionEngineDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.DecompressionEngine) == false))
            {
                return new CDecEng_DBHandler();
            }
            else
            {
                return new CDecEng_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.AdvancedFiltering.
        /// </summary>
        public CAdvFltr_DBHandler GetAdvancedFilteringDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.AdvancedFiltering) == false))
            {
                return new CAdvFltr_DBHandler();
            }
            else
            {
                return new CAdvFltr_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.HtmlSanitizer.
        /// </summary>
        public CHtmlSanitizer_DBHandler GetHtmlSanitizerDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.HtmlSanitizer) == false))
            {
                return new CHtmlSanitizer_DBHandler();
            }
            else
            {
                return new CHtmlSanitizer_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.LocalDomain.
        /// </summary>
        public CLclDom_DBHandler GetLocalDomainDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.LocalDomain) == false))
            {
                return new CLclDom_DBHandler();
            }
            else
            {
                return new CLclDom_Multi_DBHandler();
            }
        }

        /// <summary>
        /// No module check: any setup other than LocalNode gets CPerSmtp_Multi_DBHandler, whatever
        /// CHelper reports for modules.
        /// </summary>
        public CPerSmtp_DBHandler GetPerimeterSmtpServerDB()
        {
            if (_setup == SetupType.LocalNode)
            {
                return new CPerSmtp_DBHandler();
            }
            else
            {
                return new CPerSmtp_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Like the perimeter SMTP getter, this depends on the setup type alone.
        /// </summary>
        public CSmtpUser_DBHandler GetSmtpUserDB()
        {
            if (_setup == SetupType.LocalNode)
            {
                return new CSmtpUser_DBHandler();
            }
            else
            {
                return new CSmtpUser_Multi_DBHandler();
            }
        }

        /// <summary>
        /// General settings are governed by Module.Settings.
        /// </summary>
        public CGenSet_DBHandler GetGeneralSettingsDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.Settings) == false))
            {
                return new CGenSet_DBHandler();
            }
            else
            {
                return new CGenSet_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.Autoupdate.
        /// </summary>
        public CAutSet_DBHandler GetAutoupdateDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.Autoupdate) == false))
            {
                return new CAutSet_DBHandler();
            }
            else
            {
                return new CAutSet_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.PluginGroup.
        /// </summary>
        public CPluSet_DBHandler GetPluginGroupDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.PluginGroup) == false))
            {
                return new CPluSet_DBHandler();
            }
            else
            {
                return new CPluSet_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.Antispam.
        /// </summary>
        public CAntSet_DBHandler GetAntispamDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.Antispam) == false))
            {
                return new CAntSet_DBHandler();
            }
            else
            {
                return new CAntSet_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.AccessControl.
        /// </summary>
        public CAccSet_DBHandler GetAccessControlDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.AccessControl) == false))
            {
                return new CAccSet_DBHandler();
            }
            else
            {
                return new CAccSet_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.VirusScanList, which is checked separately from
        /// Module.VirusScan below.
        /// </summary>
        public CVSL_DBHandler GetVirusScanListDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.VirusScanList) == false))
            {
                return new CVSL_DBHandler();
            }
            else
            {
                return new CVSL_Multi_DBHandler();
            }
        }
        /// <summary>
        /// Same rule keyed on Module.VirusScan.
        /// </summary>
        public CVS_DBHandler GetVirusScanDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.VirusScan) == false))
            {
                return new CVS_DBHandler();
            }
            else
            {
                return new CVS_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Same rule keyed on Module.Trojan.
        /// </summary>
        public CTR_DBHandler GetTrojanDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.Trojan) == false))
            {
                return new CTR_DBHandler();
            }
            else
            {
                return new CTR_Multi_DBHandler();
            }
        }

        /// <summary>
        /// Email exploit handling is governed by Module.Exploit.
        /// </summary>
        public CEE_DBHandler GetEmailExploitDB()
        {
            if (_setup == SetupType.LocalNode || (CHelper.IsLocalModuleEnabled(Module.Exploit) == false))
            {
                return new CEE_DBHandler();
            }
            else
            {
                return new CEE_Multi_DBHandler();
            }
        }
    }
}
