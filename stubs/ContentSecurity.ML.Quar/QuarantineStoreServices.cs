// Stands in for the maker's native malware quarantine store services (ContentSecurity.ML.QSS), published over .NET Remoting.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ContentSecurity.ML.Quar;
using MEC;

namespace ContentSecurity.ML.QSS
{
    /// <summary>The result of a store call. One result keeps one value: the other names are the names callers give it.</summary>
    public enum QSSRESULT
    {
        resNormal = 0,
        resFailed = 1,

        RESULT_SUCCESS = resNormal
    }

    public interface IQuarantineStore
    {
        IQuarInput getQuarInput();
    }

    public interface IQuarInput
    {
        QSSRESULT addQuarItem(Hashtable props, string rawFile, out string id);
    }

    public interface IQuarManageItem
    {
        void getItemProps(string id, ref Hashtable props);
        string[] getItemIds();
        string getItemFile(string id);
        QSSRESULT deleteQuarItem(string id);
    }

    /// <summary>The malware store's services: adding items, listing them, reading their mail and properties, deleting them.</summary>
    public class QuarantineStoreServices : MarshalByRefObject, IQuarantineStore
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public IQuarInput getQuarInput()
        {
            return new MalwareStore();
        }

        public IQuarManageItem getQuarManageItem()
        {
            return new MalwareStore();
        }
    }

    /// <summary>
    /// The malware store: each item in the folder Malware/&lt;item id&gt; under the QuarantineStoreFolder setting, with the
    /// mail (message.eml) and its properties (properties.xml: &lt;property name type&gt;value&lt;/property&gt;), recipients among them.
    /// </summary>
    internal class MalwareStore : MarshalByRefObject, IQuarInput, IQuarManageItem
    {
        private const string Store = "Malware";

        /// <summary>Stores the item under its ItemId property (a new one when it has none) and gives it a short id.</summary>
        public QSSRESULT addQuarItem(Hashtable props, string rawFile, out string id)
        {
            id = props[ItemSchema.PROPID_ItemId] as string;
            if (string.IsNullOrEmpty(id))
                id = Guid.NewGuid().ToString("B").ToUpperInvariant();
            if (!File.Exists(rawFile))
                return QSSRESULT.resFailed;

            string folder = StoreFolder.Create(Store, id, rawFile);
            var stored = new Hashtable(props);
            stored[ItemSchema.PROPID_ItemId] = id;
            stored[ItemSchema.PROPID_ItemIdShort] = id.Trim('{', '}').Substring(0, 8);
            new XElement("properties", stored.Cast<DictionaryEntry>().Where(p => p.Value != null).Select(p =>
                    new XElement("property", new XAttribute("name", p.Key), new XAttribute("type", p.Value.GetType().FullName),
                        p.Value is Array ? ((Array)p.Value).Cast<object>().Select(v => new XElement("value", Text(v))) : (object)Text(p.Value))))
                .Save(Path.Combine(folder, StoreFolder.PropertiesFile));
            return QSSRESULT.resNormal;
        }

        public void getItemProps(string id, ref Hashtable props)
        {
            props = new Hashtable();
            foreach (XElement property in XElement.Load(Path.Combine(StoreFolder.Item(Store, id), StoreFolder.PropertiesFile)).Elements())
            {
                Type type = Type.GetType((string)property.Attribute("type"));
                if (type.IsArray)
                {
                    XElement[] values = property.Elements("value").ToArray();
                    Array array = Array.CreateInstance(type.GetElementType(), values.Length);
                    for (int i = 0; i < values.Length; i++)
                        array.SetValue(Value(values[i].Value, type.GetElementType()), i);
                    props[(string)property.Attribute("name")] = array;
                }
                else
                    props[(string)property.Attribute("name")] = Value(property.Value, type);
            }
        }

        public string[] getItemIds()
        {
            return StoreFolder.Items(Store).Select(Path.GetFileName).ToArray();
        }

        public string getItemFile(string id)
        {
            return Path.Combine(StoreFolder.Item(Store, id), StoreFolder.MessageFile);
        }

        public QSSRESULT deleteQuarItem(string id)
        {
            string folder = StoreFolder.Item(Store, id);
            if (!Directory.Exists(folder))
                return QSSRESULT.resFailed;
            Directory.Delete(folder, true);
            return QSSRESULT.resNormal;
        }

        private static string Text(object value)
        {
            return value is DateTime ? ((DateTime)value).ToString("o") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Value(string text, Type type)
        {
            return type == typeof(DateTime)
                ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
