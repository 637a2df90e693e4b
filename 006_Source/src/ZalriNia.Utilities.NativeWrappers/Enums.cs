using System;
using System.Security.Principal;

namespace ZalriNia.Utilities.NativeWrappers {

	/// <summary>
	/// The join status of the computer.
	/// </summary>
	public enum NetJoinStatus {
		/// <summary>
		/// The join status is unknown.
		/// </summary>
		NetSetupUnknownStatus, 
		/// <summary>
		/// The computer is not joined to any domain or workgroup.
		/// </summary>
		NetSetupUnjoined, 
		/// <summary>
		/// The computer is a member of a workgroup.
		/// </summary>
		NetSetupWorkgroupName, 
		/// <summary>
		/// The computer is a member of a domain.
		/// </summary>
		NetSetupDomainName
	}

	/// <summary>
	/// Specifies the part of a security descriptor to retrieve or modify.
	/// </summary>
	[Flags]
	public enum SecurityInformation : uint {
		/// <summary>
		/// The owner identifier of the object.
		/// </summary>
		OwnerSecurityInformation = 0x00000001,
		/// <summary>
		/// The primary group identifier of the object.
		/// </summary>
		GroupSecurityInformation = 0x00000002,
		/// <summary>
		/// The DACL of the object.
		/// </summary>
		DaclSecurityInformation = 0x00000004,
		/// <summary>
		/// The SACL of the object.
		/// </summary>
		SaclSecurityInformation = 0x00000008,
		/// <summary>
		/// Prevents the DACL structure from the inheriting ACEs from the parent object.
		/// </summary>
		UnprotectedDaclSecurityInformation = 0x20000000,
		/// <summary>
		/// Prevents the SACL structure from the inheriting ACEs from the parent object.
		/// </summary>
		UnprotectedSaclSecurityInformation = 0x10000000,
		/// <summary>
		/// Prevents the DACL structure from the inheriting ACEs.
		/// </summary>
		ProtectedDaclSecurityInformation = 0x80000000,
		/// <summary>
		/// Prevents the SACL structure from the inheriting ACEs.
		/// </summary>
		ProtectedSaclSecurityInformation = 0x40000000
	}

	/// <summary>
	/// Specifies the object returned or found by the LookupAccountName function.
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", 
						"CA1060:MovePInvokesToNativeMethodsClass",
						Justification = "All interfaces are within this namespace")]
	public enum SeObjectType {
		/// <summary>
		/// Unknown object type.
		/// </summary>
		UnknownObjectType = 0,
		/// <summary>
		/// File or directory.
		/// </summary>
		FileObject = 1,
		/// <summary>
		/// Service.
		/// </summary>
		Service = 2,
		/// <summary>
		/// Printer.
		/// </summary>
		Printer = 3,
		/// <summary>
		/// Registry key.
		/// </summary>
		RegistryKey = 4,
		/// <summary>
		/// Network share.
		/// </summary>
		Lmshare = 5,
		/// <summary>
		/// Local kernel object.
		/// </summary>
		KernelObject = 6,
		/// <summary>
		/// Window object.
		/// </summary>
		WindowObject = 7,
		/// <summary>
		/// Directory service object or property.
		/// </summary>
		DsObject = 8,
		/// <summary>
		/// Directory service object and all of its properties.
		/// </summary>
		DsObjectAll = 9,
		/// <summary>
		/// Provider-defined object.
		/// </summary>
		ProviderDefinedObject = 10,
		/// <summary>
		/// WMI object.
		/// </summary>
		WmiguidObject = 11,
		/// <summary>
		/// Registry key under WOW64.
		/// </summary>
		RegistryWow6432Key = 12
	}
}
