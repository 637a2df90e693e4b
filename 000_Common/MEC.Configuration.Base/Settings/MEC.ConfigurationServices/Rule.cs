/*
 * Maps the rules of the settings file onto objects that XmlSerializer fills, and answers IRule and
 * IRuleValueList from them. A single value is looked up by name among a rule's values or a row's
 * values, and only then converted from its text to the type its Type attribute names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace MEC.ConfigurationServices
{
    /// <summary>
    /// A rule as the settings file holds it: &lt;Rule Uri="…"&gt; with &lt;Value Name="…" Type="Boolean|Int32|String"&gt;
    /// elements (Type defaults to String) and &lt;List Name="…"&gt; elements of &lt;Row&gt;s of values.
    /// </summary>
    [Serializable]
    public class Rule : IRule
    {
        [XmlAttribute]
        public string Uri { get; set; }
        [XmlElement("Value")]
        public List<RuleValue> Values { get; set; }
        [XmlElement("List")]
        public List<RuleValueList> Lists { get; set; }

        public object GetValue(string name)
        {
            return RuleValue.Find(Values, name);
        }

        public IRuleValueList GetValueEx(string name)
        {
            // Returns null when the rule has no list of that name.
            return Lists.FirstOrDefault(l => l.Name == name);
        }

        public void Close()
        {
        }
    }

    [Serializable]
    public class RuleValue
    {
        [XmlAttribute]
        public string Name { get; set; }
        /// <summary>
        /// The initializer keeps String when the Type attribute is left out.
        /// </summary>
        [XmlAttribute]
        public TypeCode Type { get; set; } = TypeCode.String;
        [XmlText]
        public string Text { get; set; }

        internal static object Find(List<RuleValue> values, string name)
        {
            RuleValue value = values.FirstOrDefault(v => v.Name == name);
            // The first value with the name wins, and no match gives null. With Type Int32 and
            // text 25 the result is the int 25, and text that does not parse as the type makes
            // ChangeType throw.
            return value == null ? null : Convert.ChangeType(value.Text, value.Type, CultureInfo.InvariantCulture);
        }
    }

    [Serializable]
    public class RuleValueList : IRuleValueList
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlElement("Row")]
        public List<RuleRow> Rows { get; set; }

        public int Count
        {
            get { return Rows.Count; }
        }

        public object GetValue(string name, int index)
        {
            return RuleValue.Find(Rows[index].Values, name);
        }

        public void Close()
        {
        }
    }

    [Serializable]
    public class RuleRow
    {
        [XmlElement("Value")]
        public List<RuleValue> Values { get; set; }
    }
}
