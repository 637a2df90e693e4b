// Stands in for the framework's System.DirectoryServices.AccountManagement assembly identity (version 4.0.0.0).
[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]
