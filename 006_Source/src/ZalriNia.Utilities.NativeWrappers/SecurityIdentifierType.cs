namespace ZalriNia.Utilities.NativeWrappers
{
    /// <summary>
    /// The type of account a security identifier names (Win32 SID_NAME_USE).
    /// </summary>
    public enum SecurityIdentifierType
    {
        User = 1,
        Group,
        Domain,
        Alias,
        WellKnownGroup,
        DeletedAccount,
        Invalid,
        Unknown,
        Computer
    }
}
