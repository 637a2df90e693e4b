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

    public enum SetupType
    {
        MultiNode,
        LocalNode,
        AutoDetect
    };

    public enum TimeStampState
    {
        Greater,
        Smaller,
        Same
    };
}
