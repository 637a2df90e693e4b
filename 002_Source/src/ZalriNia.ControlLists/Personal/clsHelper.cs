/*
 * Caches SID strings per email address with a last-read time, and can render a SID byte array as
 * text. GetSID passes the address straight to GetSId.GetSIDFromEmail without using the cache.
 * GetSIDFromCache reads the cache, refreshes the hit's time, then may purge entries left unread
 * past the retention period. The cache and the cleanup time are plain fields shared by these
 * methods without locking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using ZalriNia.Logger;

using MEC.Sid;

namespace ZalriNia.ControlLists.Personal
{
    public class CHelperClass
    {
        private ILoggerEx _log;
        DateTime _lastCleanUp;

        /// <summary>
        /// Being a struct, a copy read from the dictionary must be written back for a changed time
        /// to stick.
        /// </summary>
        private struct SIDTime
        {
            private string sSID;
            private DateTime sLastAccessed;
            public SIDTime(string SID, DateTime lastAccessed)
            {
                sSID = SID;
                sLastAccessed = lastAccessed;
            }
            public string SID
            {
                get { return sSID; }
                set { sSID = value; }
            }
            public DateTime LastAccessed
            {
                get { return sLastAccessed; }
                set { sLastAccessed = value; }
            }
        }
        /// <summary>
        /// Days an entry may go unread before a cleanup pass removes it.
        /// </summary>
        private const int cmDictionaryRetentionDays = 30;
        /// <summary>
        /// Days that must pass after _lastCleanUp before a cache hit scans for stale entries.
        /// </summary>
        private const int cmCleanUpFrequency = 10;

        // dictionary to hold sids. key is email address while content is the sid
        private Dictionary<string, SIDTime> _sid;

        public CHelperClass(ILoggerEx log)
        {
            _log = log;
            _sid = new Dictionary<string, SIDTime>();

            _lastCleanUp = DateTime.Now;
        }

        public string GetSID(string email)
        {
            return GetSId.GetSIDFromEmail(email);
        }
        /// <summary>
        /// Returns the cached SID, or an empty string on a miss; keys use the dictionary's default
        /// case-sensitive comparer.
        /// </summary>
        private string GetSIDFromCache(string email)
        {
            _log.Info(">> GetSIDFromCache({0})", email);
            if (_sid.ContainsKey(email))
            {
                // The indexer yields a copy, so the new time reaches the cache only through the
                // remove and re-add below.
                SIDTime sidtime = _sid[email];
                _log.Info("<< GetSIDFromCache({0})", sidtime.SID);
                // remove nd replace entry so the lastaccessed field get updated
                _sid.Remove(email);
                sidtime.LastAccessed = DateTime.Now;
                _sid.Add(email, sidtime);

                // perform dictionary cleanup
                PerformDictionaryCleanUp();

                return sidtime.SID;
            }

            _log.Info("<< GetSIDFromCache(SID was not found in cache)");
            return string.Empty;
        }

        /// <summary>
        /// Perform cleanup dictionary
        /// </summary>
        private void PerformDictionaryCleanUp()
        {
            // A cache built on day 0 scans on a hit at day 11 but not on a hit at day 9.
            if (_lastCleanUp.AddDays(cmCleanUpFrequency) < DateTime.Now)
            {
                _log.Info(">> PerformDictionaryCleanUp()");
                // remove the entry
                ArrayList removeEntries = new ArrayList();
                // Keys are collected first because removing from a Dictionary while enumerating
                // its keys throws InvalidOperationException.
                foreach (string email in _sid.Keys)
                {
                    if (_sid[email].LastAccessed.AddDays(cmDictionaryRetentionDays) < DateTime.Now)
                    {
                        removeEntries.Add(email);
                    }
                }
                foreach (string email in removeEntries)
                {
                    _sid.Remove(email);
                }
                _log.Info("<< PerformDictionaryCleanUp(SUCCESS)");
            }
        }


        /// <summary>
        /// Any exception, such as a null array or one shorter than its header or its claimed
        /// sub-authorities, is logged and yields an empty string.
        /// </summary>
        private string ConvertByteToStringSid(Byte[] sidBytes)
        {
            StringBuilder strSid = new StringBuilder();
            strSid.Append("S-");
            try
            {
                strSid.Append(sidBytes[0].ToString());
                if (sidBytes[6] != 0 || sidBytes[5] != 0)
                {
                    string authority = string.Format("0x{0:2x}{1:2x}{2:2x}{3:2x}{4:2x}{5:2x}", sidBytes[1], sidBytes[2], sidBytes[3], sidBytes[4], sidBytes[5], sidBytes[6]);
                    strSid.Append("-");
                    strSid.Append(authority);
                }
                else
                {
                    // With bytes 5 and 6 both zero, bytes 1 to 4 form a little-endian number:
                    // 5,0,0,0 gives 5.
                    long authority = sidBytes[1] + (sidBytes[2] << 8) + (sidBytes[3] << 16) + (sidBytes[4] << 24);
                    strSid.Append("-");
                    strSid.Append(authority.ToString());
                }
                //next byte is the count of sub-authorities
                int subAuthorityCount = Convert.ToInt32(sidBytes[7]);

                // Byte 7 holds the sub-authority count, and each sub-authority is four bytes from
                // offset 8 onward; a count of 2 reads offsets 8 and 12, so the array needs 16
                // bytes.
                int byteOffset = 8;
                UInt32 tempBuffer;
                for (int i = 0; i < subAuthorityCount; i++)
                {
                    //4 bytes for each sub auth
                    tempBuffer = BitConverter.ToUInt32(sidBytes, byteOffset);
                    strSid.Append("-");
                    strSid.Append(tempBuffer.ToString());
                    byteOffset += 4;
                }
            }
            catch (System.Exception ex)
            {
                _log.Error("Error: ConvertByteToStringSid() Failed - Error Message: " + ex.Message);
                _log.Error("Error: ConvertByteToStringSid() Failed - Full Details: " + ex);
                return string.Empty;
            }
            return strSid.ToString();
        }
    }
}
