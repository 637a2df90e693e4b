using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using LANDETRO.MimeCOM;
using ZalriNia.Utilities.NativeWrappers.Interop;

namespace ZalriNia.Utilities.NativeWrappers {
	/// <summary>
	/// An interface used to report errors that occur while reading properties from a property bag.
	/// </summary>
	[ComImport, Guid("3127CA40-446E-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IErrorLog {

		/// <summary>
		/// Logs an error that occurred on the specified property.
		/// </summary>
		/// <param name="pszPropName">The name of the property involved with the error.</param>
		/// <param name="pExcepInfo">Describes the error.</param>
		[MethodImpl(MethodImplOptions.InternalCall)]
		void AddError(
			[In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName,
			[In] ref stdole.EXCEPINFO pExcepInfo);
	}

	/// <summary>
	/// An interface used for factories type that create new IPropertyBags.
	/// </summary>
	public interface IPropertyBagFactory {

		/// <summary>
		/// Creates a new IPropertyBag
		/// </summary>
		IPropertyBag CreatePropertyBag();

		/// <summary>
		/// Creates a new IPropertyBag
		/// </summary>
		/// <param name="propertyBag">A new instance of an IPropertyBag.</param>
		/// <returns>True if the creation succeed; otherwise False.</returns>
		bool TryCreatePropertyBag(out IPropertyBag propertyBag);
	}
}

namespace ZalriNia.Utilities.NativeWrappers.Mime {
	/// <summary>
	/// An interface that defines methods that can be used to construct and initialize
	/// the GF_MIME engine.
	/// </summary>
	public interface IMimeFactory {

		/// <summary>
		/// Initializes the GF_MIME engine
		/// </summary>
		/// <param name="tempPath">Path that will be used by the MIME engine to store temporary
		/// files.</param>
		IntPtr InitW(string tempPath);

		/// <summary>
		/// Releases the resources allocated by the specified MIME engine.
		/// </summary>
		/// <param name="context">Specifies the MIME engine to delete.</param>
		void Uninit(IntPtr context);

		/// <summary>
		/// Factory method used to create a new IMimeMessage instance.
		/// </summary>
		/// <param name="context">Pointer to GF_MIME Engine that the IMimeMessage instance
		/// will be associated to.</param>
		/// <returns>A new instance of the IMimeMessage interface.</returns>
		IMimeMessage CreateMimeMessage(IntPtr context);
	}
}

namespace ZalriNia.Utilities.NativeWrappers.Win32 {

	/// <summary>
	/// An interface defining methods to access the Win32 API and interact
	/// with the Microsoft Windows OS.
	/// </summary>
	public interface IKernel32Api {

		/// <summary>
		/// Frees the private memory allocated to a Hglobal type.
		/// </summary>
		void LocalFree(IntPtr hMem);

		/// <summary>
		/// Gets the return the pseudo handle for the current process.
		/// </summary>
		IntPtr GetCurrentProcess();

		/// <summary>
		/// Gets the address of an exported function or variable
		/// from the specified dynamic-link library (DLL).
		/// </summary>
		/// <param name="module">
		/// Handle to the DLL module that contains the function or variable.
		/// </param>
		/// <param name="procName">Function or variable name.</param>
		/// <returns>
		/// Function or variable address, or null if the function or variable was not found.
		/// </returns>
		IntPtr GetProcAddress(IntPtr module, string procName);

		/// <summary>
		/// Retrieves a module (library) that the calling process has loaded 
		/// by specifying the name of the module. 
		/// </summary>
		/// <param name="moduleName">The name of the loaded module (either a .dll or .exe file).
		/// </param>
		/// <returns>Module handle, or null if the library is not loaded into the calling process.
		/// </returns>
		IntPtr GetModuleHandle(string moduleName);

		/// <summary>
		/// Determines whether the specified process is running under WOW64.
		/// </summary>
		/// <param name="hProcess">Handle to the process.</param>
		/// <param name="wow64Process">A value set to true if the process is running under WOW64; 
		/// otherwise, the process is not running under WOW64.
		/// </param>
		/// <returns>True if the function succeeds; otherwise false.</returns>
		bool IsWow64Process(IntPtr hProcess, out bool wow64Process);

		/// <summary>
		/// Retrieves a string from the specified section in an application's initialization file.
		/// </summary>
		/// <param name="section">The name of the section containing the key name.</param>
		/// <param name="key">The name of the key whose associated string is to be retrieved.</param>
		/// <param name="filename">the name of the initialization file.</param>
		/// <returns>The value of the requested section or string.empty if not found.</returns>
		string GetPrivateProfileString(string section, string key, string filename);

		/// <summary>
		/// Retrieves a string from the specified section in an application's initialization file.
		/// </summary>
		/// <param name="section">The name of the section containing the key name.</param>
		/// <param name="key">The name of the key whose associated string is to be retrieved.</param>
		/// <param name="filename">the name of the initialization file.</param>
		/// <param name="value">out parameter that returns the value of the requested section or 
		/// string if found.</param>
		/// <returns>true if the value of the requested section or string is found; else false.</returns>
		bool TryGetPrivateProfileString(string section, string key, string filename, out string value);

		/// <summary>
		/// Retrieves an integer associated with a key in the specified section of an application's
		/// initialization file.
		/// </summary>
		/// <param name="section">The name of the section containing the key name.</param>
		/// <param name="key">The name of the key whose associated value is to be retrieved as an integer.</param>
		/// <param name="filename">the name of the initialization file.</param>
		/// <returns>Integer of the requested section or key or 0 if not found.</returns>
		Int32 GetPrivateProfileInt(string section, string key, string filename);

		/// <summary>
		/// Retrieves an integer associated with a key in the specified section of an application's
		/// initialization file.
		/// </summary>
		/// <param name="section">The name of the section containing the key name.</param>
		/// <param name="key">The name of the key whose associated value is to be retrieved as an integer.</param>
		/// <param name="defaultValue">The default value if the requested integer not found.</param>
		/// <param name="filename">the name of the initialization file.</param>
		/// <returns>Integer of the requested section or key or 0 if not found.</returns>
		Int32 GetPrivateProfileInt(string section, string key, int defaultValue, string filename);

		/// <summary>
		/// Retrieves an integer associated with a key in the specified section of an application's
		/// initialization file.
		/// </summary>
		/// <param name="section">The name of the section containing the key name.</param>
		/// <param name="key">The name of the key whose associated value is to be retrieved as an integer.</param>
		/// <param name="filename">the name of the initialization file.</param>
		/// <param name="value">out parameter that returns the value of the requested section or integer if found.</param>
		/// <returns>true if the value of the requested section or integer is found; else false.</returns>
		bool TryGetPrivateProfileInt(string section, string key, string filename, out Int32 value);

		/// <summary>
		/// Retrieves an integer associated with a key in the specified section of an application's
		/// initialization file.
		/// </summary>
		/// <param name="section">The name of the section containing the key name.</param>
		/// <param name="key">The name of the key whose associated value is to be retrieved as an integer.</param>
		/// <param name="defaultValue">The default value if the requested integer not found.</param>
		/// <param name="filename">the name of the initialization file.</param>
		/// <param name="value">out parameter that returns the value of the requested section or integer if found.</param>
		/// <returns>true if the value of the requested section or integer is found; else false.</returns>
		bool TryGetPrivateProfileInt(string section, string key, int defaultValue, string filename, out Int32 value);

		/// <summary>
		/// Copies a string into the specified section of an initialization file.
		/// </summary>
		/// <param name="section">The name of the section to which the string will be copied.
		/// If the section does not exist, it is created. The name of the section is case-independent;
		/// </param>
		/// <param name="key">The name of the key to be associated with a string.
		/// If the key does not exist in the specified section, it is created.
		/// </param>
		/// <param name="value">A null-terminated string to be written to the file. 
		/// The string must not contain any embedded carriage-return line-feeds combination ("\r\n").
		/// If a null value is defined then the entire section is deleted.
		/// </param>
		/// <param name="filename">the name of the initialization file.
		/// </param>
		void WritePrivateProfileString(string section, string key, string value, string filename);

		/// <summary>
		/// Contains OS version informations and information about the computer 
		/// running the Kernel-mode driver.
		/// </summary>
		OSVERSIONINFOEX GetVersionEx();

		/// <summary>
		/// Counterpart of GetVersionEx that reports success through its return value, like the
		/// other Try methods in this interface.
		/// </summary>
		bool TryGetVersionEx(out OSVERSIONINFOEX osversion);

		/// <summary>
		/// mask selects which members of osvi take part in the comparison; its flags combine with
		/// "|". condition must be built with VerSetConditionMask for the same members. For example,
		/// MajorVersion | MinorVersion gives 0x3, which tests only the major and minor version.
		/// </summary>
		bool VerifyVersionInfo(OSVERSIONINFOEX osvi, VerifyVersionInfoType mask, ulong condition);

		/// <summary>
		/// Called once per compared member, feeding each result back in as dwlConditionMask and
		/// starting from 0. For example, VerSetConditionMask(0, MajorVersion, GreaterEqual) is
		/// passed back with MinorVersion and GreaterEqual, and the final value goes to
		/// VerifyVersionInfo with the mask MajorVersion | MinorVersion.
		/// </summary>
		ulong VerSetConditionMask(ulong dwlConditionMask, VerifyVersionInfoType typeBitMask, VerSetCondition conditionmask);
	}

	/// <summary>
	/// An interface containing methods to access network information.
	/// </summary>
	public interface INetworkManagmentApi {

		/// <summary>
		/// Gets information about a domain (FQDN) and status of the specified server.
		/// </summary>
		/// <param name="server">String that specifies the DNS or NetBIOS name of the remote
		/// server on which the function is to execute.
		/// </param>
		/// <param name="domain">The domain (FQDN) to which the computer belongs (if any).</param>
		/// <param name="status">Specifies the join status of the computer.</param>
		void NetGetJoinInformation(
			string server, out string domain, out NetJoinStatus status);

		/// <summary>
		/// Gets information about a domain (FQDN) and status of the local computer.
		/// </summary>
		/// <param name="domain">The domain  (FQDN) to which the computer belongs (if any).</param>
		/// <param name="status">Specifies the join status of the computer.</param>
		void NetGetJoinInformation(out string domain, out NetJoinStatus status);

		/// <summary>
		/// Gets information about the join status, domain, and manage the current user's status 
		/// for the specified server.
		/// </summary>
		/// <param name="server">String that specifies the DNS or NetBIOS name of the remote
		/// server on which the function is to execute.</param>
		/// <returns>The join status of the computer.</returns>
		NetJoinStatus NetGetJoinInformation(string server);

		/// <summary>
		/// Gets information about the join status and domain of the local computer.
		/// </summary>
		/// <returns>The join status of the computer.</returns>
		NetJoinStatus NetGetJoinInformation();
	}

	/// <summary>
	/// An interface containing methods to call Advance Win32 API functions.
	/// </summary>
	public interface IAdvancedWin32Api {

		/// <summary>
		/// Determines whether the specified security identifier (SID) is enabled in 
		///	an access token.
		/// </summary>
		/// <param name="tokenHandle">Token handle (access token), can be a primary or impersonation
		///	token.If the token is an impersonation token, CheckTokenMembership checks the SIDs
		///	against the current thread's impersonation level, and if the impersonation level 
		///	permits access, includes device SIDs against the device principal values of the token.
		///	If the token is a primary token, it does not expand device groups.
		/// </param>
		/// <param name="sidToCheck">SID to search for in the access token. The access token can be
		///	an impersonation token or a primary token.
		/// </param>
		/// <param name="isMember">A value that is set to true if the SID is present and enabled in 
		/// tokenHandle. 
		/// false if the SID is not present in tokenHandle.</param>
		/// <returns>If the function fails, it returns false. Use the Marshal.GetLastWin32Error() 
		/// API on the return value to retrive extended error information.</returns>
		bool TryCheckTokenMembership(IntPtr tokenHandle, byte[] sidToCheck, out bool isMember);

		/// <summary>
		/// Determines whether the specified security identifier (SID) is enabled in 
		///	an access token.
		/// </summary>
		/// <param name="tokenHandle">Token handle (access token), can be a primary or impersonation
		///	token.If the token is an impersonation token, CheckTokenMembership checks the SIDs
		///	against the current thread's impersonation level, and if the impersonation level 
		///	permits access, includes device SIDs against the device principal values of the token.
		///	If the token is a primary token, it does not expand device groups.
		/// </param>
		/// <param name="sidToCheck">SID to search for in the access token. The access token can be
		///	an impersonation token or a primary token.
		/// </param>
		/// <param name="isMember">A value that is set to true if the SID is present and enabled in 
		/// tokenHandle. 
		/// false if the SID is not present in tokenHandle.</param>
		void CheckTokenMembership(IntPtr tokenHandle, byte[] sidToCheck, out bool isMember);

		/// <summary>
		/// Accepts a string that specifies the name of a security identifier (SID) 
		/// and returns a SID.
		/// </summary>
		/// <param name="name">Name of the system object for which to return a SID. The name
		///	can be a predefined SID and can be in a domain trusted by the 
		///	specified system.
		/// </param>
		/// <param name="sid">Buffer that receives the SID structure to which the Name member 
		///	parameter specifies.
		/// </param>
		/// <param name="domainName">Buffer that receives either the name of the domain or the name 
		///	of the system where Name was found. The format of the name depends on
		///	the value of the Name parameter.
		/// </param>
		/// <param name="sidUse">Pointer to a SID_NAME_USE enumerated type 
		///	that indicates the type of the account..
		/// </param>
		/// <returns>If the function fails, it returns a Win32 error code. If the function succeeds, 
		///		it returns 0</returns>
		int LookupAccountName(string name, out byte[] sid, out string domainName,
								out SecurityIdentifierType sidUse);

		/// <summary>
		/// The ConvertSidToStringSid function converts a security identifier (SID) to a 
		///	string format suitable for display, storage, or transmission.
		/// </summary>
		/// <param name="sid">
		///	Pointer to the SID structure to be converted.
		///	</param>
		/// <param name="sidString"> Receives a pointer to a null-terminated SID string.
		/// </param>
		/// <returns>If the function fails, it returns 
		/// zero.To get extended error information, call GetLastError.</returns>
		bool ConvertSidToStringSid(byte[] sid, out string sidString);

		/// <summary>
		/// Creates a SID for the specified well-known SID type.
		/// </summary>
		/// <param name="sidType">The SID structure.</param>
		/// <param name="sidArray">Destination buffer for the new SID. If set to null, 
		/// the required buffer is passed back in cbSid.
		/// </param>
		/// <returns>If the function succeeds, it returns non-zero (TRUE).If the
		/// function fails, it returns zero(FALSE).To get extended error information, 
		/// call GetLastError.</returns>
		bool CreateWellKnownSid(WellKnownSidType sidType, out byte[] sidArray);

		/// <summary>
		/// Creates a SID for the specified well-known SID type.
		/// </summary>
		/// <param name="sidType">The SID structure.</param>
		/// <param name="domainSid">Pointer to the domain SID used to create the new SID. This
		/// parameter can be NULL only if the WellKnownSidType parameter of the CreateWellKnownSid 
		///function is WinBuiltinAdministratorsSid, WinBuiltinAccountOperatorsSid, 
		///WinBuiltinBackupOperatorsSid, WinBuiltinDomainSid, WinBuiltinPrintOperatorsSid, WinBuiltinServerOperatorsSid,
		/// or WinBuiltinSystemOperatorsSid.</param>
		/// <param name="sidArray">Destination buffer for the new SID. If set to null, 
		/// the required buffer is passed back in cbSid.
		/// </param>
		/// <returns>If the function succeeds, it returns non-zero (TRUE).If the
		/// function fails, it returns zero(FALSE).To get extended error information, 
		/// call GetLastError.</returns>
		bool CreateWellKnownSid(WellKnownSidType sidType, byte[] domainSid, out byte[] sidArray);

		/// <summary>
		/// The ConvertStringSidToSid function converts a string-format security identifier (SID)
		///	into a valid SID.
		/// </summary>
		/// <param name="sid">
		///	 A pointer to a buffer that receives a pointer to the converted SID. 
		/// Use the LocalFree function to free the returned buffer.
		///	</param>
		/// <param name="stringSid"> A pointer to a null-terminated string containing the SID to be converted. 
		/// </param>
		/// <returns>If the function succeeds, the return value is nonzero.
		/// If the function fails, the return value is zero. To get extended error information, call 
		/// GetLastError.</returns>
		bool ConvertStringSidToSid(string stringSid, out byte[] sid);

		/// <summary>
		/// Accepts the SID  of an account and returns the name of the account.
		/// </summary>
		/// <param name="systemName">A pointer to a null-terminated string specifying the target system. 
		///	The Windows API guidelines for naming systems are described in Network Management.
		///	If this string is NULL, the account name is looked up on the local system.
		///	</param>
		/// <param name="sid">A pointer to the SID to look up.
		/// </param>
		/// <param name="name">A pointer to a buffer that receives a pointer to a null-terminated string
		/// that contains the account name. If set to null, the required buffer is passed back in cchName.
		/// </param>
		/// <param name="domain"> A pointer to a null-terminated string that contains the referenced domain name.
		/// The maximum allowed value is DNLEN + 1
		/// </param>
		/// <param name="sidUsage">A pointer to an enumeration that receives a SID_NAME_USE
		/// value that indicates the account type.
		/// </param>
		/// <returns>If the function succeeds, it returns True.To get extended error information,
		/// call GetLastError.
		/// </returns>
		bool LookupAccountSid(
			string systemName,
			byte[] sid,
			out string name,
			out string domain,
			out SecurityIdentifierType sidUsage);
	}
}

namespace ZalriNia.Utilities.NativeWrappers.ScanEngine.Antispam {

	/// <summary>
	/// COM import of the antispam engine interface. The Guid must match the interface ID the engine
	/// registers. 4160 is TypeLibTypeFlags.FDispatchable | FDual, so the interface is dual. Its
	/// methods map to vtable slots in declaration order, so Init, Uninit and Scan must not be
	/// reordered, and their DispIds must stay 1, 2 and 3.
	/// </summary>
	[ComImport, Guid("59AEEE6A-9AD1-4D97-844E-0C16F57B355E"), TypeLibType((short) 4160)]
	public interface IScanEngine {

		/// <summary>
		/// pContext receives the engine context that Scan and Uninit take later. The property bag
		/// carries the engine settings into Init.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1)]
		void Init(
			[In, MarshalAs(UnmanagedType.Interface)] IPropertyBag pBag,
			[ComAliasName("GFISCANSLib.ULONG_PTR")] out uint pContext);

		/// <summary>
		/// Pairs with Init and takes the context that Init returned.
		/// </summary>
		[DispId(2)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Uninit(
			[In, MarshalAs(UnmanagedType.Interface)] IPropertyBag pBag,
			[In, ComAliasName("GFISCANSLib.ULONG_PTR")] uint ulContext);

		/// <summary>
		/// Both inputs are COM streams: message properties and raw message data. The scan outcome
		/// comes back in pFlags rather than as a return value.
		/// </summary>
		[DispId(3)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Scan(
			[In, MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IStream pProperties,
			[In, MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IStream pRawData,
			[In, ComAliasName("GFISCANSLib.ULONG_PTR")] uint ulContext,
			out uint pFlags);
	}

	/// <summary>
	/// The COM class implementing the antispam scan engine.
	/// </summary>
	[ComImport, ClassInterface(ClassInterfaceType.None), Guid("9E2F5A38-F45C-48FE-A62E-238D69CE6637"), TypeLibType((short)2)]
	public class ScanEngineClass : IScanEngine, ScanEngine {

		/// <summary>
		/// The class members mirror the interface signatures and DispIds exactly. As extern
		/// InternalCall methods they have no managed body, and the runtime forwards each call to
		/// the COM object created from the class Guid. TypeLibType 2 is FCanCreate, which marks the
		/// class as creatable.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1)]
		public virtual extern void Init(
			[In, MarshalAs(UnmanagedType.Interface)] IPropertyBag pBag,
			[ComAliasName("GFISCANSLib.ULONG_PTR")] out uint pContext);

		/// <summary>
		/// Must keep the same signature as IScanEngine.Uninit; any mismatch breaks the mapping to
		/// the COM method.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(2)]
		public virtual extern void Uninit(
			[In, MarshalAs(UnmanagedType.Interface)] IPropertyBag pBag,
			[In, ComAliasName("GFISCANSLib.ULONG_PTR")] uint ulContext);

		/// <summary>
		/// Must keep the same signature and DispId as IScanEngine.Scan.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(3)]
		public virtual extern void Scan(
			[In, MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IStream pProperties,
			[In, MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IStream pRawData,
			[In, ComAliasName("GFISCANSLib.ULONG_PTR")] uint ulContext,
			out uint pFlags);
	}
}

namespace ZalriNia.Utilities.NativeWrappers.ScanEngine.Malware {

	/// <summary>
	/// Malware engine interface with the same method layout as the antispam one, but with its own
	/// interface ID and the GFISCANLib type library alias. Both interfaces and classes share the
	/// names IScanEngine and ScanEngineClass, so only the namespace tells them apart. Code using
	/// both needs qualified names or aliases.
	/// </summary>
	[ComImport, Guid("BF1F2D3D-97EB-4495-83F4-3D63A86E3BA7"), TypeLibType((short)4160)]
	public interface IScanEngine {

		/// <summary>
		/// Same vtable rule as the antispam interface: declaration order and DispIds 1, 2 and 3
		/// must not change.
		/// </summary>
		[DispId(1)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Init(
			[In, MarshalAs(UnmanagedType.Interface)] IPropertyBag pBag,
			[ComAliasName("GFISCANLib.ULONG_PTR")] out uint pContext);

		/// <summary>
		/// Takes the context produced by Init on this engine, not one from the antispam engine.
		/// </summary>
		[DispId(2)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Uninit(
			[In, MarshalAs(UnmanagedType.Interface)] IPropertyBag pBag,
			[In, ComAliasName("GFISCANLib.ULONG_PTR")] uint ulContext);

		/// <summary>
		/// Same stream arguments as the antispam Scan, with the outcome returned in pFlags.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(3)]
		void Scan(
			[In, MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IStream pProperties,
			[In, MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IStream pRawData,
			[In, ComAliasName("GFISCANLib.ULONG_PTR")] uint ulContext,
			out uint pFlags);
	}

	/// <summary>
	/// The COM class implementing the malware scan engine.
	/// </summary>
	[ComImport, ClassInterface(ClassInterfaceType.None), Guid("88B5B2F6-DEFC-493E-9FFF-B95F04F4C6D0"), TypeLibType((short)2)]
	public class ScanEngineClass : IScanEngine, ScanEngine {

		/// <summary>
		/// Mirrors the malware IScanEngine member for member. The class Guid identifies the COM
		/// class that the runtime instantiates.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1)]
		public virtual extern void Init(
			[In, MarshalAs(UnmanagedType.Interface)] IPropertyBag pBag,
			[ComAliasName("GFISCANLib.ULONG_PTR")] out uint pContext);

		/// <summary>
		/// Must keep the same signature as the malware IScanEngine.Uninit.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(2)]
		public virtual extern void Uninit(
			[In, MarshalAs(UnmanagedType.Interface)] IPropertyBag pBag,
			[In, ComAliasName("GFISCANLib.ULONG_PTR")] uint ulContext);

		/// <summary>
		/// Must keep the same signature and DispId as the malware IScanEngine.Scan.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(3)]
		public virtual extern void Scan(
			[In, MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IStream pProperties,
			[In, MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IStream pRawData,
			[In, ComAliasName("GFISCANLib.ULONG_PTR")] uint ulContext,
			out uint pFlags);
	}
}

namespace ZalriNia.Utilities.NativeWrappers.Interop {
	// Disable missing XML comment warning
	#pragma warning disable 1591

	/// <summary>
	/// Specifies the product type of the operating system.
	/// </summary>
	public enum OSVERSIONINFO_PRODUCTTYPE {
		/// <summary>
		/// Values follow the product type codes of the Windows OSVERSIONINFOEX structure and are
		/// declared out of numeric order. Compare by name or value, never by declaration position.
		/// </summary>
		VER_NT_DOMAIN_CONTROLLER = 2,
		VER_NT_SERVER = 3,
		/// <summary>
		/// Workstation is 1, the lowest code, even though it is declared last.
		/// </summary>
		VER_NT_WORKSTATION = 1
	}

	/// <summary>
	/// Condition on which to perform the test.
	/// </summary>
	public enum VerSetCondition : byte {
		/// <summary>
		/// True if the corresponding members of the tested structure are equal,
		/// and both are well-defined.
		/// </summary>
		Equal = 1,
		/// <summary>
		/// True if the corresponding member of the operating system version information
		/// structure formed by the system is greater than the corresponding member 
		/// of the tested structure, and both are well-defined.
		/// </summary>
		Greater = 2,
		/// <summary>
		/// True if the corresponding member of the operating system version information
		/// structure formed by the system is greater than or equal to the corresponding 
		/// member of the tested structure, and both are well-defined.
		/// </summary>
		GreaterEqual = 3,
		/// <summary>
		/// True if the corresponding member of the operating system version information
		/// structure formed by the system is less than the corresponding member 
		/// of the tested structure, and both are well-defined.
		/// </summary>
		Less = 4,
		/// <summary>
		/// True if the corresponding member of the operating system version information
		/// structure formed by the system is less than or equal to the corresponding 
		/// member of the tested structure, and both are well-defined.
		/// </summary>
		LessEqual = 5,
		/// <summary>
		/// True if each member of the operating system version information structure 
		/// specified by the typeMask parameter includes the corresponding bit flag 
		/// in the structure formed by the system. Ignored.
		/// </summary>
		And = 6,
		/// <summary>
		/// True if at least one member of the operating system version information structure 
		/// specified by the typeMask parameter includes the corresponding bit flag 
		/// in the the structure formed by the system. Ignored.
		/// </summary>
		Or = 7
	}

	/// <summary>
	/// Indicates which operating system values to compare.
	/// </summary>
	public enum VerifyVersionInfoType : uint {
		/// <summary>
		/// The operating system's build number.
		/// </summary>
		BuildNumber = 0x0000004,
		/// <summary>
		/// The operating system's major version number.
		/// </summary>
		MajorVersion = 0x0000002,
		/// <summary>
		/// The operating system's minor version number.
		/// </summary>
		MinorVersion = 0x0000001,
		/// <summary>
		/// The operating system's platform identifier.
		/// </summary>
		PlatformId = 0x0000008,
		/// <summary>
		/// The operating system's service pack's major version number.
		/// </summary>
		ServicePackMajor = 0x0000020,
		/// <summary>
		/// The operating system's service pack's minor version number.
		/// </summary>
		ServicePackMinor = 0x0000010,
		/// <summary>
		/// The Terminal Server suite.
		/// </summary>
		SuiteName = 0x0000040,
		/// <summary>
		/// Additional information about the system.
		/// </summary>
		ProductType = 0x0000080
	}
}
