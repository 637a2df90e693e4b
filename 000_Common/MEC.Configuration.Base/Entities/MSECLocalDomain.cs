namespace MEC.Configuration.Base
{
    /// <summary>
    /// A local domain of the email security configuration (table tb_general_localdomain).
    /// </summary>
    public class MSECLocalDomain
    {
        public virtual int ID { get; set; }
        public virtual string ParentID { get; set; }
        public virtual string Item { get; set; }
    }
}
