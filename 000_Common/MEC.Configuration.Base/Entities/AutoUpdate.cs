namespace MEC.Configuration.Base
{
    /// <summary>
    /// The automatic updates of one engine (a row of tb_autoupdate): whether they run, whether a success is notified,
    /// and how often updates are checked for (hours).
    /// </summary>
    public class AutoUpdate
    {
        public virtual string ID { get; set; }
        public virtual bool EnableRule { get; set; }
        public virtual bool EnableNotifyOnSuccess { get; set; }
        public virtual int CheckUpdates { get; set; }
    }
}
