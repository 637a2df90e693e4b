/*
 * Lists the calls the service host answers over .NET Remoting for the product's folders, install
 * type, language and centralization settings.
 */
using System;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// The product's settings, published by the service host over .NET Remoting.
    /// </summary>
    public interface IRemotingHelper
    {
        string MEProductFolder { get; }
        string GetProductFolder();
        string GetSuiteFolder();
        string GetAntispamDataPath();
        string GetWebAddressPath();
        string GetInstalledLanguage();
        InstallType GetInstallTypeEnum();
        bool IsMachinesTheSame(string machineA, string machineB);

        /// <summary>
        /// The settings come back as a copy, so changes to it reach the host only through
        /// SetCentralizationSettings.
        /// </summary>
        CentralizationObj GetCentralizationSettings();
        void SetCentralizationSettings(CentralizationObj settings, bool updateLastModified);
        DateTime? GetCentralizationLastModified();
        QuarantineSettingsObj SelectFromQuarantine();

        bool GetBooleanDBValue(int value);
        int GetIntDBValue(bool value);

        void callHome(MakeCallActions action, string data);
    }
}
