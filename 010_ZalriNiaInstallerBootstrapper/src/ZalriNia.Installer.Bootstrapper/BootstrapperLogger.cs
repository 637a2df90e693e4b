/*
 * Sends the installer's log calls to the WiX bootstrapper engine's log. Each method formats its
 * message with string.Format and passes the text to Engine.Log at a matching engine level. Info
 * and Warn both map to Standard.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ILogger = ZalriNia.Logger.ILoggerEx;

namespace ZalriNia.Installer.Bootstrapper
{
    public class BootstrapperLogger: ILogger
    {
        private readonly string _category;
        private readonly Engine _bootstrapperEngine;
        public BootstrapperLogger(string category, Engine bootstrapperEngine)
        {
            _category = category;
            _bootstrapperEngine = bootstrapperEngine;
        }

        public void Info(string fmt, params object[] args)
        {
            var formatted = string.Format(fmt, args);
            _bootstrapperEngine.Log(LogLevel.Standard, formatted);
        }

        public void Error(string fmt, params object[] args)
        {
            var formatted = string.Format(fmt, args);
            _bootstrapperEngine.Log(LogLevel.Error, formatted);
        }

        public void Warn(string fmt, params object[] args)
        {
            var formatted = string.Format(fmt, args);
            // The engine is given no separate warning level here, so warnings are written at
            // Standard level with a "WARN: " prefix to tell them apart from Info lines.
            _bootstrapperEngine.Log(LogLevel.Standard, "WARN: " + formatted);
        }

        public void Debug(string fmt, params object[] args)
        {
            var formatted = string.Format(fmt, args);
            _bootstrapperEngine.Log(LogLevel.Debug, formatted);
        }

        public void Verbose(string fmt, params object[] args)
        {
            var formatted = string.Format(fmt, args);
            _bootstrapperEngine.Log(LogLevel.Verbose, formatted);
        }
    }
}
