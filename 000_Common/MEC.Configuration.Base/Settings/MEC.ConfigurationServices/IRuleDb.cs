namespace MEC.ConfigurationServices
{
    /// <summary>The product's rule database: its rules by URI (Rule://…) and its values by number (DbProps).</summary>
    public interface IRuleDb
    {
        IRule Read(string uri);
        object GetDBValue(int prop);
    }
}
