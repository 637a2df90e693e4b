namespace MEC.Configuration.Base.HtmlSanitizer
{
    /// <summary>
    /// An entry of one of the HTML sanitizer's lists.
    /// </summary>
    public interface IHtmlEntry
    {
        string Entry { get; }
    }
}
