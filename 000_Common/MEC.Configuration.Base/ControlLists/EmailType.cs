namespace MEC.Configuration.Base.ControlLists
{
    /// <summary>
    /// What a global whitelist or blacklist entry names.
    /// </summary>
    public enum EmailType
    {
        Email = 1,
        Domain = 2
    }
}
