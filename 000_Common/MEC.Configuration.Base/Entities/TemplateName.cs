namespace MEC.Configuration.Base
{
    /// <summary>
    /// Names a mail template, in a transfer row and in a template request.
    /// </summary>
    public class TemplateName
    {
        public string Name { get; set; }
    }
}
