/*
 * Fills a caller-supplied dictionary, keyed by Module, with one MultiNodeTransferHandler per
 * configuration area. Each handler is built from seven delegates in a fixed order: a setter that
 * copies an input object onto a contract, then add-to-master, add-to-slave, delete-from-master,
 * delete-from-slave, update-to-master and update-to-slave calls on a configuration object. Areas
 * that lack an operation pass null in that slot. SetupHandlers is the single entry point and calls
 * one private Register method per area. No state is kept here; the dictionary the caller passes in
 * is the only thing written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MEC.Configuration.Base;
using MEC.Configuration.Base.GeneralSettings;

namespace ZalriNia.CentralizedConfiguration
{
    /// <summary>
    /// Stateless helper, so SetupHandlers can run any number of times against the same or different
    /// dictionaries.
    /// </summary>
    internal static class TransferHandlerCoreRegistrationHelper
    {
        /// <summary>
        /// Writes 14 entries, each under a distinct Module key, so the call order below does not
        /// change the final contents. Entries the caller already holds under other keys are left in
        /// place.
        /// </summary>
        internal static void SetupHandlers(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            // Checked up front because every Register method writes through the indexer and would
            // fail on the first write.
            if (transferHandlers == null)
            {
                throw new ArgumentNullException("transferHandlers");
            }

            // Each Register method assigns through the indexer rather than calling Add, so an
            // existing handler for the same Module is replaced instead of raising a duplicate-key
            // exception.
            RegisterAutoWhiteList(transferHandlers);
            RegisterGlobalBlacklist(transferHandlers);
            RegisterGlobalWhiteList(transferHandlers);
            RegisterPersonalWhitelist(transferHandlers);
            RegisterPersonalBlacklist(transferHandlers);
            RegisterTemplateManager(transferHandlers);
            RegisterGeneralSettings(transferHandlers);
            RegisterAutoupdate(transferHandlers);
            RegisterPluginGroup(transferHandlers);
            RegisterAntispam(transferHandlers);
            RegisterLocalDomain(transferHandlers);
            RegisterAccessControl(transferHandlers);
            RegisterPerimeterSMTPServer(transferHandlers);
            RegisterHtmlSanitizer(transferHandlers);
        }

        /// <summary>
        /// Access control supports all six master and slave operations, and its input is a whole
        /// List of User.
        /// </summary>
        private static void RegisterAccessControl(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            // The first type argument is the input type the setter receives, and the second is the
            // contract type every delegate works on. The setter stores the list reference on the
            // contract as is.
            transferHandlers[Module.AccessControl] = new MultiNodeTransferHandler<List<User>, AccessControlContract>
                (
                    (contract, list) => contract.UsersList = list,
                    (configuration, contract) => configuration.AddToMasterAccessControlRule(contract),
                    (configuration, contract) => configuration.AddToSlaveAccessControlRule(contract),
                    (configuration, contract) => configuration.DeleteFromMasterAccessControlRule(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveAccessControlRule(contract),
                    (configuration, contract) => configuration.UpdateToMasterAccessControlRule(contract),
                    (configuration, contract) => configuration.UpdateToSlaveAccessControlRule(contract)
                );
        }

        /// <summary>
        /// Local domains take part in add and delete only.
        /// </summary>
        private static void RegisterLocalDomain(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            // The two trailing nulls fill the update-to-master and update-to-slave slots, so this
            // handler has no update delegates.
            transferHandlers[Module.LocalDomains] = new MultiNodeTransferHandler<List<MELocalDomain>, LDContract>
                (
                    (contract, list) => contract.LocalDomains = list,
                    (configuration, contract) => configuration.AddToMasterLocalDomainRule(contract),
                    (configuration, contract) => configuration.AddToSlaveLocalDomainRule(contract),
                    (configuration, contract) => configuration.DeleteFromMasterLocalDomainRule(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveLocalDomainRule(contract),
                    null,
                    null
                );
        }

        /// <summary>
        /// Antispam settings are a single object, so only the update pair is given. The four add
        /// and delete slots are null.
        /// </summary>
        private static void RegisterAntispam(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            // The setter's parameter named list holds one Antispam object, which is assigned whole
            // to the contract.
            transferHandlers[Module.Antispam] = new MultiNodeTransferHandler<Antispam, AntispamContract>
                (
                    (contract, list) => contract.Antispam = list,
                    null,
                    null,
                    null,
                    null,
                    (configuration, contract) => configuration.UpdateToMasterAntispamRule(contract),
                    (configuration, contract) => configuration.UpdateToSlaveAntispamRule(contract)
                );
        }

        /// <summary>
        /// Same update-only shape as antispam. A whole PluginGroup is assigned to the contract, and
        /// the add and delete slots are null.
        /// </summary>
        private static void RegisterPluginGroup(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.Plugins] = new MultiNodeTransferHandler<PluginGroup, PluginGroupContract>
                (
                    (contract, list) => contract.PluginGroup = list,
                    null,
                    null,
                    null,
                    null,
                    (configuration, contract) => configuration.UpdateToMasterPluginGroupRule(contract),
                    (configuration, contract) => configuration.UpdateToSlavePluginGroupRule(contract)
                );
        }

        /// <summary>
        /// Update-only, like antispam and plugins. The Autoupdate object is stored on the contract
        /// without change.
        /// </summary>
        private static void RegisterAutoupdate(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.Autoupdate] = new MultiNodeTransferHandler<Autoupdate, AutoupdateContract>
                (
                    (contract, list) => contract.Autoupdate = list,
                    null,
                    null,
                    null,
                    null,
                    (configuration, contract) => configuration.UpdateToMasterAutoupdateRule(contract),
                    (configuration, contract) => configuration.UpdateToSlaveAutoupdateRule(contract)
                );
        }

        /// <summary>
        /// General settings are the only single-object area here that supplies all six master and
        /// slave delegates, not just the update pair.
        /// </summary>
        private static void RegisterGeneralSettings(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.GeneralSettings] = new MultiNodeTransferHandler<GeneralSettingsSync, GeneralSettingsSyncContract>
                (
                    (contract, list) => contract.GeneralSettingsSync = list,
                    (configuration, contract) => configuration.AddToMasterGeneralSettingsRule(contract),
                    (configuration, contract) => configuration.AddToSlaveGeneralSettingsRule(contract),
                    (configuration, contract) => configuration.DeleteFromMasterGeneralSettingsRule(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveGeneralSettingsRule(contract),
                    (configuration, contract) => configuration.UpdateToMasterGeneralSettingsRule(contract),
                    (configuration, contract) => configuration.UpdateToSlaveGeneralSettingsRule(contract)
                );
        }

        /// <summary>
        /// Templates support only add-to-master and add-to-slave. The four remaining slots are
        /// null.
        /// </summary>
        private static void RegisterTemplateManager(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            // The input is a TemplateName, so the setter takes just its Name and builds the rest
            // of the contract itself.
            transferHandlers[Module.TemplateManager] = new MultiNodeTransferHandler<TemplateName, TEMContract>
                (
                    (contract, templateName) =>
                    {
                        // Only the name crosses over from the input object, and any other members
                        // of TemplateName are not copied.
                        contract.TemplateName = templateName.Name;
                        // Template always starts as a new, empty MemoryStream, so the contract
                        // does not yet carry template content when the add delegates receive it.
                        contract.Template = new MemoryStream();
                    },
                    (configuration, contract) => configuration.AddToMasterTemplateManager(contract),
                    (configuration, contract) => configuration.AddToSlaveTemplateManager(contract),
                    null,
                    null,
                    null,
                    null
                );
        }

        /// <summary>
        /// Here input and contract share one type, PBContract. The setter copies two chosen
        /// properties from the incoming object into the target contract.
        /// </summary>
        private static void RegisterPersonalBlacklist(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            // All six master and slave operations are supplied for personal blacklists.
            transferHandlers[Module.PersonalBlacklist] = new MultiNodeTransferHandler<PBContract, PBContract>
                (
                    (contract, inputObj) =>
                    {
                        // Only the list and its enabled flag are copied. Every other property on
                        // the target contract keeps its current value.
                        contract.AllPersonalBlacklist = inputObj.AllPersonalBlacklist;
                        contract.IsPersonalBlacklistEnabled = inputObj.IsPersonalBlacklistEnabled;
                    },
                    (configuration, contract) => configuration.AddToMasterPersonalBlacklist(contract),
                    (configuration, contract) => configuration.AddToSlavePersonalBlacklist(contract),
                    (configuration, contract) => configuration.DeleteFromMasterPersonalBlacklist(contract),
                    (configuration, contract) => configuration.DeleteFromSlavePersonalBlacklist(contract),
                    (configuration, contract) => configuration.UpdateToMasterPersonalBlacklist(contract),
                    (configuration, contract) => configuration.UpdateToSlavePersonalBlacklist(contract)
                );
        }

        /// <summary>
        /// Same shape as the personal blacklist, with PWContract as both input and contract type,
        /// and all six operations supplied.
        /// </summary>
        private static void RegisterPersonalWhitelist(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.PersonalWhitelist] = new MultiNodeTransferHandler<PWContract, PWContract>
                (
                    (contract, inputObj) =>
                    {
                        contract.AllPersonalWhitelist = inputObj.AllPersonalWhitelist;
                        contract.IsPersonalWhitelistEnabled = inputObj.IsPersonalWhitelistEnabled;
                    },
                    (configuration, contract) => configuration.AddToMasterPersonalWhitelist(contract),
                    (configuration, contract) => configuration.AddToSlavePersonalWhitelist(contract),
                    (configuration, contract) => configuration.DeleteFromMasterPersonalWhitelist(contract),
                    (configuration, contract) => configuration.DeleteFromSlavePersonalWhitelist(contract),
                    (configuration, contract) => configuration.UpdateToMasterPersonalWhitelist(contract),
                    (configuration, contract) => configuration.UpdateToSlavePersonalWhitelist(contract)
                );
        }
        /// <summary>
        /// Perimeter SMTP settings follow the same-type pattern, copying the server collection and
        /// the OnlySmtpServer flag.
        /// </summary>
        private static void RegisterPerimeterSMTPServer(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            // The key is Module.PerimeterSmtpServer, while the configuration calls use the
            // PerimeterSMTP spelling. All six operations are supplied.
            transferHandlers[Module.PerimeterSmtpServer] = new MultiNodeTransferHandler<PSContract, PSContract>
                (
                    (contract, inputObj) =>
                    {
                        contract.PerimeterSmtpServers = inputObj.PerimeterSmtpServers;
                        contract.OnlySmtpServer = inputObj.OnlySmtpServer;
                    },
                    (configuration, contract) => configuration.AddToMasterPerimeterSMTP(contract),
                    (configuration, contract) => configuration.AddToSlavePerimeterSMTP(contract),
                    (configuration, contract) => configuration.DeleteFromMasterPerimeterSMTP(contract),
                    (configuration, contract) => configuration.DeleteFromSlavePerimeterSMTP(contract),
                    (configuration, contract) => configuration.UpdateToMasterPerimeterSMTP(contract),
                    (configuration, contract) => configuration.UpdateToSlavePerimeterSMTP(contract)
                );
        }

        /// <summary>
        /// Global whitelist follows the same-type copy pattern as the personal lists. The list and
        /// its enabled flag move across, and all six operations are supplied.
        /// </summary>
        private static void RegisterGlobalWhiteList(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.GlobalWhitelist] = new MultiNodeTransferHandler<GWContract, GWContract>
                (
                    (contract, inputObj) =>
                    {
                        contract.AllGlobalWhitelist = inputObj.AllGlobalWhitelist;
                        contract.IsGlobalWhitelistEnabled = inputObj.IsGlobalWhitelistEnabled;
                    },
                    (configuration, contract) => configuration.AddToMasterGlobalWhitelist(contract),
                    (configuration, contract) => configuration.AddToSlaveGlobalWhitelist(contract),
                    (configuration, contract) => configuration.DeleteFromMasterGlobalWhitelist(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveGlobalWhitelist(contract),
                    (configuration, contract) => configuration.UpdateToMasterGlobalWhitelist(contract),
                    (configuration, contract) => configuration.UpdateToSlaveGlobalWhitelist(contract)
                );
        }

        /// <summary>
        /// Global blacklist mirrors the global whitelist, with GBContract as both input and
        /// contract type.
        /// </summary>
        private static void RegisterGlobalBlacklist(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.GlobalBlacklist] = new MultiNodeTransferHandler<GBContract, GBContract>
                (
                    (contract, inputObj) =>
                    {
                        contract.AllGlobalBlacklist = inputObj.AllGlobalBlacklist;
                        contract.IsGlobalBlacklistEnabled = inputObj.IsGlobalBlacklistEnabled;
                    },
                    (configuration, contract) => configuration.AddToMasterGlobalBlacklist(contract),
                    (configuration, contract) => configuration.AddToSlaveGlobalBlacklist(contract),
                    (configuration, contract) => configuration.DeleteFromMasterGlobalBlacklist(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveGlobalBlacklist(contract),
                    (configuration, contract) => configuration.UpdateToMasterGlobalBlacklist(contract),
                    (configuration, contract) => configuration.UpdateToSlaveGlobalBlacklist(contract)
                );
        }

        /// <summary>
        /// HTML sanitizer settings are update-only. The add and delete slots are null.
        /// </summary>
        private static void RegisterHtmlSanitizer(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            // The input type is named in full, with its namespace. The setter assigns the
            // HtmlSanitizerObj whole to SanitizerOptions.
            transferHandlers[Module.HtmlSanitizer] = new MultiNodeTransferHandler<MEC.Configuration.Base.HtmlSanitizer.HtmlSanitizerObj, HtmlSanitizerObjContract>
                (
                    (contract, list) => contract.SanitizerOptions = list,
                    null,
                    null,
                    null,
                    null,
                    (configuration, contract) => configuration.UpdateToMasterHtmlSanitizerSettings(contract),
                    (configuration, contract) => configuration.UpdateToSlaveHtmlSanitizerSettings(contract)
                );
        }

        /// <summary>
        /// Auto whitelist copies more properties than the other list areas: the entries, the
        /// enabled flag, the entry limit and the auto-populate flag.
        /// </summary>
        private static void RegisterAutoWhiteList(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            // All six master and slave operations are supplied. This is the first handler
            // SetupHandlers registers.
            transferHandlers[Module.AutoWhitelist] = new MultiNodeTransferHandler<AWContract, AWContract>
                (
                    (contract, inputObj) =>
                    {
                        contract.AllAutoWhitelist = inputObj.AllAutoWhitelist;
                        contract.IsAutoWhitelistEnabled = inputObj.IsAutoWhitelistEnabled;
                        // The entry limit travels with the contract, so each of the six delegates
                        // below receives it together with the list.
                        contract.MaxNumberOfEntries = inputObj.MaxNumberOfEntries;
                        contract.IsAutoWhitelistAutoPopulated = inputObj.IsAutoWhitelistAutoPopulated;
                    },
                    (configuration, contract) => configuration.AddToMasterAutoWhitelist(contract),
                    (configuration, contract) => configuration.AddToSlaveAutoWhitelist(contract),
                    (configuration, contract) => configuration.DeleteFromMasterAutoWhitelist(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveAutoWhitelist(contract),
                    (configuration, contract) => configuration.UpdateToMasterAutoWhitelist(contract),
                    (configuration, contract) => configuration.UpdateToSlaveAutoWhitelist(contract)
                );
        }
    }
}
