using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZalriNia.ControlLists.AWL
{
    /// <summary>
    /// Interface for Advanced Whitelist DB Handler.
    /// </summary>
    [Guid("59AC5F10-F998-471E-AC19-9569687AEF4C"), ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAWL_DBHandler : IDBHandler
    {
        /// <summary>
        /// Add to or update an entry in the AWL database.
        /// </summary>
        /// <param name="email">The email address to add or update.</param>
        /// <param name="count">The count.</param>
        /// <returns>true if successful.</returns>
        bool AddOrUpdate(string email, int count);
        /// <summary>
        /// Delete an entry from the AWL database.
        /// </summary>
        /// <param name="email">The email address to delete.</param>
        /// <returns>true if successful.</returns>
        bool Delete(string email);
        /// <summary>
        /// Performs a clean up of the AWL database.
        /// </summary>
        /// <param name="maxRecords">The maximum number of records allowed in the AWL database.</param>
        /// <returns>true if successful.</returns>
        bool PerformCleanUp(int maxRecords);

        /// <summary>
        /// Determines if the emails belongs to whitelisted.
        /// </summary>
        /// <param name="emailList">An array that contains the list of emails.</param>
        /// <returns>true if at least one them are whitelisted.</returns>
        bool AreEmailsAutoWhitelisted(string[] emailList);

        /// <summary>
        /// Determines if the emails belongs to whitelisted (wildcard check included).
        /// </summary>
        /// <param name="emailList">An array that contains the list of emails.</param>
        /// <returns>true if at least one them are whitelisted.</returns>
        bool AreEmailsAutoWhitelistWildCarded(string[] emailList);
    }
}
