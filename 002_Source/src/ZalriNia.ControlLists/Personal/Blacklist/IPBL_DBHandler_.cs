using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZalriNia.ControlLists.Personal.Blacklist
{
    /// <summary>
    /// Personal blacklist database handler interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("19C5B5E6-B060-4128-9954-885170DFAE4C")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IPBL_DBHandler : IDBHandler
    {
        /// <summary>
        /// Adds an email address for the specified user.
        /// </summary>
        /// <param name="user">The user SID or email address.</param>
        /// <param name="emailToBlacklist">The email to add.</param>
        /// <returns>true if added successfully.</returns>
        bool Add(string user, string emailToBlacklist);

        /// <summary>
        /// Adds or many blacklisted emails.
        /// </summary>
        /// <param name="user">The user SID or email address.</param>
        /// <param name="emailList">An array that contains the list of emails.</param>
        /// <param name="numBlacklisted">An out parameter containing the number of emails blacklisted.</param>
        /// <returns>true if successful.</returns>
        bool Add(string user, string[] emailList, out int numBlacklisted);

        /// <summary>
        /// Deletes all blacklisted emails for a user.
        /// </summary>
        /// <param name="user">The user SID or email address.</param>
        /// <returns>true if successful.</returns>
        bool Delete(string user);

        /// <summary>
        /// Deletes a blacklisted email for a user.
        /// </summary>
        /// <param name="user">The user SID or email address.</param>
        /// <param name="email">The email address to delete.</param>
        /// <returns>true if successful.</returns>
        bool Delete(string user, string email);

        /// <summary>
        /// Deletes blacklisted emails for a user.
        /// </summary>
        /// <param name="user">The user SID or email address.</param>
        /// <param name="emailsToDelete">The list of emails to delete.</param>
        /// <returns>true if successful.</returns>
        bool Delete(string user, List<string> emailsToDelete);

        /// <summary>
        /// Determines if the email is blacklisted.
        /// </summary>
        /// <param name="userEmail">The user email address to check.</param>
        /// <param name="emailToCheck">The sender email address to check.</param>
        /// <returns>true if blacklisted.</returns>
        bool IsEmailBlacklisted(string userEmail, string emailToCheck);

        /// <summary>
        /// Determines if the email is blacklisted (wildcard check included.
        /// </summary>
        /// <param name="userEmail">The user email address to check.</param>
        /// <param name="emailToCheck">The sender email address to check.</param>
        /// <param name="wildCardCheck">true to perform a wildcard check.</param>
        /// <returns>true if blacklisted.</returns>
        bool IsEmailBlacklisted(string userEmail, string emailToCheck, bool wildCardCheck);

        /// <summary>
        /// Gets all the SIDs that have blacklisted emails in the database.
        /// </summary>
        /// <returns>Array of SIDs.</returns>
        List<string> GetBlacklistSIDs();

        /// <summary>
        /// Gets all the blacklisted emails of the specified user.
        /// </summary>
        /// <param name="user">The user email address or SID.</param>
        /// <returns>Array of emails.</returns>
        List<string> GetBlacklistedEmails(string user);

        /// <summary>
        /// Gets a page of the list of blacklisted emails in the database and the associated SID.
        /// </summary>
        /// <param name="pageNumber">The page number.</param>
        /// <param name="pageSize">The page size.</param>
        /// <returns>List of emails dictionary with SID as keys and list of associated emails as values.</returns>
        Dictionary<string, List<string>> GetBlacklistedEmails(int pageNumber, int pageSize);

        /// <summary>
        /// Gets a page of the list of blacklisted emails in the database that belongs to the specified SID or Email User.
        /// </summary>
        /// <param name="emailOrSid">The user email address or SID.</param>
        /// <param name="pageNumber">The page number.</param>
        /// <param name="pageSize">The page size.</param>
        /// <returns>List of emails.</returns>
        List<string> GetBlacklistedEmails(string emailOrSid, int pageNumber, int pageSize);

        /// <summary>
        /// Gets the number of blacklisted emails in ther database.
        /// </summary>
        /// <returns>The number of blacklisted emails.</returns>
        int GetNumberOfBlacklistedEmails();

        /// <summary>
        /// Gets the number of blacklisted emails in ther database for the specified user.
        /// </summary>
        /// <param name="email">The user email or SID.</param>
        int GetNumberOfBlacklistedEmails(string email);
    }
}
