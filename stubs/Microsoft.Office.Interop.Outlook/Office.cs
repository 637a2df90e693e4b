// Stand-in for the Office core interop (office.dll, Microsoft.Office.Core): the language settings the add-in reads.
namespace Microsoft.Office.Core
{
    public enum MsoAppLanguageID { msoLanguageIDInstall = 1, msoLanguageIDUI = 2, msoLanguageIDHelp = 3 }

    public interface LanguageSettings
    {
        int get_LanguageID(MsoAppLanguageID Id);
    }
}
