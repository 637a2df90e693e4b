/*
 * Holds the add-in's per-user settings through ApplicationSettingsBase: every property reads and
 * writes the base indexer under its own name, so the key string and the property name must stay
 * identical or the lookup throws SettingsPropertyNotFoundException. Values never set fall back to
 * their DefaultSettingValue, converted from a string to the property's type. One synchronized
 * instance, Default, is shared by all callers.
 */
using System.Configuration;

namespace IxraRel.Properties
{
    /// <summary>
    ///   The add-in's user settings: server location, credentials (encrypted), language, and the features the server allows.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads and writes from several threads are
        /// serialised; the instance is created once, when the type is first initialised.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Callers share this instance; a separately constructed Settings would load the same
        /// stored values but keep its own unsynchronized copy of any changes.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// UserScopedSetting makes the value per Windows user and writable at run time, unlike
        /// application-scoped settings, which are read-only.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string CustomMElocation
        {
            get { return (string)this["CustomMElocation"]; }
            // Assigning a value changes only this instance; it reaches the user's configuration
            // file only when Save is called on it.
            set { this["CustomMElocation"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Language
        {
            get { return (string)this["Language"]; }
            set { this["Language"] = value; }
        }

        /// <summary>
        /// Username, Password and Domain each default to an empty string and are read and written
        /// independently of CredentialsStored.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Username
        {
            get { return (string)this["Username"]; }
            set { this["Username"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Password
        {
            // The value is stored exactly as the caller assigns it; this class applies no
            // transformation of its own.
            get { return (string)this["Password"]; }
            set { this["Password"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Domain
        {
            get { return (string)this["Domain"]; }
            set { this["Domain"] = value; }
        }

        /// <summary>
        /// The string "-1" is converted to the int -1 when no user value exists, so ContextValue
        /// starts at -1, while OutlookLanguage below starts at 0.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int ContextValue
        {
            // Unboxing needs the stored object to be an int, which holds because the setting's
            // declared type is taken from this property.
            get { return (int)this["ContextValue"]; }
            set { this["ContextValue"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int OutlookLanguage
        {
            // OutlookLanguage is an int, not a culture name like Language above; the two are
            // separate settings with separate defaults.
            get { return (int)this["OutlookLanguage"]; }
            set { this["OutlookLanguage"] = value; }
        }

        /// <summary>
        /// CallUpgrade is the only flag here that defaults to True; a fresh settings file reads
        /// True until something sets it otherwise.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CallUpgrade
        {
            get { return (bool)this["CallUpgrade"]; }
            set { this["CallUpgrade"] = value; }
        }

        /// <summary>
        /// CredentialsStored, UseCustomMElocation, WindowsAuth and IgnoreSSLErrors all read False
        /// until a value is saved for the user.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool CredentialsStored
        {
            get { return (bool)this["CredentialsStored"]; }
            set { this["CredentialsStored"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseCustomMElocation
        {
            get { return (bool)this["UseCustomMElocation"]; }
            set { this["UseCustomMElocation"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool WindowsAuth
        {
            get { return (bool)this["WindowsAuth"]; }
            set { this["WindowsAuth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IgnoreSSLErrors
        {
            get { return (bool)this["IgnoreSSLErrors"]; }
            set { this["IgnoreSSLErrors"] = value; }
        }

        /// <summary>
        /// Every flag from AddToSpam through UserConsole defaults to False, so each one reads as
        /// off until it is set.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AddToSpam
        {
            get { return (bool)this["AddToSpam"]; }
            set { this["AddToSpam"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AddToLegit
        {
            get { return (bool)this["AddToLegit"]; }
            set { this["AddToLegit"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool PersonalBlocklist
        {
            get { return (bool)this["PersonalBlocklist"]; }
            set { this["PersonalBlocklist"] = value; }
        }

        /// <summary>
        /// Each Domain variant is a separate setting from the flag before it, saved and defaulted
        /// independently.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool PersonalBlocklistDomain
        {
            get { return (bool)this["PersonalBlocklistDomain"]; }
            set { this["PersonalBlocklistDomain"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool PersonalWhitelist
        {
            get { return (bool)this["PersonalWhitelist"]; }
            set { this["PersonalWhitelist"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool PersonalWhitelistDomain
        {
            get { return (bool)this["PersonalWhitelistDomain"]; }
            set { this["PersonalWhitelistDomain"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DiscussionList
        {
            get { return (bool)this["DiscussionList"]; }
            set { this["DiscussionList"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool MoveToJunk
        {
            get { return (bool)this["MoveToJunk"]; }
            set { this["MoveToJunk"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool MoveToInbox
        {
            get { return (bool)this["MoveToInbox"]; }
            set { this["MoveToInbox"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool GlobalBlocklist
        {
            get { return (bool)this["GlobalBlocklist"]; }
            set { this["GlobalBlocklist"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool GlobalBlocklistDomain
        {
            get { return (bool)this["GlobalBlocklistDomain"]; }
            set { this["GlobalBlocklistDomain"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool GlobalWhitelist
        {
            get { return (bool)this["GlobalWhitelist"]; }
            set { this["GlobalWhitelist"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool GlobalWhitelistDomain
        {
            get { return (bool)this["GlobalWhitelistDomain"]; }
            set { this["GlobalWhitelistDomain"] = value; }
        }

        /// <summary>
        /// OutlookJunkMESync and OutlookContactsMESync are each followed by a paired Once flag; all
        /// four are independent booleans.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OutlookJunkMESync
        {
            get { return (bool)this["OutlookJunkMESync"]; }
            set { this["OutlookJunkMESync"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OutlookJunkMESyncOnce
        {
            get { return (bool)this["OutlookJunkMESyncOnce"]; }
            set { this["OutlookJunkMESyncOnce"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OutlookContactsMESync
        {
            get { return (bool)this["OutlookContactsMESync"]; }
            set { this["OutlookContactsMESync"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OutlookContactsMESyncOnce
        {
            get { return (bool)this["OutlookContactsMESyncOnce"]; }
            set { this["OutlookContactsMESyncOnce"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OverrideOutlookJunk
        {
            // OverrideOutlookJunk is read and written like the rest; nothing in this class links
            // it to MoveToJunk or to the sync flags.
            get { return (bool)this["OverrideOutlookJunk"]; }
            set { this["OverrideOutlookJunk"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UserConsole
        {
            get { return (bool)this["UserConsole"]; }
            set { this["UserConsole"] = value; }
        }
    }
}
