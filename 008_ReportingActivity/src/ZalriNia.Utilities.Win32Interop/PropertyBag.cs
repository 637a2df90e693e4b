using System.Collections.Generic;

namespace ZalriNia.Utilities.Win32Interop
{
    /// <summary>
    /// The OLE property bag
    /// </summary>
    public interface IPropertyBag
    {
        void Write(string pszPropName, ref object pVar);
    }

    /// <summary>
    /// A property bag in memory, to hand settings to COM components such as the MiddleMan queue
    /// </summary>
    public class PropertyBag : IPropertyBag, LANDETRO.ML.MiddleMan.IPropertyBag
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public static IPropertyBag CreatePropertyBag()
        {
            return new PropertyBag();
        }

        public void Read(string pszPropName, out object pVar, object pErrorLog)
        {
            _properties.TryGetValue(pszPropName, out pVar);
        }

        public void Write(string pszPropName, ref object pVar)
        {
            _properties[pszPropName] = pVar;
        }
    }
}
