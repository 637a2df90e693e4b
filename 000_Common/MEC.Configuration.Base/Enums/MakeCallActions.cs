namespace MEC.Configuration.Base
{
    /// <summary>
    /// What a call home reports.
    /// </summary>
    public enum MakeCallActions
    {
        Patch
    }
}
