using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Resources;

namespace ZalriNia.Utilities
{
    /// <summary>
    /// Resolves WPF component resources by the assembly's simple name, so resources compiled into
    /// another loaded assembly can be read.
    /// </summary>
    public class AssemblyResourceManager
    {
        /// <summary>
        /// Loads a resource from a specific assembly. 
        /// If the resource cannot be found, an IOException is thrown
        /// 
        /// The path is the component path of the resource inside the given assembly.
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Stream Load(Assembly assembly, string path)
        {
            //use this for reading assemblies for other assembly
            string url = string.Format("/{1};component/{0}", path, assembly.FullName.Split(',')[0]);
            StreamResourceInfo info = Application.GetResourceStream(new Uri(url,UriKind.Relative));
            if (info == null)
                throw new IOException("Cannot find specified path in assembly resources");
            return info.Stream;
        }
    }
}
