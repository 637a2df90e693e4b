namespace ZalriNia.Reporting.Backend
{
    public static class MessageDirectionExt
    {
        /// <summary>
        /// The direction as stored in the backend
        /// </summary>
        public static int AsInt32(this MessageDirection direction)
        {
            return (int)direction;
        }
    }
}
