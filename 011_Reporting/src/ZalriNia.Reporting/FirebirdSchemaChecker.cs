/*
 * Validates the columns of a Firebird reporting database against the fixed layout held in the
 * Tables dictionary. CheckSchema walks the expected table names and narrows the given DataView to
 * one table at a time with its RowFilter. Each table must have the expected number of columns, and
 * each column a known name, the expected type and, where lengths are listed, one of the allowed
 * text lengths. The first mismatch is logged and ends the check with false. On success the filter
 * is cleared again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ZalriNia.Reporting
{
    /// <summary>
    /// Checks a Firebird reporting database against schema version 5, from its "Columns" schema collection
    /// (COLUMN_NAME, COLUMN_DATA_TYPE, COLUMN_SIZE)
    /// </summary>
    public class FirebirdSchemaChecker : SchemaChecker
    {
        // per table: column name, Firebird type, and the text lengths allowed (none: any)
        private static readonly Dictionary<string, object[][]> Tables = new Dictionary<string, object[][]>
        {
            { "landetro_dle_db_version", new[] { Column("id", "varchar", 255), Column("version", "integer") } },
            { "meces_blockreasons", new[] { Column("id", "integer"), Column("blockreason", "varchar", 255) } },
            { "meces_emailusers", new[] { Column("emailid", "varchar", 40, 50), Column("userid", "integer"), Column("type", "integer") } },
            { "meces_malware", new[] { Column("uniqueguid", "varchar", 40, 50, 255), Column("pluginid", "integer"), Column("blockreasonid", "integer"), Column("topthreat", "smallint") } },
            { "meces_processed", new[] { Column("uniqueguid", "varchar", 40, 50), Column("datetime", "timestamp"), Column("subject", "varchar", 255), Column("messageid", "varchar", 255), Column("direction", "integer"), Column("size", "integer"), Column("serverid", "integer") } },
            { "meces_servers", new[] { Column("id", "integer"), Column("servername", "varchar", 255) } },
            { "meces_spam", new[] { Column("uniqueguid", "varchar", 40, 50, 255), Column("pluginid", "integer"), Column("blockreasonid", "integer") } },
            { "meces_users", new[] { Column("id", "integer"), Column("emailaddress", "varchar", 255), Column("islocal", "smallint") } },
        };

        /// <summary>
        /// Packs one expected column as {name, type, allowed lengths}. When no lengths are given
        /// the array is empty, which CheckSchema reads as "any size".
        /// </summary>
        private static object[] Column(string name, string type, params int[] lengths)
        {
            return new object[] { name, type, lengths };
        }

        // returns true if the schema check passes
        public override bool CheckSchema(DataView dataView)
        {
            _log.Info(">> FirebirdSchemaChecker.CheckSchema");

            // Without a column list nothing can be checked, so a null view fails.
            if (dataView == null)
            {
                _log.Error("There are no columns!");
                return false;
            }

            foreach (string tableName in TableNames)
            {
                _log.Info("Check table [{0}]", tableName);

                // The same view is reused for every table; each new filter replaces the previous
                // table's rows.
                dataView.RowFilter = "TABLE_NAME = '" + tableName + "'";
                if (dataView.Count == 0)
                {
                    _log.Error("Table [{0}] was not found!", tableName);
                    return false;
                }

                var columns = Tables[tableName];
                // Extra or missing columns both fail here, before any single column is examined.
                if (dataView.Count != columns.Length)
                {
                    _log.Error("Table [{0}] does not have exactly {1} columns!", tableName, columns.Length);
                    return false;
                }

                for (int j = 0; j < dataView.Count; j++)
                {
                    // Names are trimmed and lower-cased to match the lower-case entries in Tables;
                    // the data type is only lower-cased.
                    string columnName = dataView[j]["COLUMN_NAME"].ToString().Trim().ToLower();
                    string dataType = dataView[j]["COLUMN_DATA_TYPE"].ToString().ToLower();

                    // A name not in the expected list yields null, so it fails as an invalid
                    // column.
                    var column = columns.FirstOrDefault(c => (string)c[0] == columnName);
                    if (column == null)
                    {
                        _log.Error("Table [{0}] has an invalid column name [{1}]...returning", tableName, columnName);
                        return false;
                    }

                    if (dataType != (string)column[1])
                    {
                        _log.Error("Table [{0}], column name [{1}] has an invalid data type [{2}]...returning", tableName, columnName, dataType);
                        return false;
                    }

                    var lengths = (int[])column[2];
                    int length = Convert.ToInt32(dataView[j]["COLUMN_SIZE"]);
                    // For example, meces_emailusers.emailid allows 40 or 50, so size 50 passes and
                    // size 45 fails. Integer columns list no lengths, so any size passes.
                    if (lengths.Length > 0 && !lengths.Contains(length))
                    {
                        _log.Error("Table [{0}], column name [{1}] has an invalid text length [{2}]...returning", tableName, columnName, length);
                        return false;
                    }

                    _log.Info("Checking column [{0}]...VALID", columnName);
                }
            }

            // Only reached once every table passes; clears the filter so the caller sees all
            // columns again.
            dataView.RowFilter = string.Empty;
            return true;
        }
    }
}
