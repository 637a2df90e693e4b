/*
 * Holds one global whitelist entry: an address or a domain, which of the two it is, and a
 * description.
 */
namespace MEC.Configuration.Base.ControlLists
{
    /// <summary>
    /// An entry of the global whitelist.
    /// </summary>
    public class GlobalWhitelist
    {
        public GlobalWhitelist()
        {
        }

        public GlobalWhitelist(string email, EmailType type, string description)
        {
            Email = email;
            // Stores the enum as its number, so EmailType.Domain is kept as 2, and Type must be
            // cast back to read it.
            Type = (int)type;
            Description = description;
        }

        public virtual int Id { get; set; }
        public virtual string Email { get; set; }
        public virtual int Type { get; set; }
        public virtual string Description { get; set; }
    }
}
