/*
 * Describes the centralization settings as a tree of plain objects: the multi-node setup with its
 * list of hosts, the modules a node takes from the master, and the centralized quarantine with its
 * user settings. The types are Serializable, so IRemotingHelper can return and take them by value,
 * and their XML attributes shape how XmlSerializer writes them. None of them sets its members in a
 * constructor, so a new object has null children and a null host list until they are filled in.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MEC.Configuration.Base
{
    [Serializable]
    public class CentralizationObj
    {
        public MultiNodeSetupObj MultiNodeSetup { get; set; }
        public ConfigurationSyncObj ConfigurationSync { get; set; }
        public QuarantineSettingsObj QuarantineSettings { get; set; }
    }

    [Serializable]
    public class MultiNodeSetupObj
    {
        public MultiNodeStatus Status { get; set; }
        public string MasterServer { get; set; }
        public string RemotePort { get; set; }
        public string LocalPort { get; set; }
        /// <summary>
        /// Written as a HostNames element holding one Host element for each entry, instead of
        /// elements named after the item type.
        /// </summary>
        [XmlArrayItem("Host")]
        public List<CentralizationHost> HostNames { get; set; }
    }

    [Serializable]
    public class CentralizationHost
    {
        public string Server { get; set; }
        public string ConfigurationPort { get; set; }
        public string URL { get; set; }
    }

    /// <summary>Which modules a node takes from the master.</summary>
    [Serializable]
    public class ConfigurationSyncObj
    {
        public bool IsGlobalWLEnabled { get; set; }
        public bool IsGlobalBLEnabled { get; set; }
        public bool IsAutoWhitelistEnabled { get; set; }
        public bool IsPersonalWLBLEnabled { get; set; }
        public bool IsKeywordFilteringEnabled { get; set; }
        public bool IsAttachmentFilteringEnabled { get; set; }
        public bool IsDecompressionEnabled { get; set; }
        public bool IsAdvancedFilteringEnabled { get; set; }
        public bool IsTemplatesEnabled { get; set; }
        public bool IsGeneralSettingsEnabled { get; set; }
        public bool IsLocalDomainsEnabled { get; set; }
        public bool IsPerimeterSmtpServersEnabled { get; set; }
        public bool IsAdvancedEmailSecuritySettingsEnabled { get; set; }
        public bool IsAccessControlEnabled { get; set; }
        public bool IsAvConfigurationEnabled { get; set; }
    }

    /// <summary>The centralized quarantine: this node's part in it and where the quarantine host is.</summary>
    [Serializable]
    public class QuarantineSettingsObj
    {
        public CentralizationStatus Status { get; set; }
        public string RemoteServer { get; set; }
        /// <summary>
        /// Ports are strings here, so a value is not checked as a number until a caller parses it.
        /// </summary>
        public string RemotePort { get; set; }
        public string LocalPort { get; set; }
        public string HostURL { get; set; }
        public UserSettingsObj UserSettingsObj { get; set; }
    }

    [Serializable]
    public class UserSettingsObj
    {
        public string QuarantineUrl { get; set; }
    }
}
