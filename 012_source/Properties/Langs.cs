namespace IxraRel.Properties
{
    /// <summary>
    ///   The add-in's localized texts; the add-in module names it but reads them through MEC.Outlook.Forms.Properties.Resources.
    /// </summary>
    internal static class Langs
    {
    }
}
