namespace MEC.Configuration.Base
{
    /// <summary>
    /// This node's part in the multi-node setup. One part keeps one value: the other names are the names callers give it.
    /// </summary>
    public enum MultiNodeStatus
    {
        Off = 0,
        Master = 1,
        Slave = 2,

        Disabled = Off
    }

    public enum InstallType
    {
        SMTP
    }
}
