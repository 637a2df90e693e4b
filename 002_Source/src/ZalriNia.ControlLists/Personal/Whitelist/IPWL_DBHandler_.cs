using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZalriNia.ControlLists.Personal.Whitelist
{
    /// <summary>
    /// Personal whitelist database handler interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("9590320B-70BD-4AD1-9E8E-2AF5C477143B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IPWL_DBHandler : IDBHandler
    {
        /// <summary>
        /// Adds an email address for the specified user.
        /// </summary>
        /// <param name="user">The user SID or email address.</param>
        /// <param name="emailToWhitelist">The email to add.</param>
        /// <returns>true if added successfully.</returns>
        bool Add(string user, string emailToWhitelist);

        /// <summary>
        /// Adds or many whitelisted emails.
        /// </summary>
        /// <param name="user">The user SID or email address.</param>
        /// <param name="emailList">An array that contains the list of emails.</param>
        /// <param name="numWhitelisted">An out parameter containing the number of emails whitelisted.</param>
        /// <returns>true if successful.</returns>
        bool Add(string user, string[] emailList, out int numWhitelisted);

        /// <summary>
        /// Deletes all whitelisted emails for a user.
        /// </summary>
        /// <param name="user">The user SID or email address.</param>
        /// <returns>true if successful.</returns>
        bool Delete(string user);

        /// <summary>
        /// Deletes a whitelisted email for a user.
        /// </summary>
        /// <param name="user">The user SID or email address.</param>
        /// <param name="email">The email address to delete.</param>
        /// <returns>true if successful.</returns>
        bool Delete(string user, string email);

        /// <summary>
        /// Deletes whitelisted emails for a user.
        /// </summary>
        /// <param name="user">The user SID or email address.</param>
        /// <param name="emailsToDelete">The list of emails to delete.</param>
        /// <returns>true if successful.</returns>
        bool Delete(string user, List<string> emailsToDelete);

        /// <summary>
        /// Determines if the email is whitelisted.
        /// </summary>
        /// <param name="user">The user email address to check.</param>
        /// <param name="emailToCheck">The sender email address to check.</param>
        /// <returns>true if Whiteisted.</returns>
        bool IsEmailWhitelisted(string user, string emailToCheck);
                
        /// <summary>
        /// Determines if the email is whitelisted (wildcard check included.
        /// </summary>
        /// <param name="user">The user email address to check.</param>
        /// <param name="emailToCheck">The sender email address to check.</param>
        /// <param name="wildCardCheck">true to perform a wildcard check.</param>
        /// <returns>true if Whitelisted.</returns>
        bool IsEmailWhitelisted(string user, string emailToCheck, bool wildCardCheck);

        /// <summary>
        /// Gets all the SIDs that have whitelisted emails in the database.
        /// </summary>
        /// <returns>Array of SIDs.</returns>
        List<string> GetWhitelistSIDs();

        /// <summary>
        /// Gets all the whitelisted emails of the specified user.
        /// </summary>
        /// <param name="user">The user email address or SID.</param>
        /// <returns>Array of emails.</returns>
        List<string> GetWhitelistedEmails(string user);
               
        /// <summary>
        /// Gets a page of the list of whitelisted emails in the database and the associated SID.
        /// </summary>
        /// <param name="pageNumber">The page number.</param>
        /// <param name="pageSize">The page size.</param>
        /// <returns>List of emails dictionary with SID as keys and list of associated emails as values.</returns>
        Dictionary<string, List<string>> GetWhitelistedEmails(int pageNumber, int pageSize);

        /// <summary>
        /// Gets a page of the list of whitelisted emails in the database that belongs to the specified SID or Email User.
        /// </summary>
        /// <param name="emailOrSid">The user email address or SID.</param>
        /// <param name="pageNumber">The page number.</param>
        /// <param name="pageSize">The page size.</param>
        /// <returns>List of emails.</returns>
        List<string> GetWhitelistedEmails(string emailOrSid, int pageNumber, int pageSize);

        /// <summary>
        /// Gets the number of whitelisted emails in ther database.
        /// </summary>
        /// <returns>The number of whitelisted emails.</returns>
        int GetNumberOfWhitelistedEmails();

        /// <summary>
        /// Gets the number of whitelisted emails in ther database for the specified user.
        /// </summary>
        /// <param name="email">The user email or SID.</param>
        int GetNumberOfWhitelistedEmails(string email);
    }
}
