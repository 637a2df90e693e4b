using ZalriNia.Logger;

namespace MEC.Outlook.Core
{
    /// <summary>
    ///   The add-in's log (SpamTag.log in the log folder).
    /// </summary>
    public static class Log
    {
        public static void Write(string message)
        {
            LogManager.GetLogger("SpamTag").Info("{0}", message);
        }
    }
}
