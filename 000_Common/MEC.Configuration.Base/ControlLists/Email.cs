namespace MEC.Configuration.Base.ControlLists
{
    /// <summary>
    /// An address of the personal whitelists and blacklists.
    /// </summary>
    public class Email
    {
        public virtual int EmailID { get; set; }
        public virtual string EmailAddress { get; set; }
    }
}
