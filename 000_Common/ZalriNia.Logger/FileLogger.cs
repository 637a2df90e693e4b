/*
 * Appends formatted log lines to one file per logger name, in a folder taken from configuration
 * and created when the logger is built. Every level goes through one Write, which formats, stamps
 * and appends the line.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;

namespace ZalriNia.Logger
{
    /// <summary>
    /// Writes "timestamp [LEVEL] logger: message" lines to &lt;LogFolder&gt;\&lt;logger&gt;.log.
    /// LogFolder is an appSettings key of the running configuration, relative to the program's folder; by default Logs.
    /// </summary>
    internal class FileLogger : ILoggerEx
    {
        private readonly string _name;
        private readonly string _file;

        public FileLogger(string name)
        {
            _name = name;
            string folder = ConfigurationManager.AppSettings["LogFolder"];
            // A rooted LogFolder value stays as given, since Path.Combine keeps a rooted second
            // path; a relative one lands under the program's base folder.
            folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(folder) ? "Logs" : folder);
            Directory.CreateDirectory(folder);
            _file = Path.Combine(folder, name + ".log");
        }

        public void Info(string fmt, params object[] args) { Write("INFO", fmt, args); }
        public void Error(string fmt, params object[] args) { Write("ERROR", fmt, args); }
        public void Warn(string fmt, params object[] args) { Write("WARN", fmt, args); }
        public void Debug(string fmt, params object[] args) { Write("DEBUG", fmt, args); }
        public void Verbose(string fmt, params object[] args) { Write("VERBOSE", fmt, args); }

        private void Write(string level, string fmt, object[] args)
        {
            string message;
            // Without arguments the text is written as is, so braces in it need no escaping; a bad
            // format still logs the text followed by the arguments.
            try { message = args == null || args.Length == 0 ? fmt : string.Format(fmt, args); }
            catch (FormatException) { message = fmt + " " + string.Join(" ", args); }
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}",
                DateTime.Now, level, _name, message, Environment.NewLine);
            // Several app domains may write one file: open, append, close; retry while another holds it.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                // After 20 failed attempts, about 100 ms of sleeping, the line is dropped without
                // an error.
                try
                {
                    // FileShare.ReadWrite lets other writers and readers keep the file open while
                    // this one appends.
                    using (var stream = new FileStream(_file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var writer = new StreamWriter(stream))
                        writer.Write(line);
                    return;
                }
                catch (IOException) { Thread.Sleep(5); }
            }
        }
    }
}
