/*
 * Holds the HTML sanitizer switches plus its whitelist and exclusion lists.
 */
using System.Collections.Generic;

namespace MEC.Configuration.Base.HtmlSanitizer
{
    /// <summary>
    /// The HTML sanitizer settings, with its whitelist and exclusions.
    /// </summary>
    public class HtmlSanitizerObj
    {
        /// <summary>
        /// Starts both lists empty so callers can add entries without a null check; the public
        /// setters can still replace them with null.
        /// </summary>
        public HtmlSanitizerObj()
        {
            Exclusions = new List<HtmlExclusionEntry>();
            WhiteList = new List<HtmlWhiteListEntry>();
        }

        public virtual string ID { get; set; }
        public virtual bool IsEnabled { get; set; }
        public virtual bool ScanInbound { get; set; }
        public virtual bool ScanOutbound { get; set; }
        public virtual bool ExSpf { get; set; }
        public virtual IList<HtmlExclusionEntry> Exclusions { get; set; }
        public virtual IList<HtmlWhiteListEntry> WhiteList { get; set; }
    }
}
