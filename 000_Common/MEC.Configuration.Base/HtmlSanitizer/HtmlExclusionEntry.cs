namespace MEC.Configuration.Base.HtmlSanitizer
{
    /// <summary>
    /// An entry the HTML sanitizer leaves out.
    /// </summary>
    public class HtmlExclusionEntry : IHtmlEntry
    {
        public virtual int ID { get; set; }
        public virtual string ParentID { get; set; }
        public virtual string Entry { get; set; }
    }
}
