namespace MEC.Configuration.Base
{
    /// <summary>
    /// The change a multi-node transfer row carries. The transfer handlers act on Add, Delete and Update;
    /// the other names are the names callers give these three.
    /// </summary>
    public enum MultiNodeAction
    {
        Add = 0,
        Delete = 1,
        Update = 2,

        ADD = Add,
        Insert = Add,
        INSERT = Add,
        InsertHighPriority = Add,
        Create = Add,
        AddToMaster = Add,
        ADD_OR_UPDATE = Add,

        DELETE = Delete,
        Deleted = Delete,
        DeleteHighPriority = Delete,
        DeleteFromMaster = Delete,
        REMOVE = Delete,

        UPDATE = Update,
        UpdateHighPriority = Update,
        Edit = Update,
        Modify = Update,
        MODIFY = Update,
        Modified = Update,
        CloudUpdate = Update
    }
}
