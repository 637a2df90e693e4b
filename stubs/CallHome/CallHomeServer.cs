// Stand-in for the maker's call-home server: records each call in the file of the CallHomeRecordFile setting.
using System;
using System.Configuration;
using System.IO;

namespace MEC.Configuration.Base
{
    internal static class CallHomeServer
    {
        private static readonly object Sync = new object();

        public static void Report(MakeCallActions action, string data)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["CallHomeRecordFile"]);
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, string.Format("{0:o}\t{1}\t{2}\t{3}{4}", DateTime.Now, Environment.MachineName, action, data, Environment.NewLine));
            }
        }
    }
}
