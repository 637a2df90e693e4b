/*
 * Queues multi-node transfer records. An object is serialized to data contract XML and inserted as
 * one row of the Transfers table in a SQL Server Compact database under the control lists folder,
 * along with its source module, action, destination node and two timestamps. The short AddEntry
 * overload supplies an empty destination and the current time for both timestamps, then calls the
 * full overload. Failures inside the database work are logged and reported through the boolean
 * result rather than thrown.
 */
using System;
using System.IO;
using System.Xml;
using System.Runtime.Serialization;

using System.Data.SqlTypes;
using System.Data.SqlServerCe;

using MEC;

using MEC.Configuration.Base;

using MEC.Sid;

using ZalriNia.Logger;

namespace ZalriNia.ControlLists
{
    public static class CMultiNodeHandler
    {
        private static readonly ILoggerEx Log = LogManager.GetLogger("MultiNode.TransferDbWriter");

        internal static string Serialize(object obj)
        {
            // The serializer is chosen by the runtime type of obj, so a derived type is written as
            // itself, and a null obj throws here.
            DataContractSerializer serializer = DataContractSerializerFactory.GetSerializer(obj.GetType());

            using (StringWriter sw = new StringWriter())
            {
                using (XmlTextWriter xmlWr = new XmlTextWriter(sw))
                {
                    serializer.WriteObject(xmlWr, obj);
                    return sw.ToString();
                }
            }
        }

        public static bool AddEntry(object obj, MEC.Configuration.Base.Module module, MEC.Configuration.Base.MultiNodeAction action)
        {
            return AddEntry(obj, module, action, string.Empty, DateTime.Now, DateTime.Now);
        }

        public static bool AddEntry(object obj, MEC.Configuration.Base.Module module, MEC.Configuration.Base.MultiNodeAction action, string server, DateTime timestamp, DateTime prevTimestamp)
        {
            bool bSuccess = true;

            Log.Info(">> AddEntry (Module: [{0}] Action: [{1}])", module.ToString(), action.ToString());

            // SQL datetime columns cannot hold values at or below SqlDateTime.MinValue, such as
            // default(DateTime). So timestamp falls back to the current time, while prevTimestamp
            // is raised to that minimum.
            if (timestamp <= SqlDateTime.MinValue.Value)
            {
                timestamp = DateTime.Now;
            }

            if (prevTimestamp <= SqlDateTime.MinValue.Value)
            {
                prevTimestamp = SqlDateTime.MinValue.Value;
            }

            // Serialization and path building happen before the try block, so their exceptions
            // reach the caller instead of turning into a false result.
            string objData = CMultiNodeHandler.Serialize(obj);

            string fullDBPath = Path.Combine(CHelper.GetControlListsPath(), CHelper.MultiNodeDBName);

            // The store may grow to 2048 MB and waits up to 10000 ms for a lock before failing.
            string strConn = String.Format("Data Source={0}; SSCE:Max Database Size=2048;SSCE:Default Lock Timeout=10000", fullDBPath);

            using (SqlCeConnection conn = new SqlCeConnection(strConn))
            {
                try
                {
                    conn.Open();
                    using (SqlCeCommand cmd = new SqlCeCommand("INSERT INTO [Transfers] ([SourceModule], [Action], [Xml], [DateInputted], [DestNode], [PrevTimestamp]) VALUES (?, ?, ?, ?, ?, ?)", conn))
                    {
                        // The ? placeholders are bound by position, so these Add calls must stay
                        // in the same order as the column list; the enums are stored as their
                        // integer values.
                        cmd.Parameters.Add(new SqlCeParameter("Source", (int)module));
                        cmd.Parameters.Add(new SqlCeParameter("Action", (int)action));
                        cmd.Parameters.Add(new SqlCeParameter("Xml", objData));
                        cmd.Parameters.Add(new SqlCeParameter("DateInputted", timestamp));
                        cmd.Parameters.Add(new SqlCeParameter("DestNode", server));
                        cmd.Parameters.Add(new SqlCeParameter("PrevTimestamp", prevTimestamp));
                        cmd.ExecuteNonQuery();

                        Log.Info("Successfully added entry to db!");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error while adding entry to database. Error Message: {0}", ex.Message);
                    Log.Error("Full error details: {0}", ex.ToString());

                    Log.Error("Source [{0}] Action [{1}] DateInputted [{2}] DestinationNode [{3}] PrevTimeStamp [{4}]", module, action, timestamp, server, prevTimestamp);

                    Log.Error("Xml: {0}", objData);

                    // The full XML and every column value were logged above, so the data of a row
                    // that could not be written remains in the log.
                    bSuccess = false;
                }
                finally
                {
                    conn.Close();
                }
            } // using (SqlCeConnection conn = new SqlCeConnection(strConn))

            Log.Info("<< AddEntry()");

            return bSuccess;
        }

    } // public static class CMultiNodeHandler
} // namespace ZalriNia.ControlLists
