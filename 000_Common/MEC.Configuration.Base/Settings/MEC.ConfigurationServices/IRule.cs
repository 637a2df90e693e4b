namespace MEC.ConfigurationServices
{
    /// <summary>A rule of the product's configuration (ConfigurationService.Read), also handed to the mail-pipeline plugins.</summary>
    public interface IRule
    {
        object GetValue(string name);
        IRuleValueList GetValueEx(string name);
        void Close();
    }

    /// <summary>A list value of a rule: rows of named values.</summary>
    public interface IRuleValueList
    {
        int Count { get; }
        object GetValue(string name, int index);
        void Close();
    }
}
