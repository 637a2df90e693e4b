/*
 * Gateway to the WiX bootstrapper engine for planning an action, quitting or cancelling, and
 * reading, writing, formatting and evaluating engine variables. IInstallerCore declares these same
 * members with the same signatures, and its Initialize method receives an instance of this
 * interface.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ZalriNia.Installer.Bootstrapper
{
    public interface IBootstrapperBridge
    {
        void Plan(LaunchAction launchAction);

        /// <summary>
        /// Callers that omit exitCode pass 0.
        /// </summary>
        void Quit(int exitCode = 0);

        void Cancel();

        string GetStringVariable(string name);

        void SetStringVariable(string name, string value);

        bool TryGetStringVariable(string name, out string value);

        long GetIntegerVariable(string name);

        void SetIntegerVariable(string name, long value);

        bool TryGetIntegerVariable(string name, out long value);

        System.Version GetVersionVariable(string name);

        string FormatString(string originalString);

        bool EvaluateCondition(string condition);
    }
}
