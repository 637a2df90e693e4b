/*
 * Checks a reporting database against a fixed expected schema, and reports the size of its
 * database file in megabytes. CheckSchema takes one DataView of column metadata rows that carry
 * TABLE_NAME, COLUMN_NAME, DATA_TYPE and CHARACTER_MAXIMUM_LENGTH. It narrows that view to one
 * table at a time and runs every row through a per-table switch of allowed names, types and text
 * lengths. The first mismatch logs an error and returns false. CheckForAllTables tests a table
 * listing against the same tableNames array, so both checks depend on that one list.
 */
using System;
using System.IO;
using ZalriNia.Logger;
using System.Data;

namespace ZalriNia.Reporting
{
    /// <summary>
    /// Has only static members and keeps no instance state, so every caller shares tableNames and
    /// the logger.
    /// </summary>
    class CSchemaChecker
    {
        /// <summary>
        /// CheckSchema visits the tables in this order and stops at the first failure.
        /// CheckForAllTables compares its match count with this array's length, which is eight. The
        /// field is public and not readonly, so reassigning it changes what both checks require.
        /// </summary>
        public static string[] tableNames = { "landetro_dle_db_version", "meces_emailusers", "meces_malware", "meces_spam", "meces_users", "meces_processed", "meces_blockreasons", "meces_servers" };
        /// <summary>
        /// One logger, named "ReportWriter", shared by every method here. CheckSchema writes
        /// "&gt;&gt;" and "&lt;&lt;" lines to it to mark its entry and its successful exit.
        /// </summary>
        private static ILoggerEx _log = LogManager.GetLogger("ReportWriter");
        /// <summary>
        /// Returns true only when every table in tableNames has rows in the view and each of those
        /// tables passes its column count, name, type and length checks. The view's RowFilter is
        /// changed as a side effect, and it stays set to the last table checked, including after an
        /// early return.
        /// </summary>
        public static bool CheckSchema(DataView dvColumns)
        {
            // Logged at entry. The matching exit line is written only on the success path, so a
            // false result has no closing "<<" entry.
            _log.Info(">> CSchemaChecker.CheckSchema");

            // A null view fails at once, before any RowFilter is set. An empty but non-null view
            // gets past this guard and fails at the first table's row-count check.
            if (dvColumns == null) { _log.Error("There are no columns!!"); return false; }

            // These working variables are shared by all eight table blocks. Each column loop
            // resets i to 0 and reassigns the strings before reading them, so no value carries
            // over from one table to the next.
            int i = 0;
            string columnName, dataType;
            int textLength;


            // Tables are checked one at a time. Any failure returns at once, so the tables after
            // it in the array are never inspected or logged.
            for (int counter = 0; counter < tableNames.Length; counter++)
            {

                string userSqlTables = tableNames[counter];
                _log.Info("Check table [{0}]", userSqlTables);

                // Narrows the same DataView to the current table's rows. From here on, Count and
                // the row indexer see only that table. The filter replaces the one set in the
                // previous pass. The name sits between single quotes in the filter expression, and
                // none of the names in tableNames contains a quote.
                dvColumns.RowFilter = "TABLE_NAME = '" + userSqlTables + "'";

                // A table with no metadata rows fails here. CheckSchema therefore also confirms
                // that each table exists, apart from CheckForAllTables.
                if (dvColumns.Count == 0)
                {
                    _log.Error("Table [{0}] was not found!!", userSqlTables);
                    return false;
                }




                // Each case first requires an exact column count, and its default case then
                // rejects any name not in its list. Column names do not repeat within one table,
                // so a table passes only when its columns are exactly the listed set. Their order
                // in the view does not matter.
                switch (userSqlTables)
                {
                    case "landetro_dle_db_version":
                        // The count is checked before any column is read. For example, if the
                        // table has id, version and a third column, Count is 3, and it fails here
                        // without any per-column log lines.
                        if (dvColumns.Count != 2)
                        {
                            _log.Error("Table [{0}] should have exactly 2 columns only!!", userSqlTables);
                            return false;
                        }


                        #region landetro_dle_db_version
                        // Each row of the filtered view is one column of the current table. The
                        // loop stops at the first column that fails.
                        for (i = 0; i < dvColumns.Count; i++)
                        {
                            // Both values are lowercased, so a column reported as "ID" or "Id"
                            // still matches case "id", and a type reported in capitals matches its
                            // lowercase literal.
                            columnName = dvColumns[i]["COLUMN_NAME"].ToString().ToLower();
                            dataType = dvColumns[i]["DATA_TYPE"].ToString().ToLower();

                            switch (columnName)
                            {

                                case "id":
                                    // Two DATA_TYPE forms are accepted, the type name or the
                                    // numeric string written here. A metadata source that reports
                                    // types either way can pass the same check.
                                    if (dataType.Equals("nvarchar")
                                    || dataType.Equals("130"))
                                    {
                                        // The length is read only after the type is accepted, so
                                        // numeric columns never touch CHARACTER_MAXIMUM_LENGTH. An
                                        // nvarchar column of 255 passes, and one declared as 100
                                        // or 4000 fails at the next test.
                                        textLength = Convert.ToInt32(dvColumns[i]["CHARACTER_MAXIMUM_LENGTH"]);

                                        if (textLength == 255)
                                        {
                                            _log.Info("Checking column [{0}]...VALID", columnName);
                                        }
                                        else
                                        {
                                            _log.Error("Table [{0}] Column name [{1}] Has an invalid text length [{2}]...returning", userSqlTables, columnName, textLength);
                                            return false;
                                        }

                                    }
                                    else
                                    {
                                        // A text column reported with any other type fails here,
                                        // for example varchar, which is not in the accepted pair.
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }

                                    break;
                                // version must be reported as int or its numeric string. No length
                                // check applies.
                                case "version":

                                    if (dataType.Equals("int")
                                    || dataType.Equals("3"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }
                                    break;
                                // Any name outside this table's list fails, even when the column
                                // count was correct. For example, columns id and ver give Count 2
                                // but fail on ver.
                                default:

                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", userSqlTables, columnName);
                                    return false;

                            }//switch name
                        }//for
                        #endregion

                        break;


                    // meces_blockreasons requires exactly an integer id and a 255-length text
                    // blockreason, the same shape as the version table with the types of the two
                    // columns swapped.
                    case "meces_blockreasons":
                        if (dvColumns.Count != 2)
                        {
                            _log.Error("Table [{0}] should have exactly 2 columns only!!", userSqlTables);
                            return false;
                        }

                        #region meces_blockreasons
                        for (i = 0; i < dvColumns.Count; i++)
                        {
                            columnName = dvColumns[i]["COLUMN_NAME"].ToString().ToLower();
                            dataType = dvColumns[i]["DATA_TYPE"].ToString().ToLower();

                            switch (columnName)
                            {

                                case "id":

                                    // id in this table must be int, unlike the version table,
                                    // where a column of the same name must be nvarchar of length
                                    // 255.
                                    if (dataType.Equals("int")
                                    || dataType.Equals("3"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }
                                    break;
                                case "blockreason":
                                    if (dataType.Equals("nvarchar")
                                    || dataType.Equals("130"))
                                    {
                                        // As with the other length-checked text columns, only
                                        // exactly 255 passes. For example, a reported length of
                                        // 256 goes to the error branch with that length in the
                                        // message.
                                        textLength = Convert.ToInt32(dvColumns[i]["CHARACTER_MAXIMUM_LENGTH"]);

                                        if (textLength == 255)
                                        {
                                            _log.Info("Checking column [{0}]...VALID", columnName);
                                        }
                                        else
                                        {
                                            _log.Error("Table [{0}] Column name [{1}] Has an invalid text length [{2}]...returning", userSqlTables, columnName, textLength);
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }



                                    break;
                                // Rejects any column here other than id and blockreason, as in
                                // every other table block.
                                default:

                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", userSqlTables, columnName);
                                    return false;

                            }//switch name
                        }//for
                        #endregion

                        break;


                    // meces_emailusers needs exactly three columns: emailid as text, and type and
                    // userid as int.
                    case "meces_emailusers":
                        if (dvColumns.Count != 3)
                        {
                            _log.Error("Table [{0}] should have exactly 3 columns only!!", userSqlTables);
                            return false;
                        }

                        #region meces_emailusers
                        for (i = 0; i < dvColumns.Count; i++)
                        {
                            columnName = dvColumns[i]["COLUMN_NAME"].ToString().ToLower();
                            dataType = dvColumns[i]["DATA_TYPE"].ToString().ToLower();

                            switch (columnName)
                            {

                                case "emailid":

                                    // emailid is checked for type only. CHARACTER_MAXIMUM_LENGTH
                                    // is not read here, so any declared length passes.
                                    if (dataType.Equals("nvarchar") || dataType.Equals("130"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }
                                    break;
                                case "type":
                                    // type and userid share the same int-or-numeric-string rule
                                    // and differ only in the name they match.
                                    if (dataType.Equals("int") || dataType.Equals("3"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }

                                    break;

                                case "userid":
                                    if (dataType.Equals("int") || dataType.Equals("3"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }

                                    break;

                                default:

                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", userSqlTables, columnName);
                                    return false;

                            }//switch name
                        }//for
                        #endregion

                        break;


                    // meces_malware needs exactly four columns: blockreasonid and pluginid as int,
                    // topthreat as bit, and uniqueguid as text.
                    case "meces_malware":
                        if (dvColumns.Count != 4)
                        {
                            _log.Error("Table [{0}] should have exactly 4 columns only!!", userSqlTables);
                            return false;
                        }

                        #region meces_malware
                        for (i = 0; i < dvColumns.Count; i++)
                        {
                            columnName = dvColumns[i]["COLUMN_NAME"].ToString().ToLower();
                            dataType = dvColumns[i]["DATA_TYPE"].ToString().ToLower();

                            switch (columnName)
                            {

                                case "blockreasonid":

                                    // The two id-style columns here take the same int check used
                                    // throughout this file.
                                    if (dataType.Equals("int") || dataType.Equals("3"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }
                                    break;
                                case "pluginid":
                                    if (dataType.Equals("int") || dataType.Equals("3"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }

                                    break;
                                case "topthreat":

                                    // topthreat is the only column in this table checked against
                                    // the bit form or its numeric string. Any other type,
                                    // including int, fails.
                                    if (dataType.Equals("bit") || dataType.Equals("11"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }

                                    break;

                                case "uniqueguid":
                                    // uniqueguid is checked for its text type only. Its length is
                                    // not read, in this table and in the processed and spam tables
                                    // alike.
                                    if (dataType.Equals("nvarchar") || dataType.Equals("130"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }

                                    break;
                                default:

                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", userSqlTables, columnName);
                                    return false;

                            }//switch name
                        }//for
                        #endregion

                        break;


                    // meces_processed is the widest table, with exactly seven columns. Two of its
                    // text columns, messageid and subject, must be 255 long, and uniqueguid may
                    // have any length.
                    case "meces_processed":
                        if (dvColumns.Count != 7)
                        {
                            _log.Error("Table [{0}] should have exactly 7 columns only!!", userSqlTables);
                            return false;
                        }

                        #region meces_processed
                        for (i = 0; i < dvColumns.Count; i++)
                        {
                            columnName = dvColumns[i]["COLUMN_NAME"].ToString().ToLower();
                            dataType = dvColumns[i]["DATA_TYPE"].ToString().ToLower();

                            switch (columnName)
                            {

                                // The column named datetime must be reported with the datetime
                                // type name or the numeric string shown. The column name and the
                                // type name happen to be the same word.
                                case "datetime":

                                    if (dataType.Equals("datetime") || dataType.Equals("7"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }
                                    break;
                                case "direction":
                                    // direction, serverid and size all take the same int check.
                                    // Their three cases differ only in the name they match.
                                    if (dataType.Equals("int") || dataType.Equals("3"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }

                                    break;

                                case "messageid":

                                    if (dataType.Equals("nvarchar") || dataType.Equals("130"))
                                    {
                                        // messageid follows the same rule as subject below.
                                        // nvarchar of exactly 255 passes, a different length
                                        // fails, and a different type fails before any length is
                                        // read.
                                        textLength = Convert.ToInt32(dvColumns[i]["CHARACTER_MAXIMUM_LENGTH"]);

                                        if (textLength == 255)
                                        {
                                            _log.Info("Checking column [{0}]...VALID", columnName);
                                        }
                                        else
                                        {
                                            _log.Error("Table [{0}] Column name [{1}] Has an invalid text length [{2}]...returning", userSqlTables, columnName, textLength);
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }


                                    break;

                                case "serverid":
                                    if (dataType.Equals("int") || dataType.Equals("3"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }

                                    break;

                                case "size":
                                    if (dataType.Equals("int") || dataType.Equals("3"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }

                                    break;
                                case "subject":
                                    if (dataType.Equals("nvarchar") || dataType.Equals("130"))
                                    {
                                        // subject repeats the exact-255 length rule. With seven
                                        // columns, a failure on subject can come after several
                                        // VALID lines have already been logged for this table.
                                        textLength = Convert.ToInt32(dvColumns[i]["CHARACTER_MAXIMUM_LENGTH"]);

                                        if (textLength == 255)
                                        {
                                            _log.Info("Checking column [{0}]...VALID", columnName);
                                        }
                                        else
                                        {
                                            _log.Error("Table [{0}] Column name [{1}] Has an invalid text length [{2}]...returning", userSqlTables, columnName, textLength);
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }
                                    break;

                                case "uniqueguid":
                                    if (dataType.Equals("nvarchar") || dataType.Equals("130"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }

                                    break;
                                // Any name outside the seven listed fails, including a near miss
                                // such as "message_id".
                                default:

                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", userSqlTables, columnName);
                                    return false;

                            }//switch name
                        }//for
                        #endregion

                        break;


                    // meces_servers needs exactly two columns, an integer id and a servername text
                    // of length 255.
                    case "meces_servers":
                        if (dvColumns.Count != 2)
                        {
                            _log.Error("Table [{0}] should have exactly 2 columns only!!", userSqlTables);
                            return false;
                        }

                        #region meces_servers
                        for (i = 0; i < dvColumns.Count; i++)
                        {
                            columnName = dvColumns[i]["COLUMN_NAME"].ToString().ToLower();
                            dataType = dvColumns[i]["DATA_TYPE"].ToString().ToLower();

                            switch (columnName)
                            {
                                case "id":
                                    if (dataType.Equals("int") || dataType.Equals("3"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }
                                    break;

                                case "servername":
                                    if (dataType.Equals("nvarchar") || dataType.Equals("130"))
                                    {
                                        // servername is the only length-checked column in this
                                        // table. As elsewhere, the length is read after the type
                                        // check passes.
                                        textLength = Convert.ToInt32(dvColumns[i]["CHARACTER_MAXIMUM_LENGTH"]);

                                        if (textLength == 255)
                                        {
                                            _log.Info("Checking column [{0}]...VALID", columnName);
                                        }
                                        else
                                        {
                                            _log.Error("Table [{0}] Column name [{1}] Has an invalid text length [{2}]...returning", userSqlTables, columnName, textLength);
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }
                                    break;

                                default:

                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", userSqlTables, columnName);
                                    return false;

                            }//switch name
                        }//for
                        #endregion

                        break;


                    // meces_spam needs exactly three columns. These are the meces_malware columns
                    // without topthreat, with the same int and text rules.
                    case "meces_spam":
                        if (dvColumns.Count != 3)
                        {
                            _log.Error("Table [{0}] should have exactly 3 columns only!!", userSqlTables);
                            return false;
                        }

                        #region meces_spam
                        for (i = 0; i < dvColumns.Count; i++)
                        {
                            columnName = dvColumns[i]["COLUMN_NAME"].ToString().ToLower();
                            dataType = dvColumns[i]["DATA_TYPE"].ToString().ToLower();

                            switch (columnName)
                            {

                                case "blockreasonid":

                                    // blockreasonid and pluginid take the int check here as in
                                    // meces_malware.
                                    if (dataType.Equals("int") || dataType.Equals("3"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }
                                    break;
                                case "pluginid":
                                    if (dataType.Equals("int") || dataType.Equals("3"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }

                                    break;

                                case "uniqueguid":
                                    if (dataType.Equals("nvarchar") || dataType.Equals("130"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }

                                    break;

                                // A topthreat column in this table would fail here, because it is
                                // not among spam's three names, and the count check alone would
                                // already reject a fourth column.
                                default:

                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", userSqlTables, columnName);
                                    return false;

                            }//switch name
                        }//for
                        #endregion

                        break;


                    // meces_users needs exactly three columns: emailaddress as 255-length text, id
                    // as int and islocal as bit.
                    case "meces_users":
                        if (dvColumns.Count != 3)
                        {
                            _log.Error("Table [{0}] should have exactly 3 columns only!!", userSqlTables);
                            return false;
                        }





                        #region meces_users
                        for (i = 0; i < dvColumns.Count; i++)
                        {
                            columnName = dvColumns[i]["COLUMN_NAME"].ToString().ToLower();
                            dataType = dvColumns[i]["DATA_TYPE"].ToString().ToLower();

                            switch (columnName)
                            {

                                case "emailaddress":
                                    if (dataType.Equals("nvarchar")
                                        || dataType.Equals("130"))
                                    {
                                        // emailaddress is length-checked, unlike emailid in
                                        // meces_emailusers, which accepts any length.
                                        textLength = Convert.ToInt32(dvColumns[i]["CHARACTER_MAXIMUM_LENGTH"]);

                                        if (textLength == 255)
                                        {
                                            _log.Info("Checking column [{0}]...VALID", columnName);
                                        }
                                        else
                                        {
                                            _log.Error("Table [{0}] Column name [{1}] Has an invalid text length [{2}]...returning", userSqlTables, columnName, textLength);
                                            return false;
                                        }


                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }
                                    break;
                                case "id":

                                    // id in this table is int, as in meces_blockreasons and
                                    // meces_servers.
                                    if (dataType.Equals("int") || dataType.Equals("3"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }

                                    break;

                                case "islocal":
                                    // islocal uses the same bit-or-numeric-string rule as
                                    // topthreat.
                                    if (dataType.Equals("bit") || dataType.Equals("11"))
                                    {
                                        _log.Info("Checking column [{0}]...VALID", columnName);
                                    }
                                    else
                                    {
                                        _log.Error("Table [{0}] Column name [{1}] Has an invalid data type [{2}]...returning", userSqlTables, columnName, dataType);
                                        return false;
                                    }
                                    break;
                                default:

                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", userSqlTables, columnName);
                                    return false;
                                    
                            }//switch name
                        }//for
                        #endregion

                        break;

                    // Every name currently in tableNames has its own case above. This branch runs
                    // only for a name added to the array without a case, and such a table then
                    // passes on the existence check alone.
                    default:
                      
                        break;
                }//switch
            }// table looping

            // Reached only when every table in tableNames was found and every one of its columns
            // passed.
            _log.Info("<< CSchemaChecker.CheckSchema");
            return true;
        }// method



        /// <summary>
        /// Checks that all tables are found
        /// </summary>
        public static bool CheckForAllTables(DataTable dtTables)
        {
            // Counts the rows of dtTables whose TABLE_NAME equals one of the expected names. Each
            // row adds at most one, because the inner loop breaks on the first match.
            int okCount = 0;

            foreach (DataRow table in dtTables.Rows)
            {
                for (int counter = 0; counter < tableNames.Length; counter++)
                {
                    // Uses string.Equals, an exact ordinal comparison with no lowercasing, unlike
                    // the column checks. A row reading "Meces_Users" would not be counted.
                    if (table["TABLE_NAME"].ToString().Equals(tableNames[counter]))
                    {
                        okCount++;
                        break;
                    }
                }
            }

            // The count is of matching rows, not distinct names. With each listed table present
            // once, plus any number of other tables, okCount is 8 and the result is true. Missing
            // any one listed table leaves okCount at 7 and gives false.
            if (okCount == tableNames.Length)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns the size of the file at dbPath in megabytes. It returns 0 when the file is not
        /// found, so a missing file and a zero-byte file give the same result.
        /// </summary>
        public static double GetReportingDBSize(string dbPath)
        {
            double size = 0;

            // File.Exists returns false rather than throwing for a null, empty or malformed path,
            // or for one the process cannot access. All of these take the error branch with size
            // left at 0.
            if (File.Exists(dbPath))
            {
                FileInfo fileInfo = new FileInfo(dbPath);
                // The 1024.0 literals make the division floating-point, so fractions are kept. For
                // example, 1,572,864 bytes gives 1536.0 and then 1.5, where integer division would
                // give 1.
                size = (((fileInfo.Length / 1024.0) / 1024.0));
            }
            else
            {
                // A missing file is logged but not thrown. The caller receives 0 and carries on.
                _log.Error("GetReportingDBSize: ERROR: Reporting DB was not found...File Path [{0}]", dbPath);
            }

            // The size is logged on both paths, so a missing file also produces a "DB Size: [0
            // Mb]" line after the error.
            _log.Info("DB Size: [{0} Mb]", size);
            return size;
        }

    }//end of class

}//end of namespace
