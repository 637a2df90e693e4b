/*
 * Holds one auto-whitelist entry (an address, a count and a time), with constructors that fill in
 * the missing values step by step.
 */
using System;

namespace MEC.Configuration.Base.ControlLists
{
    /// <summary>
    /// An entry of the auto-whitelist: an address and how often it was seen.
    /// </summary>
    public class AutoWhitelist
    {
        public AutoWhitelist()
        {
        }

        /// <summary>
        /// Chains through the two-argument constructor, so an address alone gets count 0 and the
        /// current local time.
        /// </summary>
        public AutoWhitelist(string email)
            : this(email, 0)
        {
        }

        public AutoWhitelist(string email, int count)
            : this(email, count, DateTime.Now)
        {
        }

        public AutoWhitelist(string email, int count, DateTime timeStamp)
        {
            Email = email;
            Count = count;
            TimeStamp = timeStamp;
        }

        public virtual int Id { get; set; }
        public virtual string Email { get; set; }
        public virtual int Count { get; set; }
        public virtual DateTime TimeStamp { get; set; }
    }
}
