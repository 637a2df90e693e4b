namespace MEC.Configuration.Base
{
    /// <summary>
    /// This node's part in the centralized quarantine. One part keeps one value: the other names are the names callers give it.
    /// </summary>
    public enum CentralizationStatus
    {
        False = 0,
        // this node is the quarantine host
        TrueAndWorking = 1,
        // this node sends its quarantine to the host in QuarantineSettings.RemoteServer
        Remote = 2,

        CENTRALIZATION_STATUS_ENABLED = Remote
    }
}
