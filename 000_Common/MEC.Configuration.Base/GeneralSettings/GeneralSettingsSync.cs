namespace MEC.Configuration.Base.GeneralSettings
{
    /// <summary>
    /// The general settings kept in step: the administrator's address and the serial.
    /// </summary>
    public class GeneralSettingsSync
    {
        /// <summary>
        /// ID is a string here, unlike the numeric IDs of the list entries.
        /// </summary>
        public virtual string ID { get; set; }
        public virtual string AdministratorEmail { get; set; }
        public virtual string Serial { get; set; }
    }
}
