/*
 * Holds one local domain entry with its description and the DKIM settings kept alongside it, all
 * as plain virtual properties.
 */
namespace MEC.Configuration.Base
{
    /// <summary>
    /// A local domain of the antispam configuration (table domain_list), with its DKIM signing settings.
    /// </summary>
    public class MELocalDomain
    {
        public virtual int ID { get; set; }
        public virtual string Entry { get; set; }
        public virtual string Description { get; set; }
        /// <summary>
        /// The Dkim fields below are separate values, and nothing here checks that they agree with
        /// DkimEnabled.
        /// </summary>
        public virtual bool DkimEnabled { get; set; }
        public virtual string DkimPrivateKeyStore { get; set; }
        public virtual string DkimPrivateKeyInfo { get; set; }
        public virtual string DkimCertificateName { get; set; }
        public virtual int DkimSignatureTtl { get; set; }
        public virtual int DkimKeyCacheTimeoutMinutes { get; set; }
        /// <summary>
        /// Each of these five flags is its own bool with no default, so a new instance has all of
        /// them false.
        /// </summary>
        public virtual bool DkimHeadersFrom { get; set; }
        public virtual bool DkimHeadersTo { get; set; }
        public virtual bool DkimHeadersSubject { get; set; }
        public virtual bool DkimHeadersDate { get; set; }
        public virtual bool DkimHeadersMessageId { get; set; }
        public virtual string DkimSelector { get; set; }
    }
}
