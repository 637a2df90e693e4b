using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("LANDETRO SpamTag")]
[assembly: AssemblyProduct("LANDETRO ZalriNia")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: ComVisible(false)]
