using System;
using System.Runtime.InteropServices;

namespace ZalriNia.ControlLists.GWL
{
    /// <summary>
    /// Global white list database handler interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("D15EB410-02FC-4C3E-996B-EE997686C353")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IGWL_DBHandler : IDBHandler
    {
        /// <summary>
        /// Adds or updates an entry in the GWL database.
        /// </summary>
        /// <param name="email">The sender's email address.</param>
        /// <param name="type">The type of the entry (1 = Sender's email, 2 = Domain).</param>
        /// <param name="description">A description for the entry.</param>
        bool AddOrUpdate(string email, int type, string description);

        /// <summary>
        /// Determines if the emails are whitelisted.
        /// </summary>
        /// <param name="emailList">An array of email addresses.</param>
        /// <param name="typeList">An array of types.</param>
        /// <returns>true if at least one them is whitelisted.</returns>
        bool AreEmailsWhitelisted(string[] emailList, int[] typeList);
        /// <summary>
        /// Gets all the wildcard entries.
        /// </summary>
        /// <param name="entries">out, array of the requested entries.</param>
        /// <param name="count">out, the number of returned entries.</param>
        void GetWildcardEntries([MarshalAs(UnmanagedType.LPArray)]out Common.WildcardEntry[] entries, out int count);
        /// <summary>
        /// Opens the GWL database. No inserts are allowed until the database is open.
        /// </summary>
        void Open();
        /// <summary>
        /// Closes the GWL database.
        /// </summary>
        void Close();
    }
}
