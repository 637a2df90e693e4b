namespace MEC.Configuration.Base.GeneralSettings
{
    /// <summary>
    /// A plugin group and whether it is on (stored as a number, -1 is on).
    /// </summary>
    public class PluginGroup
    {
        public virtual string ID { get; set; }
        public virtual int IsEnabled { get; set; }
    }
}
