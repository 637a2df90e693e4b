// Stands in for the maker's quarantine filter manager and its snapshots (MEC.ML.QuarFilterManager, ContentSecurity.ML.Quar.Base).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ContentSecurity.ML.Quar;

namespace ContentSecurity.ML.Quar
{
    /// <summary>One item of a snapshot of the spam store.</summary>
    public class QuarRecord
    {
        public string ID { get; set; }
        public string MsgID { get; set; }
        public string Sender { get; set; }
        public string Recipients { get; set; }
        public string Subject { get; set; }
        public string ThreatReport { get; set; }
        public DateTime Received { get; set; }
        public int Module { get; set; }
    }

    public interface IQuarSnapshot
    {
        int TotalItems { get; }
        IEnumerable<QuarRecord> GetPage(int page);
    }

    /// <summary>The items of the spam store as they were when it was taken, in pages (the first is 1).</summary>
    public class QuarSnapshot : IQuarSnapshot, IDisposable
    {
        private readonly List<string> _folders;
        private readonly int _pageSize;

        internal QuarSnapshot(int pageSize)
        {
            _folders = StoreFolder.Items(QuarStore.Store).ToList();
            _pageSize = pageSize;
        }

        public int TotalItems
        {
            get { return _folders.Count; }
        }

        public IEnumerable<QuarRecord> GetPage(int page)
        {
            return _folders.Skip((page - 1) * _pageSize).Take(_pageSize).Where(Directory.Exists).Select(folder =>
            {
                QuarItemProps props = QuarStore.ReadProps(folder);
                return new QuarRecord
                {
                    ID = props.itemid, MsgID = props.msgid, Sender = props.sender, Subject = props.subject, ThreatReport = props.threatdetail,
                    Received = props.sent, Module = props.pluginid,
                    Recipients = string.Join(";", File.ReadAllLines(Path.Combine(folder, QuarStore.UsersFile)))
                };
            }).ToList();
        }

        public void Dispose()
        {
            _folders.Clear();
        }
    }
}

namespace ContentSecurity.ML.Quar.Base
{
    /// <summary>Which items a snapshot holds; with no criteria, all of them.</summary>
    public class FilterDefinitionXML
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(FilterDefinitionXML));

        public static string Serialize(FilterDefinitionXML filter)
        {
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, filter);
                return writer.ToString();
            }
        }

        public static FilterDefinitionXML Deserialize(string xml)
        {
            using (var reader = new StringReader(xml))
                return (FilterDefinitionXML)Serializer.Deserialize(reader);
        }
    }
}

namespace MEC.ML.QuarFilterManager
{
    public class FilterManager
    {
        public IQuarSnapshot GetSnapshotWithXML(string filterXml, int pageSize)
        {
            ContentSecurity.ML.Quar.Base.FilterDefinitionXML.Deserialize(filterXml);
            return new QuarSnapshot(pageSize);
        }
    }
}

namespace ESE
{
    /// <summary>An error of the quarantine database engine.</summary>
    public class JetException : Exception
    {
        public JetException(int errorCode) : base("Database error " + errorCode)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }
}
