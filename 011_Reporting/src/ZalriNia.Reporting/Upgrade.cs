namespace ZalriNia.Reporting
{
    /// <summary>
    /// Upgrades a reporting database from the given version, and sets the version reached
    /// </summary>
    public delegate void Upgrade(ref int version, string connectionString);
}
