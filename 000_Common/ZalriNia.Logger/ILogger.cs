/*
 * A four-level logging contract whose methods take a format string and its arguments; ILoggerEx
 * adds Verbose.
 */
namespace ZalriNia.Logger
{
    public interface ILogger
    {
        void Info(string fmt, params object[] args);
        void Error(string fmt, params object[] args);
        void Warn(string fmt, params object[] args);
        void Debug(string fmt, params object[] args);
    }

    public interface ILoggerEx : ILogger
    {
        void Verbose(string fmt, params object[] args);
    }
}
