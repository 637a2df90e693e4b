// Stands in for the maker's spam quarantine item properties (ContentSecurity.ML.Quar.QuarItemProps).
using System;

namespace ContentSecurity.ML.Quar
{
    [Serializable]
    public class QuarItemProps
    {
        public string itemid;
        public string msgid;
        public string to;
        public string sender;
        public string subject;
        public string threatdetail;
        public int pluginid;
        public DateTime sent;
        public DateTime scanned;
        public string server;

        public static QuarItemProps CreateQuarItemProps(string msgId, string to, string sender, string subject, string threatDetail,
            int pluginId, DateTime sent, DateTime scanned, string server)
        {
            return new QuarItemProps
            {
                msgid = msgId, to = to, sender = sender, subject = subject, threatdetail = threatDetail,
                pluginid = pluginId, sent = sent, scanned = scanned, server = server
            };
        }
    }
}
