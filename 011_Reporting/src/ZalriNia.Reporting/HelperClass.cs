/*
 * Declares an empty internal class with only a parameterless constructor.
 */
namespace ZalriNia.Reporting
{
    class HelperClass
    {
        public HelperClass()
        {
        }
    }
}
