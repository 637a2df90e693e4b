/*
 * Builds by hand a typed data set with one table, threat, whose rows are threatRow objects, so
 * that the threats of a mail can be added with AddthreatRow and read back through typed
 * properties. The data set's name and the table's name become the root and row element names when
 * the set is written as XML, and each column becomes a child element of a row. The table's
 * overrides make every row it creates, and every copy of the table, one of these typed classes.
 */
using System;
using System.Collections;
using System.Data;

namespace MEC.QAS
{
    /// <summary>
    /// The threats found in a scanned mail (the item property ItemSchema.PROPID_ItemThreatReport), as a typed data set:
    /// &lt;ThreatReport&gt;&lt;threat&gt;&lt;threatpluginid/&gt;&lt;partid/&gt;&lt;threatdetail/&gt;&lt;threaterror/&gt;&lt;isitemlevel/&gt;&lt;/threat&gt;…&lt;/ThreatReport&gt;.
    /// </summary>
    public class ThreatReport : DataSet
    {
        public ThreatReport() : base("ThreatReport")
        {
            Tables.Add(new threatDataTable());
        }

        public threatDataTable threat
        {
            // The constructor adds exactly one table under this name, so the lookup and cast
            // succeed for a report made by that constructor.
            get { return (threatDataTable)Tables["threat"]; }
        }

        public class threatDataTable : DataTable, IEnumerable
        {
            public threatDataTable() : base("threat")
            {
                Columns.Add("threatpluginid", typeof(int));
                Columns.Add("partid", typeof(string));
                Columns.Add("threatdetail", typeof(string));
                Columns.Add("threaterror", typeof(string));
                Columns.Add("isitemlevel", typeof(bool));
                // This column has no typed property on threatRow, so it is set and read through
                // the row's indexer by its name.
                Columns.Add("threatname", typeof(string));
            }

            /// <summary>
            /// The parameter order differs from the column order: threatname comes before
            /// isitemlevel here.
            /// </summary>
            public threatRow AddthreatRow(int threatpluginid, string partid, string threatdetail, string threaterror, string threatname, bool isitemlevel)
            {
                var row = (threatRow)NewRow();
                row.threatpluginid = threatpluginid;
                row.partid = partid;
                row.threatdetail = threatdetail;
                row.threaterror = threaterror;
                row["threatname"] = threatname;
                row.isitemlevel = isitemlevel;
                Rows.Add(row);
                return row;
            }

            public IEnumerator GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            protected override DataTable CreateInstance()
            {
                return new threatDataTable();
            }

            protected override Type GetRowType()
            {
                return typeof(threatRow);
            }

            /// <summary>
            /// Called by NewRow, which is why the cast to threatRow in AddthreatRow holds.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new threatRow(builder);
            }
        }

        public class threatRow : DataRow
        {
            internal threatRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int threatpluginid
            {
                get { return (int)this["threatpluginid"]; }
                set { this["threatpluginid"] = value; }
            }

            public string partid
            {
                get { return (string)this["partid"]; }
                set { this["partid"] = value; }
            }

            public string threatdetail
            {
                get { return (string)this["threatdetail"]; }
                set { this["threatdetail"] = value; }
            }

            public string threaterror
            {
                get { return (string)this["threaterror"]; }
                set { this["threaterror"] = value; }
            }

            public bool isitemlevel
            {
                get { return (bool)this["isitemlevel"]; }
                set { this["isitemlevel"] = value; }
            }
        }
    }
}
