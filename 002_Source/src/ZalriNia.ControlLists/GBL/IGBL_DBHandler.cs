using System;
using System.Runtime.InteropServices;

namespace ZalriNia.ControlLists.GBL
{
    /// <summary>
    /// Interface for Global Blacklist DB Handler.
    /// </summary>
    [ComVisible(true)]
    [Guid("18E1E725-099D-4C46-A3E5-FEED5ECCC84C")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IGBL_DBHandler : IDBHandler
    {
        /// <summary>
        /// Adds or updates an entry in the GBL database.
        /// </summary>
        /// <param name="email">The sender's email address.</param>
        /// <param name="type">The type of the entry (1 = Sender's email, 2 = Domain).</param>
        /// <param name="description">A description for the entry.</param>
        bool AddOrUpdate(string email, int type, string description);
        /// <summary>
        /// Determines if the emails are blacklisted.
        /// </summary>
        /// <param name="emailList">An array of email addresses.</param>
        /// <param name="typeList">An array of types.</param>
        /// <returns>true if at least one them is blacklisted.</returns>
        bool AreEmailsBlacklisted(string [] emailList, int [] typeList);

        /// <summary>
        /// Gets all the wildcard entries.
        /// </summary>
        /// <param name="entries">out, array of the requested entries.</param>
        /// <param name="count">out, the number of returned entries.</param>
        void GetWildcardEntries([MarshalAs(UnmanagedType.LPArray)]out Common.WildcardEntry[] entries, out int count);
        /// <summary>
        /// Opens the GBL database. No inserts are allowed until the database is open.
        /// </summary>
        void Open();         
        /// <summary>
        /// Closes the GBL database.
        /// </summary>
        void Close();        
    }
}
