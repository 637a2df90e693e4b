using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZalriNia.ControlLists
{
    /// <summary>
    /// The ControlLists common interface for ControlLists database handling.
    /// </summary>
    [ComVisible(true)]
    [Guid("236BCDAB-AA4C-43B8-870D-D3D09992CE00")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]    
    public interface IDBHandler
    {
        /// <summary>
        /// Initialize the ControlLists database handler.
        /// </summary>
        /// <param name="dbPath">The ControlLists database path.</param>
        /// <returns>true if successful.</returns>
        bool Init(string dbPath);
    }

    public interface IManagedDbHandler<T>
    {
        bool Init(string dbPath);
        bool AddOrUpdate(T entry);
        bool AddOrUpdate(List<T> entries);
        bool Add(IEnumerable<T> entries);
    }

    /// <summary>
    /// Which handlers CDBFactory gives. The multi-node configuration service records the transfers itself, so the
    /// names it gives the factory all ask for the local handlers.
    /// </summary>
    public enum SetupType
    {
        /// <summary>
        /// Only MultiNode and AutoDetect have values of their own.
        /// </summary>
        MultiNode,
        LocalNode,
        AutoDetect,

        /// <summary>
        /// Every name below equals LocalNode. A switch may hold only one of these as a case label,
        /// and ToString of LocalNode may print any of them.
        /// </summary>
        Master = LocalNode,
        Slave = LocalNode,
        SlaveSide = LocalNode,
        SlaveServer = LocalNode,
        Centralized_Slave = LocalNode,
        CentralizedConfiguration = LocalNode,
        CentralizedManagementConsole = LocalNode,
        MULTI_NODE = LocalNode,
        Server = LocalNode,
        ServerSide = LocalNode,
        WebAPI = LocalNode,
        Enterprise = LocalNode,
        EG3 = LocalNode,
        Database = LocalNode,
        SqlServerCe = LocalNode,
        File = LocalNode,
        Plain = LocalNode
    };

    /// <summary>
    /// The local timestamp of a module against a given one (CHelper.GetTimeStampState). The other names are the names
    /// callers give these three: a slave whose timestamp is smaller than the master's previous one missed a change;
    /// one whose timestamp is the same is in step.
    /// </summary>
    public enum TimeStampState
    {
        /// <summary>
        /// Several names share each of these three values. They compare equal to one another, and
        /// Enum.Parse of an alias gives the shared value.
        /// </summary>
        Greater,
        Smaller,
        Same,

        /// <summary>
        /// Because of these aliases, a switch can list only one name per value. ToString or
        /// Enum.GetName may return any alias of the value, so do not compare names as text.
        /// </summary>
        Newer = Greater,
        NewTimeStampIsSmallerThenOldTimeStamp = Greater,

        LESS = Smaller,
        LocalIsSmaller = Smaller,
        LocalPropertiesAreOlder = Smaller,
        SmallerNew = Smaller,
        SmallerThanOld = Smaller,
        Obsolete = Smaller,
        Outdated = Smaller,
        TooOld = Smaller,
        TIMESTAMP_DOWNGRADE = Smaller,
        TheLargerThenOldTimestamp = Smaller,
        IsNewer = Smaller,
        Later = Smaller,
        VALID = Smaller,
        Different = Smaller,
        First = Smaller,

        Equal = Same,
        EQUAL = Same,
        Equals = Same,
        BothPropertiesAreEqual = Same,
        EqualToOld = Same,
        NewTimeStampIsEqualOrLargerThenLocalTimeStamp = Same,
        MasterSynchronized = Same,
        NotTooOld = Same,
        OlderThanServer = Same,
        LocalIsLarger = Same,
        TIMESTAMP_UPGRADE = Same,
        Second = Same,
        New = Same,
        OLD = Same,
        Update = Same
    };
}
