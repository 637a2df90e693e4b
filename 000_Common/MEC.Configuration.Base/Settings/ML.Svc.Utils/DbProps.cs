namespace ML.Svc.Utils
{
    /// <summary>The values of the rule database by number (IRuleDb.GetDBValue).</summary>
    public static class DbProps
    {
        // The update sequence number: it moves whenever the rules change, so readers know to read them again.
        public const int USN = 1;
    }
}
