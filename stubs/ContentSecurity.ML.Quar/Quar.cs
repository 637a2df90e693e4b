// Stands in for the maker's native spam quarantine store (ContentSecurity.ML.Quar.IQuar), published over .NET Remoting.
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace ContentSecurity.ML.Quar
{
    public interface IQuar
    {
        void AddQuarItem(string[] users, QuarItemProps props, string rawFile);
        void GetItemData(string id, ref Stream data);
        string[] GetQuarItemUsers(string id);
        bool DeleteQuarItem(string id, string user);
    }

    /// <summary>
    /// The spam store: each item in the folder Spam/&lt;item id&gt; under the QuarantineStoreFolder setting, with the mail
    /// (message.eml), its properties (properties.xml) and the users it is quarantined for (users.txt, one a line).
    /// </summary>
    public class QuarStore : MarshalByRefObject, IQuar
    {
        internal const string Store = "Spam";
        internal const string UsersFile = "users.txt";
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(QuarItemProps));
        private static readonly object Sync = new object();

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void AddQuarItem(string[] users, QuarItemProps props, string rawFile)
        {
            if (string.IsNullOrEmpty(props.itemid))
                props.itemid = Guid.NewGuid().ToString().ToUpperInvariant();
            lock (Sync)
            {
                string folder = StoreFolder.Create(Store, props.itemid, rawFile);
                using (var stream = File.Create(Path.Combine(folder, StoreFolder.PropertiesFile)))
                    Serializer.Serialize(stream, props);
                string usersFile = Path.Combine(folder, UsersFile);
                string[] known = File.Exists(usersFile) ? File.ReadAllLines(usersFile) : new string[0];
                File.WriteAllLines(usersFile, known.Union(users.Select(u => u.Trim())).ToArray());
            }
        }

        public void GetItemData(string id, ref Stream data)
        {
            data = File.OpenRead(Path.Combine(StoreFolder.Item(Store, id), StoreFolder.MessageFile));
        }

        public string[] GetQuarItemUsers(string id)
        {
            string usersFile = Path.Combine(StoreFolder.Item(Store, id), UsersFile);
            return File.Exists(usersFile) ? File.ReadAllLines(usersFile) : null;
        }

        /// <summary>Takes the item from one user's quarantine, or from everyone's when user is null; the item goes with its last user.</summary>
        public bool DeleteQuarItem(string id, string user)
        {
            lock (Sync)
            {
                string folder = StoreFolder.Item(Store, id);
                if (!Directory.Exists(folder))
                    return false;
                if (user != null)
                {
                    string[] users = GetQuarItemUsers(id) ?? new string[0];
                    if (!users.Contains(user))
                        return false;
                    users = users.Where(u => u != user).ToArray();
                    if (users.Length > 0)
                    {
                        File.WriteAllLines(Path.Combine(folder, UsersFile), users);
                        return true;
                    }
                }
                Directory.Delete(folder, true);
                return true;
            }
        }

        internal static QuarItemProps ReadProps(string folder)
        {
            using (var stream = File.OpenRead(Path.Combine(folder, StoreFolder.PropertiesFile)))
                return (QuarItemProps)Serializer.Deserialize(stream);
        }
    }
}
