namespace MEC.Configuration.Base
{
    /// <summary>
    /// The Exchange server the product runs beside.
    /// </summary>
    public class ExchangeInfoObj
    {
        /// <summary>
        /// Unlike the entity classes beside it, these properties are not virtual.
        /// </summary>
        public int ModExch { get; set; }
        public bool IsMailboxServer { get; set; }
    }
}
