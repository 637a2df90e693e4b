/*
 * Checks that a SQL Server database holds the expected reporting tables by reading a DataView
 * where each row describes one column, through the fields TABLE_NAME, COLUMN_NAME, DATA_TYPE and,
 * for text columns, CHARACTER_MAXIMUM_LENGTH. CheckSchema walks the inherited TableNames list and
 * narrows the view to one table at a time through its RowFilter. For each table it applies that
 * table's fixed rules: an exact column count, a set of accepted column names in any order, a type
 * per column and an allowed length for each nvarchar column. The first mismatch is logged through
 * the inherited _log and ends the check with false, and true comes back only when every listed
 * table passes. The view is changed in place, so the caller's RowFilter is left on the last table
 * examined.
 */
using System;
using System.Data;

namespace ZalriNia.Reporting
{
    /// <summary>
    /// SQL Server implementation of SchemaChecker; it holds no state of its own and relies on the
    /// inherited TableNames list and _log logger.
    /// </summary>
    public class MsSqlSchemaChecker : SchemaChecker
    {
        // returns true if the schema check passes
        public override Boolean CheckSchema(DataView dataView)
        {
            // This entry line pairs with the exit line at the end of the method; every failure
            // returns early, so a log that shows this line without the closing one means the check
            // failed or threw.
            _log.Info(">> MsSqlSchemaChecker.CheckSchema");

            // A null view gives false before any table is examined rather than an exception; an
            // empty but non-null view instead fails on the first table's not-found test, unless
            // TableNames is empty.
            if (dataView == null)
            {
                _log.Error("There are no columns!");
                return false;
            }

            // Tables are checked in the order TableNames yields them and the method stops at the
            // first failure, so tables after a failing one are never checked or logged. If
            // TableNames is empty the loop body never runs and the method returns true without
            // reading the view.
            foreach (String tableName in TableNames)
            {
                // These locals are reassigned for every row inside each table's case;
                // max_char_length is set only for nvarchar columns, after their type test has
                // passed.
                String column_name;
                String data_type;
                Int32 max_char_length;

                _log.Info("Check table [{0}]", tableName);

                // Setting RowFilter narrows both Count and the row indexer to the rows whose
                // TABLE_NAME equals this name, so the per-table code below sees only its own
                // columns; the string comparison in the filter follows the underlying DataTable's
                // CaseSensitive setting.
                dataView.RowFilter = "TABLE_NAME = '" + tableName + "'";
                // Zero rows after filtering means the view describes no column of this table,
                // which is reported as a missing table.
                if (dataView.Count == 0)
                {
                    _log.Error("Table [{0}] was not found!", tableName);
                    return false;
                }

                // The switch compares tableName exactly and case-sensitively with lowercase
                // literals, so a mixed-case name in TableNames falls to the default branch and
                // fails even when the filter has matched rows for it. Each case checks the column
                // count first and then examines every row.
                switch (tableName)
                {
                    // Expected columns are id as int and blockreason as nvarchar of length 255.
                    // The count test and the per-name switch together pin down the column set on
                    // the premise that each column name appears at most once among the filtered
                    // rows.
                    case "meces_blockreasons":
                    {
                        // the table must have 2 columns
                        if (dataView.Count != 2)
                        {
                            // Too few and too many rows both fail here, before any row is read, so
                            // a missing column is reported as a count error rather than by its
                            // name.
                            _log.Error("Table [{0}] does not have exactly 2 columns!", tableName);
                            return false;
                        }

                        // check the column types - ORDER INDEPENDENT
                        for (int j = 0; j < dataView.Count; j++)
                        {
                            // Names are lowercased before matching, so ID, Id and id are all
                            // accepted; ToLower uses the current culture.
                            column_name = dataView[j]["COLUMN_NAME"].ToString().ToLower();
                            // Types are compared as bare names such as int or nvarchar, with the
                            // length read from its own field, so a type string carrying a length
                            // suffix would not match.
                            data_type = dataView[j]["DATA_TYPE"].ToString().ToLower();

                            // A column name with no case here reaches default and fails the whole
                            // check, which rules out extra or renamed columns. The break in each
                            // case only leaves this switch, so the for loop goes on to the next
                            // row.
                            switch (column_name)
                            {
                                case "id":
                                {
                                    // the data type must be "int"
                                    if (!data_type.Equals("int"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}] has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    // The VALID line is logged once per column, so a passing run
                                    // writes one such line for every checked column.
                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "blockreason":
                                {
                                    // the data type must be of type "nvarchar"
                                    if (!data_type.Equals("nvarchar"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    // The length is read only after the type is confirmed as
                                    // nvarchar; if the field held DBNull, Convert.ToInt32 would
                                    // throw InvalidCastException rather than return 0. A value of
                                    // -1, which SQL Server reports for nvarchar(max), fails the
                                    // 255 test like any other length.
                                    max_char_length = Convert.ToInt32(dataView[j]["CHARACTER_MAXIMUM_LENGTH"]);
                                    // the maximum length of the input varchar has to be 255
                                    if (max_char_length != 255)
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid text length [{2}]...returning", tableName, column_name, max_char_length);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                default:
                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", tableName, column_name);
                                    return false;
                            }
                        }
                        // This break leaves the table switch once all rows have passed and moves
                        // on to the next table name.
                        break;
                    }
                    // Expected columns are userid as int, emailid as nvarchar of length 40 or 50,
                    // and type as int.
                    case "meces_emailusers":
                    {
                        // the table must have 3 columns
                        if (dataView.Count != 3)
                        {
                            _log.Error("Table [{0}] does not have exactly 3 columns!", tableName);
                            return false;
                        }

                        // check the column types - ORDER INDEPENDENT
                        for (int j = 0; j < dataView.Count; j++)
                        {
                            column_name = dataView[j]["COLUMN_NAME"].ToString().ToLower();
                            data_type = dataView[j]["DATA_TYPE"].ToString().ToLower();

                            switch (column_name)
                            {
                                case "userid":
                                {
                                    if (!data_type.Equals("int"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "emailid":
                                {
                                    if (!data_type.Equals("nvarchar"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    max_char_length = Convert.ToInt32(dataView[j]["CHARACTER_MAXIMUM_LENGTH"]);
                                    // The condition is true only when the length matches neither
                                    // allowed value: a length of 50 gives (true && false), which
                                    // is false, so the column passes; 45 gives (true && true),
                                    // which is true, so the column fails.
                                    if ((max_char_length != 40) && (max_char_length != 50))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid text length [{2}]...returning", tableName, column_name, max_char_length);
                                        return false;
                                    }
                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "type":
                                {
                                    if (!data_type.Equals("int"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                default:
                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", tableName, column_name);
                                    return false;
                            }
                        }
                        break;
                    }
                    // Expected columns are blockreasonid and pluginid as int, uniqueguid as
                    // nvarchar of length 40, 50 or 255, and topthreat as bit. The same column name
                    // can carry different rules in different tables: uniqueguid accepts 255 here
                    // but not in meces_processed.
                    case "meces_malware":
                    {
                        // the table must have 4 columns
                        if (dataView.Count != 4)
                        {
                            _log.Error("Table [{0}] does not have exactly 4 columns!", tableName);
                            return false;
                        }

                        // check the column types - ORDER INDEPENDENT
                        for (int j = 0; j < dataView.Count; j++)
                        {
                            column_name = dataView[j]["COLUMN_NAME"].ToString().ToLower();
                            data_type = dataView[j]["DATA_TYPE"].ToString().ToLower();

                            switch (column_name)
                            {
                                case "blockreasonid":
                                {
                                    if (!data_type.Equals("int"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }
                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "pluginid":
                                {
                                    if (!data_type.Equals("int"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }
                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "uniqueguid":
                                {
                                    if (!data_type.Equals("nvarchar"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}] Has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    max_char_length = Convert.ToInt32(dataView[j]["CHARACTER_MAXIMUM_LENGTH"]);
                                    // All three inequalities must hold for the column to fail, so
                                    // 255 passes, while a length of 100 differs from 40, 50 and
                                    // 255 and is rejected.
                                    if ((max_char_length != 40) && (max_char_length != 50) && (max_char_length != 255))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid text length [{2}]...returning", tableName, column_name, max_char_length);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                // Only the type string is compared here; no nullability field is
                                // read for any column.
                                case "topthreat":
                                {
                                    if (!data_type.Equals("bit"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                default:
                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", tableName, column_name);
                                    return false;
                            }
                        }
                        break;
                    }
                    // Expected columns are datetime as datetime; direction, serverid and size as
                    // int; messageid and subject as nvarchar of length 255; and uniqueguid as
                    // nvarchar of length 40 or 50.
                    case "meces_processed":
                    {
                        // the table must have 7 columns
                        if (dataView.Count != 7)
                        {
                            _log.Error("Table [{0}] does not have exactly 7 columns!", tableName);
                            return false;
                        }

                        // check the column types - ORDER INDEPENDENT
                        for (int j = 0; j < dataView.Count; j++)
                        {
                            column_name = dataView[j]["COLUMN_NAME"].ToString().ToLower();
                            data_type = dataView[j]["DATA_TYPE"].ToString().ToLower();

                            switch (column_name)
                            {
                                // The column named datetime is matched by name first and its type
                                // is then compared separately, so a datetime2 or smalldatetime
                                // column fails because the lowercased type must equal datetime
                                // exactly.
                                case "datetime":
                                {
                                    if (!data_type.Equals("datetime"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "direction":
                                {
                                    if (!data_type.Equals("int"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                // messageid and subject follow the same rule of nvarchar with
                                // length 255; any other length fails, whether larger or smaller.
                                case "messageid":
                                {
                                    if (!data_type.Equals("nvarchar"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    max_char_length = Convert.ToInt32(dataView[j]["CHARACTER_MAXIMUM_LENGTH"]);
                                    if (max_char_length != 255)
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid text length [{2}]...returning", tableName, column_name, max_char_length);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "serverid":
                                {
                                    if (!data_type.Equals("int"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "size":
                                {
                                    if (!data_type.Equals("int"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "subject":
                                {
                                    if (!data_type.Equals("nvarchar"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    max_char_length = Convert.ToInt32(dataView[j]["CHARACTER_MAXIMUM_LENGTH"]);
                                    if (max_char_length != 255)
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid text length [{2}]...returning", tableName, column_name, max_char_length);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "uniqueguid":
                                {
                                    if (!data_type.Equals("nvarchar"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    max_char_length = Convert.ToInt32(dataView[j]["CHARACTER_MAXIMUM_LENGTH"]);
                                    // Unlike the uniqueguid rule in meces_malware and meces_spam,
                                    // 255 is rejected here: (255 != 40) && (255 != 50) is true.
                                    if ((max_char_length != 40) && (max_char_length != 50))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid text length [{2}]...returning", tableName, column_name, max_char_length);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                default:
                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", tableName, column_name);
                                    return false;
                            }
                        }
                        break;
                    }
                    // Expected columns are id as int and servername as nvarchar of length 255, the
                    // same rules as meces_blockreasons under a different text column name.
                    case "meces_servers":
                    {
                        // the table must have 2 columns
                        if (dataView.Count != 2)
                        {
                            _log.Error("Table [{0}] does not have exactly 2 columns!", tableName);
                            return false;
                        }

                        // check the column types - ORDER INDEPENDENT
                        for (int j = 0; j < dataView.Count; j++)
                        {
                            column_name = dataView[j]["COLUMN_NAME"].ToString().ToLower();
                            data_type = dataView[j]["DATA_TYPE"].ToString().ToLower();

                            switch (column_name)
                            {
                                case "id":
                                {
                                    // the data type must be "int"
                                    if (!data_type.Equals("int"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "servername":
                                {
                                    // the data type must be of type "nvarchar"
                                    if (!data_type.Equals("nvarchar"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    max_char_length = Convert.ToInt32(dataView[j]["CHARACTER_MAXIMUM_LENGTH"]);
                                    // the maximum length of the input varchar has to be 255
                                    if (max_char_length != 255)
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid text length [{2}]...returning", tableName, column_name, max_char_length);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                default:
                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", tableName, column_name);
                                    return false;
                            }
                        }
                        break;
                    }
                    // Expected columns are blockreasonid as int, pluginid as int and uniqueguid as
                    // nvarchar of length 40, 50 or 255, the same rules as the matching
                    // meces_malware columns but without topthreat, so the count must be 3.
                    case "meces_spam":
                    {
                        // the table must have 3 columns
                        if (dataView.Count != 3)
                        {
                            _log.Error("Table [{0}] does not have exactly 3 columns!", tableName);
                            return false;
                        }

                        // check the column types - ORDER INDEPENDENT
                        for (int j = 0; j < dataView.Count; j++)
                        {
                            column_name = dataView[j]["COLUMN_NAME"].ToString().ToLower();
                            data_type = dataView[j]["DATA_TYPE"].ToString().ToLower();

                            switch (column_name)
                            {
                                case "blockreasonid":
                                {
                                    if (!data_type.Equals("int"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }
                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "pluginid":
                                {
                                    if (!data_type.Equals("int"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }
                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "uniqueguid":
                                {
                                    if (!data_type.Equals("nvarchar"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    max_char_length = Convert.ToInt32(dataView[j]["CHARACTER_MAXIMUM_LENGTH"]);
                                    // As in meces_malware, a length of 40, 50 or 255 passes, and
                                    // any other value makes all three inequalities true and fails
                                    // the check.
                                    if ((max_char_length != 40) && (max_char_length != 50) && (max_char_length != 255))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid text length [{2}]...returning", tableName, column_name, max_char_length);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                default:
                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", tableName, column_name);
                                    return false;
                            }
                        }
                        break;
                    }
                    // Expected columns are emailaddress as nvarchar of length 255, id as int and
                    // islocal as bit; the order of cases in the switch is irrelevant because each
                    // row is matched by its name.
                    case "meces_users":
                    {
                        // the table must have 3 columns
                        if (dataView.Count != 3)
                        {
                            _log.Error("Table [{0}] does not have exactly 3 columns!", tableName);
                            return false;
                        }

                        // check the column types - ORDER INDEPENDENT
                        for (int j = 0; j < dataView.Count; j++)
                        {
                            column_name = dataView[j]["COLUMN_NAME"].ToString().ToLower();
                            data_type = dataView[j]["DATA_TYPE"].ToString().ToLower();

                            switch (column_name)
                            {
                                case "emailaddress":
                                {
                                    // the data type must be of type "nvarchar"
                                    if (!data_type.Equals("nvarchar"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    max_char_length = Convert.ToInt32(dataView[j]["CHARACTER_MAXIMUM_LENGTH"]);
                                    // the maximum length of the input varchar has to be 255
                                    if (max_char_length != 255)
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid text length [{2}]...returning", tableName, column_name, max_char_length);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                case "id":
                                {
                                    // the data type must be "int"
                                    if (!data_type.Equals("int"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                // Here islocal must be exactly bit; a tinyint or int column with
                                // the same name fails.
                                case "islocal":
                                {
                                    // the data type must be "bit"
                                    if (!data_type.Equals("bit"))
                                    {
                                        _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                        return false;
                                    }

                                    _log.Info("Checking column [{0}]...VALID", column_name);
                                    break;
                                }
                                default:
                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", tableName, column_name);
                                    return false;
                            }
                        }
                        break;
                    }
                    // Expected columns are id and version. Here id must be nvarchar of length 255,
                    // not int as in the other tables, so each column rule belongs to its table's
                    // case and cannot be shared across tables.
                    case "landetro_dle_db_version":
                    {
                        // the table must have 2 columns
                        if (dataView.Count != 2)
                        {
                            _log.Error("Table [{0}] does not have exactly 2 columns!", tableName);
                            return false;
                        }

                        // check the column types - ORDER INDEPENDENT
                        for (int j = 0; j < dataView.Count; j++)
                        {
                            column_name = dataView[j]["COLUMN_NAME"].ToString().ToLower();
                            data_type = dataView[j]["DATA_TYPE"].ToString().ToLower();

                            switch (column_name)
                            {
                                case "id":
                                    {
                                        // the data type must be of type "nvarchar"
                                        if (!data_type.Equals("nvarchar"))
                                        {
                                            _log.Error("Table [{0}], column name [{1}] has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                            return false;
                                        }

                                        // As in the other cases, the length is read only after the
                                        // type test has confirmed nvarchar, and only 255 passes.
                                        max_char_length = Convert.ToInt32(dataView[j]["CHARACTER_MAXIMUM_LENGTH"]);
                                        // the maximum length of the input varchar has to be 255
                                        if (max_char_length != 255)
                                        {
                                            _log.Error("Table [{0}], column name [{1}] has an invalid maximum character length [{2}]...returning", tableName, column_name, max_char_length);
                                            return false;
                                        }

                                        _log.Info("Checking Column [{0}]...VALID", column_name);
                                        break;
                                    }
                                case "version":
                                    {
                                        // the data type must be "int"
                                        if (!data_type.Equals("int"))
                                        {
                                            _log.Error("Table [{0}], column name [{1}], has an invalid data type [{2}]...returning", tableName, column_name, data_type);
                                            return false;
                                        }

                                        _log.Info("Checking column [{0}]...VALID", column_name);
                                        break;
                                    }
                                default:
                                    _log.Error("Table [{0}] has an invalid column name [{1}]...returning", tableName, column_name);
                                    return false;
                            }
                        }
                        break;
                    }
                    // A name in TableNames whose rows exist in the view but which has no case here
                    // fails the check, so adding a table to that list also requires adding a case
                    // with its rules.
                    default:
                        _log.Error("Invalid table found [{0}]...returning", tableName);
                        return false;
                }
            }

            // Reached only when every table in TableNames has passed its count, name, type and
            // length tests.
            _log.Info("<< MsSqlSchemaChecker.CheckSchema");

            return true;
        }
    }
}
