namespace MEC.Configuration.Base.ControlLists
{
    /// <summary>
    /// The key of a personal list entry: the address and the user; two keys of one list are equal when both are.
    /// </summary>
    public abstract class PersonalListKey
    {
        public virtual Email EmailId { get; set; }
        public virtual User UserId { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as PersonalListKey;
            if (other == null || other.GetType() != GetType() || EmailId == null || UserId == null || other.EmailId == null || other.UserId == null)
                return ReferenceEquals(this, obj);

            return EmailId.EmailID == other.EmailId.EmailID && UserId.UserId == other.UserId.UserId;
        }

        public override int GetHashCode()
        {
            if (EmailId == null || UserId == null)
                return base.GetHashCode();

            return EmailId.EmailID * 397 ^ UserId.UserId;
        }
    }
}
