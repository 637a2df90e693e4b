namespace MEC.Configuration.Base.GeneralSettings
{
    /// <summary>
    /// The proxy the automatic updates go through. The flags are stored as numbers (-1 is on).
    /// </summary>
    public class Autoupdate
    {
        public virtual string ID { get; set; }
        public virtual string ProxyServer { get; set; }
        public virtual int ProxyPort { get; set; }
        public virtual string ProxyUsername { get; set; }
        public virtual string ProxyPassword { get; set; }
        public virtual int IsProxyEnabled { get; set; }
        public virtual int IsProxyAuthenticationEnabled { get; set; }
    }
}
