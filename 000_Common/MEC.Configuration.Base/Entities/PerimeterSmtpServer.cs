namespace MEC.Configuration.Base
{
    /// <summary>
    /// A perimeter SMTP server.
    /// </summary>
    public class PerimeterSmtpServer
    {
        public virtual int ID { get; set; }
        public virtual string IP { get; set; }
        public virtual string Description { get; set; }
    }
}
