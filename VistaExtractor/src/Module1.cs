/*
 * Declares native entry points into Win32, the C runtime, MFC, ADSI, RPC and wevtapi, and adds
 * module-wide helpers that reach native structures such as VistaExtractor, SourceData, CStringList
 * and CWinApp through raw pointers and fixed byte offsets, so every offset must match the native
 * layout. InitSchemaColumns looks up the "events" table and writes each recognised column's index
 * into the VistaExtractor block. SetSysTagValue writes typed tag values into rows using
 * DatabaseGlobals.typeMap. Module load runs through Initialize, which counts the domain before
 * RunLoadSequence and calls Cleanup on failure, while DomainUnload runs the exit callbacks once
 * and tears process state down when the last domain leaves. Exit callbacks live in
 * EncodePointer-encoded arrays that _atexit_helper grows under a Monitor lock whose object is
 * reference-counted by InitializeGlobalLock and ReleaseGlobalLock.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal unsafe partial class Module1
{
	/// <summary>
	/// Set to 1 through Interlocked.Exchange in DomainUnload so the exit callbacks run at most
	/// once, and cleared by ResetExitCallbacksInvoked; FixedAddressValueType keeps each such static
	/// at one fixed address that native code may point at.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitCallbacksInvoked;

	/// <summary>
	/// Progress marker for the native initialisation stage; ResetNativeInitProgress returns it to
	/// the default State value.
	/// </summary>
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State NativeInitProgress;

	/// <summary>
	/// Module-wide initialised flag; ResetModuleInitialized sets it back to false.
	/// </summary>
	[FixedAddressValueType]
	internal static bool ModuleInitialized;

	/// <summary>
	/// Progress marker for the vtable stage, reset to its default State by
	/// ResetVtablesInitProgress.
	/// </summary>
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State VtablesInitProgress;

	/// <summary>
	/// DomainUnload runs exit callbacks only while this is nonzero; ResetDefaultDomainInitialized
	/// sets it to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int DefaultDomainInitialized;

	/// <summary>
	/// Progress of per-AppDomain setup, cleared by ResetPerAppDomainInitProgress.
	/// </summary>
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State PerAppDomainInitProgress;

	/// <summary>
	/// Progress of per-process setup, cleared by ResetPerProcessInitProgress.
	/// </summary>
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State PerProcessInitProgress;

	/// <summary>
	/// Capacity of the app-domain exit list counted in 4-byte slots, not bytes;
	/// _initatexit_app_domain starts it at 32 for a 128-byte block.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	/// <summary>
	/// Start of the app-domain exit list, stored only in EncodePointer form, so it must go through
	/// DecodePointer before it is read.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void** __onexitbegin_app_domain;

	/// <summary>
	/// One past the last registered callback in the app-domain list, also kept encoded; when it
	/// equals the start, the list is empty.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void** __onexitend_app_domain;

	/// <summary>
	/// Raw GCHandle value for the global lock object, or null when none is stored;
	/// GetGlobalLockHandle rebuilds a GCHandle from it, and InitializeGlobalLock nulls it before
	/// creating a new object.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void * GlobalLockHandle;

	/// <summary>
	/// Reference count of the global lock: InitializeGlobalLock adds one per call, and
	/// ReleaseGlobalLock frees the lock object when the count drops back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int GlobalLockCount;

	/// <summary>
	/// DecodePointer and EncodePointer are used as a pair: every exit-list pointer written by
	/// _atexit_helper and the _initatexit functions goes through EncodePointer, and every read goes
	/// through DecodePointer first.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	public static extern unsafe void* DecodePointer(void* Ptr);

	/// <summary>
	/// Returns the C runtime's encoded form of a null pointer.
	/// </summary>
	[DllImport("MSVCR100.dll", EntryPoint = "_encoded_null", CallingConvention = CallingConvention.Cdecl)]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	public static extern unsafe void* _encoded_null();

	[DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	public static extern unsafe void* EncodePointer(void* Ptr);

	/// <summary>
	/// ThisCall imports from the MFC library take the native object as their first argument, so p0
	/// must point at a live, constructed object of the named type.
	/// </summary>
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int StringFind(ATL.CStringT* p0, ushort* p1, int p2);

	/// <summary>
	/// Registry imports return a Win32 error code rather than throwing; a key obtained through
	/// RegConnectRegistryW, RegOpenKeyW or RegOpenKeyExW is released with RegCloseKey.
	/// </summary>
	[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int RegConnectRegistryW(ushort* p0, HKEY__* p1, HKEY__** p2);

	[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int RegCloseKey(HKEY__* p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringAssign(ATL.CStringT* p0, ushort* p1);

	/// <summary>
	/// LocalFree pairs with LocalAlloc below; memory from one allocator must not be handed to
	/// another allocator's free routine.
	/// </summary>
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* LocalFree(void* p0);

	[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int RegQueryValueExW(HKEY__* p0, ushort* p1, uint* p2, uint* p3, byte* p4, uint* p5);

	[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int RegOpenKeyW(HKEY__* p0, ushort* p1, HKEY__** p2);

	/// <summary>
	/// The Interlocked imports work on an int reached by pointer, so the target must stay at a
	/// fixed address while the call runs.
	/// </summary>
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int InterlockedIncrement(int* p0);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* LocalAlloc(uint p0, uint p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ushort* StringGetData(ATL.CSimpleStringT* p0);

	/// <summary>
	/// RPC string and binding handles are released with RpcStringFreeW and RpcBindingFree
	/// respectively.
	/// </summary>
	[DllImport("RPCRT4.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int RpcBindingFree(void** p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void StringDestroy(ATL.CStringT* p0);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int InterlockedDecrement(int* p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringConstruct(ATL.CStringT* p0);

	/// <summary>
	/// These C runtime helpers support native C++ exception handling that passes through managed
	/// frames.
	/// </summary>
	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int __CxxQueryExceptionSize();

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __CxxDetectRethrow(void* p0);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

	[DllImport("RPCRT4.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int RpcStringFreeW(ushort** p0);

	[DllImport("RPCRT4.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int RpcEpResolveBinding(void* p0, void* p1);

	[DllImport("RPCRT4.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int RpcBindingFromStringBindingW(ushort* p0, void** p1);

	[DllImport("RPCRT4.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int RpcStringBindingComposeW(ushort* p0, ushort* p1, ushort* p2, ushort* p3, ushort* p4, ushort** p5);

	/// <summary>
	/// free and malloc back MIDL_user_free and MIDL_user_allocate, so blocks handed out by one must
	/// be returned through the other.
	/// </summary>
	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void free(void* p0);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* malloc(uint p0);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

	/// <summary>
	/// MFC throw helpers raise native exceptions instead of returning a status; ThrowForHResult,
	/// GetNextPtr and GetNextString rely on them.
	/// </summary>
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void AfxThrowOleException(int p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void AfxThrowMemoryException();

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ushort StringGetAt(ATL.CSimpleStringT* p0, int p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringAppend(ATL.CStringT* p0, ATL.CSimpleStringT* p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringAppend(ATL.CStringT* p0, ushort* p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringAppend(ATL.CStringT* p0, sbyte p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int StringReplace(ATL.CStringT* p0, ushort p1, ushort p2);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int StringReplace(ATL.CStringT* p0, ushort* p1, ushort* p2);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int StringFind(ATL.CStringT* p0, ushort p1, int p2);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringMakeUpper(ATL.CStringT* p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringMakeLower(ATL.CStringT* p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringTrimChars(ATL.CStringT* p0, ushort* p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringMid(ATL.CStringT* p0, ATL.CStringT* p1, int p2, int p3);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringLeft(ATL.CStringT* p0, ATL.CStringT* p1, int p2);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringRight(ATL.CStringT* p0, ATL.CStringT* p1, int p2);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ushort* StringGetBuffer(ATL.CStringT* p0);

	/// <summary>
	/// Unlike the other MFC string imports, this one is Cdecl and takes no object first; it
	/// receives the destination plus two buffers, each followed by an int length.
	/// </summary>
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void StringConcatenate(ATL.CSimpleStringT* p0, ushort* p1, int p2, ushort* p3, int p4);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringConstruct(ATL.CStringT* p0, ATL.IAtlStringMgr* p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.IAtlStringMgr* StringGetManager(ATL.CStringT* p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int StringCompare(ATL.CStringT* p0, ushort* p1);

	/// <summary>
	/// Service handles from OpenSCManagerW and OpenServiceW are closed with CloseServiceHandle.
	/// </summary>
	[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CloseServiceHandle(SC_HANDLE__* p0);

	[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int StartServiceW(SC_HANDLE__* p0, uint p1, ushort** p2);

	[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int QueryServiceStatus(SC_HANDLE__* p0, _SERVICE_STATUS* p1);

	[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe SC_HANDLE__* OpenServiceW(SC_HANDLE__* p0, ushort* p1, uint p2);

	[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe SC_HANDLE__* OpenSCManagerW(ushort* p0, ushort* p1, uint p2);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int FreeLibrary(HINSTANCE__* p0);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe uint FormatMessageW(uint p0, void* p1, uint p2, uint p3, ushort* p4, uint p5, sbyte** p6);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe HINSTANCE__* LoadLibraryExW(ushort* p0, void* p1, uint p2);

	[DllImport("ACTIVEDS.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int FreeADsMem(void* p0);

	/// <summary>
	/// COM and ADSI imports return an HRESULT; a failing value can be turned into an MFC exception
	/// with ThrowForHResult.
	/// </summary>
	[DllImport("ole32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CoCreateInstance(_GUID* p0, IUnknown* p1, uint p2, _GUID* p3, void** p4);

	/// <summary>
	/// Strings produced by ADsEncodeBinaryData are released with FreeADsMem.
	/// </summary>
	[DllImport("ACTIVEDS.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int ADsEncodeBinaryData(byte* p0, uint p1, ushort** p2);

	[DllImport("ole32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CLSIDFromString(ushort* p0, _GUID* p1);

	/// <summary>
	/// SysAllocString makes the BSTR copies stored by AssignBstr, and SysFreeString releases them
	/// in FreeBstr.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("OLEAUT32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	internal static extern unsafe ushort* SysAllocString(ushort* p0);

	/// <summary>
	/// A VARIANT is prepared with VariantInit before use and released with VariantClear afterwards.
	/// </summary>
	[DllImport("OLEAUT32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int VariantClear(tagVARIANT* p0);

	[DllImport("OLEAUT32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void VariantInit(tagVARIANT* p0);

	/// <summary>
	/// ADsGetObject and ADsOpenObject write an interface pointer through their last argument, which
	/// GetADsAddress can supply.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("ACTIVEDS.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	internal static extern unsafe int ADsGetObject(ushort* p0, _GUID* p1, void** p2);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("ACTIVEDS.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int ADsOpenObject(ushort* p0, ushort* p1, ushort* p2, uint p3, _GUID* p4, void** p5);

	[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int RegOpenKeyExW(HKEY__* p0, ushort* p1, uint p2, uint p3, HKEY__** p4);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void SetLastError(uint p0);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe ushort* wcsncpy(ushort* p0, ushort* p1, uint p2);

	[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int LookupAccountSidW(ushort* p0, void* p1, ushort* p2, uint* p3, ushort* p4, uint* p5, _SID_NAME_USE* p6);

	[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int ConvertStringSidToSidW(ushort* p0, void** p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe ATL.CStringT* StringAppend(ATL.CStringT* p0, ushort p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int StringPtrMapLookup(CMapStringToPtr* p0, ushort* p1, void** p2);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int FindClose(void* p0);

	[DllImport("OLEAUT32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void SysFreeString(ushort* p0);

	/// <summary>
	/// A search handle from FindFirstFileW is closed with FindClose.
	/// </summary>
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* FindFirstFileW(ushort* p0, _WIN32_FIND_DATAW* p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe __POSITION* StringListAddHead(CStringList* p0, ATL.CStringT* p1);

	/// <summary>
	/// Event log functions from wevtapi; the handles they return are released with EvtClose.
	/// </summary>
	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int EvtGetPublisherMetadataProperty(void* p0, _EVT_PUBLISHER_METADATA_PROPERTY_ID p1, uint p2, uint p3, _EVT_VARIANT* p4, uint* p5);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void** PtrMapIndex(CMapPtrToPtr* p0, void* p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int ConvertSidToStringSidW(void* p0, ushort** p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	internal static extern unsafe uint wcsftime(ushort* p0, uint p1, ushort* p2, tm* p3);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe ATL.CStringT* StringAssign(ATL.CStringT* p0, sbyte* p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	internal static extern unsafe ATL.CStringT* StringConstruct(ATL.CStringT* p0, sbyte* p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	internal static extern unsafe int FileTimeToLocalFileTime(_FILETIME* p0, _FILETIME* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	internal static extern unsafe int FileTimeToSystemTime(_FILETIME* p0, _SYSTEMTIME* p1);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe long _mktime64(tm* p0);

	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int EvtFormatMessage(void* p0, void* p1, uint p2, uint p3, _EVT_VARIANT* p4, uint p5, uint p6, ushort* p7, uint* p8);

	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe void* EvtOpenPublisherMetadata(void* p0, ushort* p1, ushort* p2, uint p3, uint p4);

	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* EvtNextEventMetadata(void* p0, uint p1);

	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* EvtOpenEventMetadataEnum(void* p0, uint p1);

	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int EvtGetEventMetadataProperty(void* p0, _EVT_EVENT_METADATA_PROPERTY_ID p1, uint p2, uint p3, _EVT_VARIANT* p4, uint* p5);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void PtrMapGetNextAssoc(CMapPtrToPtr* p0, __POSITION** p1, void** p2, void** p3);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void PtrMapRemoveAll(CMapPtrToPtr* p0);

	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int EvtGetChannelConfigProperty(void* p0, _EVT_CHANNEL_CONFIG_PROPERTY_ID p1, uint p2, uint p3, _EVT_VARIANT* p4, uint* p5);

	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* EvtOpenChannelConfig(void* p0, ushort* p1, uint p2);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe void* EvtOpenSession(_EVT_LOGIN_CLASS p0, void* p1, uint p2, uint p3);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int EvtGetLogInfo(void* p0, _EVT_LOG_PROPERTY_ID p1, uint p2, _EVT_VARIANT* p3, uint* p4);

	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* EvtOpenLog(void* p0, ushort* p1, uint p2);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void PtrListRemoveAll(CPtrList* p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int EvtClearLog(void* p0, ushort* p1, ushort* p2, uint p3);

	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int EvtSeek(void* p0, long p1, void* p2, uint p3, uint p4);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe __POSITION* PtrListAddTail(CPtrList* p0, void* p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* PtrListRemoveHead(CPtrList* p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void PtrListDestroy(CPtrList* p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe CPtrList* PtrListConstruct(CPtrList* p0, int p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe void* CreateEventW(_SECURITY_ATTRIBUTES* p0, int p1, int p2, ushort* p3);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	internal static extern unsafe int EvtRender(void* p0, void* p1, uint p2, uint p3, void* p4, uint* p5, uint* p6);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int EvtNext(void* p0, uint p1, void** p2, uint p3, uint p4, uint* p5);

	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* EvtQuery(void* p0, ushort* p1, ushort* p2, uint p3);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int CloseHandle(void* p0);

	[DllImport("ole32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CoInitialize(void* p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int StringPtrMapRemoveKey(CMapStringToPtr* p0, ushort* p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("RPCRT4.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int UuidToStringW(_GUID* p0, ushort** p1);

	[DllImport("SHLWAPI.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int StrToIntExW(ushort* p0, int p1, int* p2);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void** StringPtrMapIndex(CMapStringToPtr* p0, ushort* p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int StringMapLookup(CMapStringToString* p0, ushort* p1, ATL.CStringT* p2);

	/// <summary>
	/// Enter and leave calls on a critical section must balance, and the section must be set up
	/// with InitializeCriticalSection before use and removed with DeleteCriticalSection after.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe void LeaveCriticalSection(_RTL_CRITICAL_SECTION* p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe __POSITION* StringListAddTail(CStringList* p0, ATL.CStringT* p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	internal static extern unsafe __POSITION* StringListFind(CStringList* p0, ushort* p1, __POSITION* p2);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void EnterCriticalSection(_RTL_CRITICAL_SECTION* p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringConstruct(ATL.CStringT* p0, ushort* p1);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int _localtime64_s(tm* p0, long* p1);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe long _time64(long* p0);

	/// <summary>
	/// Objects from CreateMonitorDataManager are handed back to DestroyMonitorDataManager in the
	/// same library.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("MonitorDataManager.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void DestroyMonitorDataManager(IMonitorDataManager* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	internal static extern unsafe void StringPtrMapRemoveAll(CMapStringToPtr* p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void StringPtrMapGetNextAssoc(CMapStringToPtr* p0, __POSITION** p1, ATL.CStringT* p2, void** p3);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void Sleep(uint p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("MonitorDataManager.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe IMonitorDataManager* CreateMonitorDataManager();

	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int EvtClose(void* p0);

	[DllImport("wevtapi.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* EvtCreateRenderContext(uint p0, ushort** p1, uint p2);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	internal static extern unsafe void InitializeCriticalSection(_RTL_CRITICAL_SECTION* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	internal static extern unsafe ATL.CStringT* StringMapIndex(CMapStringToString* p0, ushort* p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void AfxThrowInvalidArgException();

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringConstruct(ATL.CStringT* p0, ATL.CStringT* p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe __POSITION* StringListAddTail(CStringList* p0, ushort* p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void StringListRemoveAll(CStringList* p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int StringToInt(ushort* p0);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int wcscpy_s(ushort* p0, uint p1, ushort* p2);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern uint GetLastError();

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int WinAppInitInstance(CWinApp* p0);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe void DeleteArray(void* p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void WinAppDestroy(CWinApp* p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe CWinApp* WinAppConstruct(CWinApp* p0, ushort* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	internal static extern unsafe void StringMapDestroy(CMapStringToString* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	internal static extern unsafe CMapStringToString* StringMapConstruct(CMapStringToString* p0, int p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe void PtrMapDestroy(CMapPtrToPtr* p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe CMapPtrToPtr* PtrMapConstruct(CMapPtrToPtr* p0, int p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe void StringPtrMapDestroy(CMapStringToPtr* p0);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe CMapStringToPtr* StringPtrMapConstruct(CMapStringToPtr* p0, int p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	internal static extern unsafe void StringListDestroy(CStringList* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	internal static extern unsafe CStringList* StringListConstruct(CStringList* p0, int p1);

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int StringGetLength(ATL.CSimpleStringT* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	internal static extern unsafe ATL.CStringT* StringAssign(ATL.CStringT* p0, ATL.CStringT* p1);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* @new(uint p0);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe void delete(void* p0);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern int SwitchToThread();

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int InterlockedCompareExchange(int* p0, int p1, int p2);

	/// <summary>
	/// InternalDllMain, RawDllMain, _getFiberPtrId and __security_init_cookie carry no DllImport
	/// and so name no library; they are declared extern with PreserveSig.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int InternalDllMain(HINSTANCE__* p0, uint p1, void* p2);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	internal static extern int AfxIsModuleDll();

	[DllImport("mfc100u.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe HINSTANCE__* AfxGetInstanceHandleHelper();

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int RawDllMain(HINSTANCE__* p0, uint p1, void* p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* _getFiberPtrId();

	/// <summary>
	/// _amsg_exit, _cexit and terminate are C runtime exit routines; ExitCallback calls _cexit only
	/// when the module itself started the runtime.
	/// </summary>
	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _amsg_exit(int p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _cexit();

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void terminate();

	/// <summary>
	/// Forwards to the C runtime malloc so memory handed out here pairs with MIDL_user_free; size
	/// is in bytes, and the result is not checked for null.
	/// </summary>
	internal unsafe static void* MIDL_user_allocate(uint size)
	{
		return malloc(size);
	}

	/// <summary>
	/// Returns a block from MIDL_user_allocate to the C runtime free.
	/// </summary>
	internal unsafe static void MIDL_user_free(void* p)
	{
		free(p);
	}

	/// <summary>
	/// Turns a failing HRESULT into an MFC exception: the one value tested below goes to
	/// AfxThrowMemoryException, and any other value reaches AfxThrowOleException; no success test
	/// is made, so callers pass only failure codes.
	/// </summary>
	internal static void ThrowForHResult(int hr)
	{
		// AssignBstr passes this same value after SysAllocString fails, so a failed allocation
		// becomes a memory exception rather than an OLE one.
		if (hr == -2147024882)
		{
			AfxThrowMemoryException();
		}
		AfxThrowOleException(hr);
	}

	/// <summary>
	/// Constant stub that reports 0 to its caller.
	/// </summary>
	internal static int _AfxInitManaged()
	{
		return 0;
	}

	/// <summary>
	/// Queues ReleaseDatabaseAtExit on the module exit list through _atexit_m so it runs during
	/// module shutdown; registration can fail, and its result is discarded.
	/// </summary>
	internal unsafe static void RegisterExitHandler()
	{
		_atexit_m((delegate*<void>)(&ReleaseDatabaseAtExit));
	}

	/// <summary>
	/// Clears only the 32-bit field at byte offset 12, leaves every other byte as it was, and
	/// returns p so the call can be chained.
	/// </summary>
	internal unsafe static STimeStamp* InitTimeStamp(STimeStamp* p)
	{
		*(int*)(checked((nint)p + 12L)) = 0;
		return p;
	}

	/// <summary>
	/// Zeroes a fixed set of event-entry fields: 32-bit values at byte offsets 4, 8, 12, 16, 20,
	/// 24, 104, 108 and 192, and 64-bit values at 80 and 88; all other bytes keep their previous
	/// contents.
	/// </summary>
	internal unsafe static void InitEventEntry(_EVENT_ENTRY* p_pEventEntry)
	{
		*(int*)(checked((nint)p_pEventEntry + 4L)) = 0;
		*(int*)(checked((nint)p_pEventEntry + 104L)) = 0;
		*(int*)(checked((nint)p_pEventEntry + 8L)) = 0;
		*(int*)(checked((nint)p_pEventEntry + 12L)) = 0;
		*(int*)(checked((nint)p_pEventEntry + 16L)) = 0;
		*(int*)(checked((nint)p_pEventEntry + 20L)) = 0;
		*(int*)(checked((nint)p_pEventEntry + 24L)) = 0;
		*(int*)(checked((nint)p_pEventEntry + 192L)) = 0;
		*(long*)(checked((nint)p_pEventEntry + 80L)) = 0L;
		*(long*)(checked((nint)p_pEventEntry + 88L)) = 0L;
		*(int*)(checked((nint)p_pEventEntry + 108L)) = 0;
	}

	/// <summary>
	/// Returns a pointer into the SourceData block itself, not a copy, picking one of three
	/// embedded string lists by resource type; p is not checked for null.
	/// </summary>
	internal unsafe static CStringList* GetResourceList(SourceData* p, ResourceType p_resType)
	{
		// pltAdapterPerformance selects offset 72, pltAdapterBandwidth selects 16, and any other
		// ResourceType, including values outside the enum, falls back to the list at 44.
		return p_resType switch
		{
			ResourceType.pltAdapterPerformance => (CStringList*)(checked((nint)p + 72L)), 
			ResourceType.pltAdapterBandwidth => (CStringList*)(checked((nint)p + 16L)), 
			_ => (CStringList*)(checked((nint)p + 44L)), 
		};
	}

	/// <summary>
	/// Normalises the 32-bit field at offset 324 to 1 or 0, so callers get a clean flag even when
	/// the field holds some other nonzero value.
	/// </summary>
	internal unsafe static int IsActive(VistaExtractor* p)
	{
		return (*(int*)(checked((nint)p + 324L)) != 0) ? 1 : 0;
	}

	/// <summary>
	/// Reads a per-day bitmask in which bit n marks hour n: day index d selects the 32-bit value at
	/// offset 32 + 4 * d, so indices 0 to 7 cover eight masks at offsets 32 through 60.
	/// </summary>
	internal unsafe static int IsWorkHour(VistaExtractor* p, uint p_dwDayIndex, uint dwHour)
	{
		int result = 0;
		// Out-of-range input returns 0 instead of reading memory beyond the eight masks.
		if (p_dwDayIndex < 8 && dwHour < 24)
		{
			// The result is the masked bit itself, not 1: for day 2 and hour 9 it reads offset 40
			// and returns 512 when that hour is set, so callers must test for nonzero.
			result = *(int*)(checked((nint)p + unchecked((nint)(p_dwDayIndex * 4)) + 32L)) & (1 << (int)dwHour);
		}
		return result;
	}

	/// <summary>
	/// Hashes a null-terminated UTF-16 key by multiplying by 33 and adding each code unit; p is not
	/// used, and an empty key hashes to 0.
	/// </summary>
	internal unsafe static uint HashKey(CMapStringToPtr* p, ushort* key)
	{
		ushort ch;
		uint hash = 0u;
		if ((ch = *key) != 0)
		{
			checked
			{
				do
				{
					// The arithmetic wraps modulo 2^32 because of unchecked; for "AB" the value
					// goes from 0*33+65 = 65 to 65*33+66 = 2211.
					hash = unchecked(hash * 33 + ch);
					// Steps 2 bytes, one UTF-16 code unit; the key must end in a zero unit, or the
					// loop keeps reading past it.
					key = (ushort*)((nint)key + 2);
					ch = *key;
				}
				while (ch != 0);
			}
		}
		return hash;
	}

	/// <summary>
	/// Runs the MFC CWinApp teardown on the application object, passed as its CWinApp base.
	/// </summary>
	internal unsafe static void DestroyApp(CVstExtractorApp* p)
	{
		WinAppDestroy((CWinApp*)p);
	}

	/// <summary>
	/// Calls the MFC InitInstance on the application and returns 1 whatever that call returned.
	/// </summary>
	internal unsafe static int InitInstance(CVstExtractorApp* p)
	{
		WinAppInitInstance((CWinApp*)p);
		return 1;
	}

	/// <summary>
	/// Gets the system text for a Win32 error code through Win32Exception; the cast keeps the bit
	/// pattern, so codes above int.MaxValue arrive as negative ints.
	/// </summary>
	internal static string GetErrorMessageFromCode(uint p_dwErrNo)
	{
		return new Win32Exception((int)p_dwErrNo).Message;
	}

	/// <summary>
	/// Native-string overload: the message is copied into unmanaged memory, assigned into the
	/// caller's CString, and then the unmanaged copy is freed.
	/// </summary>
	internal unsafe static void GetErrorMessageFromCode(uint _dwErrNo, ATL.CStringT* _strError)
	{
		IntPtr intPtr = Marshal.StringToHGlobalAuto(new Win32Exception((int)_dwErrNo).Message);
		// StringAssign must copy the text before the FreeHGlobal below, because after that call
		// the buffer is no longer valid.
		StringAssign(_strError, (ushort*)intPtr.ToPointer());
		Marshal.FreeHGlobal(intPtr);
	}

	/// <summary>
	/// Tears down any previous database globals before setting them up again, so a second call
	/// restarts the database instead of stacking state; returns 0 on success and 1 when
	/// IsDatabaseInitialized stays false.
	/// </summary>
	internal static int StartupDatabase()
	{
		DatabaseGlobals.ReleaseDatabaseGlobals();
		DatabaseGlobals.InitDatabaseGlobals();
		if (!DatabaseGlobals.IsDatabaseInitialized)
		{
			LANDETROLog.LogError("ERROR: error starting up the database");
			return 1;
		}
		return 0;
	}

	internal unsafe static void* DeleteVistaExtractor(VistaExtractor* p, uint s)
	{
		DestroyVistaExtractor(p);
		if ((s & 1u) != 0)
		{
			delete(p);
		}
		// The original pointer is returned in both cases; after a delete it must not be
		// dereferenced.
		return p;
	}

	/// <summary>
	/// Works in two phases: a one-time numbering of static fields, then a per-extractor lookup that
	/// writes the index of each known "events" column into the VistaExtractor block.
	/// </summary>
	internal unsafe static void InitSchemaColumns(VistaExtractor* p)
	{
		// sz receives a nonzero number inside this block, so the numbering runs only once unless
		// sz is set back to 0.
		if (sz == 0)
		{
			sy = 0;
			sx = 1;
			int first = 2;
			// With g_dwIndexShift equal to 1, sw is set to 2 and numbering starts at 3; otherwise
			// sw is -1 and numbering starts at 2.
			if (g_dwIndexShift == 1)
			{
				sw = 2;
				first = 3;
			}
			else
			{
				sw = -1;
			}
			int column;
			// Each following field takes the next number: starting at 2 gives sv = 2, su = 3, up
			// to sz = 9 and ss = 17, while starting at 3 shifts each by one, giving sz = 10 and ss
			// = 18.
			sv = column = first;
			column++;
			su = column;
			column++;
			sr = column;
			column++;
			sp = column;
			column++;
			sq = column;
			column++;
			so = column;
			column++;
			sn = column;
			column++;
			sz = column;
			column++;
			sm = column;
			column++;
			sl = column;
			column++;
			sk = column;
			column++;
			sj = column;
			column++;
			si = column;
			column++;
			sh = column;
			column++;
			sg = column;
			column++;
			ss = column;
		}
		// The "events" table is fetched from the main database afresh on every call, so indices
		// reflect the schema at that moment.
		DLibCommon.Interfaces.IDBase mainDBase = DLibConnector.DLibAPI.GetMainDBase();
		// These numbered info messages trace progress through the lookup; the third also logs the
		// column count.
		LANDETROLog.LogInfo("1");
		DLibCommon.Interfaces.IDTable table = mainDBase.GetTable("events");
		LANDETROLog.LogInfo("2");
		// Without the table, the method logs and returns, leaving every column index in the block
		// at its previous value.
		if (table == null)
		{
			LANDETROLog.LogError("ERROR: cannot create rowset for init the schema");
			return;
		}
		int count = table.Info.Columns.Count;
		LANDETROLog.LogInfo("3 - {0}", count);
		// Each column is matched at most once, because every matching branch stores the index and
		// moves on; unknown names are ignored, and if two columns share a name after upper-casing,
		// the later index wins.
		for (int i = 0; i < count; i++)
		{
			string text = table.Info.Columns[i].Name;
			// Columns without a name are logged and skipped.
			if (text == null)
			{
				LANDETROLog.LogInfo("4");
				continue;
			}
			// Upper-casing with the invariant culture makes the match case-insensitive and
			// independent of the current locale.
			text = text.ToUpperInvariant();
			// PC_ALERT_LEVEL stores its column index as a 32-bit value at offset 384; each branch
			// below does the same for its own name and offset.
			if (text == "PC_ALERT_LEVEL")
			{
				checked
				{
					*(int*)((nint)p + 384L) = i;
					continue;
				}
			}
			if (text == "CATEGORY")
			{
				checked
				{
					*(int*)((nint)p + 364L) = i;
					continue;
				}
			}
			if (text == "COMPUTER")
			{
				checked
				{
					*(int*)((nint)p + 372L) = i;
					continue;
				}
			}
			// Date and time live in separate columns, whose indices are stored at offsets 352 and
			// 356.
			if (text == "EVENT_DATE")
			{
				checked
				{
					*(int*)((nint)p + 352L) = i;
					continue;
				}
			}
			if (text == "EVENT_TIME")
			{
				checked
				{
					*(int*)((nint)p + 356L) = i;
					continue;
				}
			}
			if (text == "DESCRIPTION_ID")
			{
				checked
				{
					*(int*)((nint)p + 400L) = i;
					continue;
				}
			}
			if (text == "EVENTID")
			{
				checked
				{
					*(int*)((nint)p + 344L) = i;
					continue;
				}
			}
			if (text == "EXT_TAGS")
			{
				checked
				{
					*(int*)((nint)p + 388L) = i;
					continue;
				}
			}
			if (text == "LOGON_KEY")
			{
				checked
				{
					*(int*)((nint)p + 408L) = i;
					continue;
				}
			}
			if (text == "IN_WORK_HOURS")
			{
				checked
				{
					*(int*)((nint)p + 380L) = i;
					continue;
				}
			}
			if (text == "OTHERS")
			{
				checked
				{
					*(int*)((nint)p + 424L) = i;
					continue;
				}
			}
			if (text == "PROCESS_KEY")
			{
				checked
				{
					*(int*)((nint)p + 412L) = i;
					continue;
				}
			}
			if (text == "REL_EXT_TAGS")
			{
				checked
				{
					*(int*)((nint)p + 392L) = i;
					continue;
				}
			}
			if (text == "RESOURCE_NAME")
			{
				checked
				{
					*(int*)((nint)p + 416L) = i;
					continue;
				}
			}
			if (text == "RESOURCE_TYPE")
			{
				checked
				{
					*(int*)((nint)p + 420L) = i;
					continue;
				}
			}
			if (text == "RULE_NAME")
			{
				checked
				{
					*(int*)((nint)p + 404L) = i;
					continue;
				}
			}
			if (text == "SCANNED_COMPUTER")
			{
				checked
				{
					*(int*)((nint)p + 396L) = i;
					continue;
				}
			}
			if (text == "SELMID")
			{
				checked
				{
					*(int*)((nint)p + 348L) = i;
					continue;
				}
			}
			if (text == "SOURCE")
			{
				checked
				{
					*(int*)((nint)p + 376L) = i;
					continue;
				}
			}
			if (text == "USERNAME")
			{
				checked
				{
					*(int*)((nint)p + 368L) = i;
					continue;
				}
			}
			if (text == "TYPE")
			{
				checked
				{
					*(int*)((nint)p + 360L) = i;
					continue;
				}
			}
			if (text == "LOG_NAME")
			{
				checked
				{
					*(int*)((nint)p + 428L) = i;
					continue;
				}
			}
			if (text == "ESM_INSTANCE_ID")
			{
				checked
				{
					*(int*)((nint)p + 432L) = i;
					continue;
				}
			}
			if (text == "SYS_TAGS")
			{
				checked
				{
					*(int*)((nint)p + 436L) = i;
					continue;
				}
			}
			if (text == "LEVEL")
			{
				checked
				{
					*(int*)((nint)p + 440L) = i;
					continue;
				}
			}
			if (text == "OPCODE")
			{
				checked
				{
					*(int*)((nint)p + 444L) = i;
					continue;
				}
			}
			// KEYWORDS is the one column whose index is written as a 64-bit value, at offset 448.
			if (text == "KEYWORDS")
			{
				checked
				{
					*(long*)((nint)p + 448L) = i;
					continue;
				}
			}
		}
	}

	/// <summary>
	/// Same destroy-then-optionally-delete pattern as DeleteVistaExtractor, applied to an event
	/// entry.
	/// </summary>
	internal unsafe static void* DeleteEventEntry(_EVENT_ENTRY* p, uint s)
	{
		DestroyEventEntry(p);
		if ((s & 1u) != 0)
		{
			delete(p);
		}
		return p;
	}

	/// <summary>
	/// Destroys a SourceData in place and frees it with delete only when bit 0 of s is set,
	/// returning the original pointer either way.
	/// </summary>
	internal unsafe static void* DeleteSourceData(SourceData* p, uint s)
	{
		DestroySourceData(p);
		if ((s & 1u) != 0)
		{
			delete(p);
		}
		return p;
	}

	/// <summary>
	/// Same pattern for MachineData: storage is released only when bit 0 of s is set.
	/// </summary>
	internal unsafe static void* DeleteMachineData(MachineData* p, uint s)
	{
		DestroyMachineData(p);
		if ((s & 1u) != 0)
		{
			delete(p);
		}
		return p;
	}

	/// <summary>
	/// Writes one system tag value into a row, converting the text to the column's registered type;
	/// returns 1 only when an exception is caught, and 0 otherwise, including when TryParse rejects
	/// the text.
	/// </summary>
	internal unsafe static int SetSysTagValue(VistaExtractor* p, DLibCommon.Row.DRow _row, int _fieldIndex, string _tagValue)
	{
		string _columnName;
		string digits = null;
		int result = 0;
		selmcrmi.DataStructure.FieldMappings.SanitizeFieldName(string.Format("systag {0}", _fieldIndex.ToString("00")));
		// The column name is taken from SysTagsList by _fieldIndex before the try block, so
		// anything this lookup throws reaches the caller instead of being logged.
		_columnName = (string)selmcrmi.DataStructure.FieldMappings.SysTagsList[_fieldIndex];
		// A column with no entry in DatabaseGlobals.typeMap skips conversion and is stored as
		// string bytes at the end of the method.
		if (DatabaseGlobals.typeMap.ContainsKey(_columnName))
		{
			try
			{
				switch (DatabaseGlobals.typeMap[_columnName])
				{
				// A registered type with no branch here is only logged; the row is not changed,
				// and the result stays 0.
				default:
					LANDETROLog.LogInfo("Type code not supported {0}", DatabaseGlobals.typeMap[_columnName]);
					break;
				case TypeCode.Int32:
				{
					// int.TryParse uses the current culture; text that does not parse leaves the
					// column untouched, with no error reported.
					if (int.TryParse(_tagValue, out var intValue))
					{
						_row.SetValue(_columnName, DLibCommon.ByteConverter.ToByteArray(intValue));
					}
					break;
				}
				case TypeCode.Int64:
				{
					// Text starting with "0x" is read as hexadecimal, so "0x1F" becomes "1F" and
					// stores 31; the prefix check is case-sensitive, so "0X1F" goes to the decimal
					// parse and fails.
					if (_tagValue.StartsWith("0x"))
					{
						// Replace removes every "0x" in the text, not only the leading one.
						digits = _tagValue.Replace("0x", "");
						long hexValue = 0L;
						if (long.TryParse(digits, NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out hexValue))
						{
							_row.SetValue(_columnName, DLibCommon.ByteConverter.ToByteArray(hexValue));
						}
						// A hex value that fails to parse ends the case here, without trying the
						// decimal path.
						break;
					}
					long longValue = 0L;
					if (long.TryParse(_tagValue, out longValue))
					{
						_row.SetValue(_columnName, DLibCommon.ByteConverter.ToByteArray(longValue));
					}
					break;
				}
				case TypeCode.DateTime:
				{
					// DateTime.Parse throws on text it cannot read; the catch below turns that
					// into a logged error and a result of 1.
					DateTime dateValue = DateTime.Parse(_tagValue);
					_row.SetValue(_columnName, DLibCommon.ByteConverter.ToByteArray(dateValue));
					break;
				}
				case TypeCode.String:
					_row.SetValue(_columnName, DLibCommon.ByteConverter.ToByteArray(_tagValue));
					break;
				}
			}
			catch (Exception ex)
			{
				LANDETROLog.LogError("ERROR: Failed to parse the given information to the proper column type, {0}", ex.Message);
				result = 1;
			}
			return result;
		}
		// Columns with no registered type receive the raw tag text.
		_row.SetValue(_columnName, DLibCommon.ByteConverter.ToByteArray(_tagValue));
		return result;
	}

	/// <summary>
	/// Ignores p and asks the descriptions manager to synchronise its descriptions, then reports 0
	/// in every case.
	/// </summary>
	internal unsafe static int LoadMessagesManually(VistaExtractor* p)
	{
		EvtMgrs.EvtManagers.GetDescriptionsMgr().SynchronizeDescriptions();
		return 0;
	}

	/// <summary>
	/// Destroys only the string-to-pointer map embedded at offset 4 of the cache; the objects its
	/// values point at are not released by this call.
	/// </summary>
	internal unsafe static void DestroyCache(Cache2* p)
	{
		StringPtrMapDestroy((CMapStringToPtr*)(checked((nint)p + 4L)));
	}

	/// <summary>
	/// Returns true when StringCompare of str1 against the character buffer of str2 returns 0.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool StringEquals(ATL.CStringT* str1, ATL.CStringT* str2)
	{
		return StringCompare(str1, StringGetData((ATL.CSimpleStringT*)str2)) == 0;
	}

	/// <summary>
	/// Compares str1 directly against a null-terminated buffer.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool StringEquals(ATL.CStringT* str1, ushort* psz2)
	{
		return StringCompare(str1, psz2) == 0;
	}

	/// <summary>
	/// Exact negation of the first StringEquals overload.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool StringDiffers(ATL.CStringT* str1, ATL.CStringT* str2)
	{
		return StringCompare(str1, StringGetData((ATL.CSimpleStringT*)str2)) != 0;
	}

	/// <summary>
	/// Reads the interface pointer held in the CComPtr without any reference-count call, so the
	/// CComPtr keeps ownership, and the result is valid only while it still holds that pointer.
	/// </summary>
	internal unsafe static IADs* GetADs(ATL.CComPtr<IADs>* p)
	{
		return *(IADs**)p;
	}

	/// <summary>
	/// Returns the address of the pointer slot itself, for calls such as ADsGetObject or
	/// ADsOpenObject that write an interface pointer out; whatever the slot held is overwritten by
	/// such a call.
	/// </summary>
	internal unsafe static IADs** GetADsAddress(ATL.CComPtr<IADs>* p)
	{
		return (IADs**)p;
	}

	internal unsafe static IUnknown* GetInterface(ATL.CComPtr<IUnknown>* p)
	{
		return *(IUnknown**)p;
	}

	/// <summary>
	/// Fixed value of 5000, returned for any application object.
	/// </summary>
	internal unsafe static uint GetDefaultTimeout(CWinApp* p)
	{
		return 5000u;
	}

	internal unsafe static void* GetNullPointer(CWinApp* p)
	{
		return null;
	}

	internal unsafe static uint GetDefaultValue(CWinApp* p)
	{
		return 0u;
	}

	/// <summary>
	/// Each HasFlag method masks the 32-bit value at offset 172 with one bit and returns the masked
	/// value, so HasFlag32 gives 32 or 0 rather than 1 or 0.
	/// </summary>
	internal unsafe static int HasFlag32(CWinApp* p)
	{
		return *(int*)(checked((nint)p + 172L)) & 0x20;
	}

	internal unsafe static int HasFlag16(CWinApp* p)
	{
		return *(int*)(checked((nint)p + 172L)) & 0x10;
	}

	internal unsafe static int HasFlag8(CWinApp* p)
	{
		return *(int*)(checked((nint)p + 172L)) & 8;
	}

	internal unsafe static int HasFlag4(CWinApp* p)
	{
		return *(int*)(checked((nint)p + 172L)) & 4;
	}

	internal unsafe static int HasFlag2(CWinApp* p)
	{
		return *(int*)(checked((nint)p + 172L)) & 2;
	}

	internal unsafe static int HasFlag1(CWinApp* p)
	{
		return *(int*)(checked((nint)p + 172L)) & 1;
	}

	/// <summary>
	/// Empty bodies: dumping, validation and serialisation do nothing for these objects.
	/// </summary>
	internal unsafe static void DumpObject(CObject* p, CDumpContext* dc)
	{
	}

	internal unsafe static void AssertObjectValid(CObject* p)
	{
	}

	internal unsafe static void SerializeObject(CObject* p, CArchive* ar)
	{
	}

	/// <summary>
	/// Returns the BSTR held by the wrapper without copying it.
	/// </summary>
	internal unsafe static ushort* GetBstr(ATL.CComBSTR* p)
	{
		return *(ushort**)p;
	}

	/// <summary>
	/// Frees the held BSTR but leaves the pointer in the wrapper unchanged, so the wrapper must be
	/// reassigned before anything frees it again.
	/// </summary>
	internal unsafe static void FreeBstr(ATL.CComBSTR* p)
	{
		SysFreeString(*(ushort**)p);
	}

	/// <summary>
	/// Stores a new BSTR copy of pSrc in the wrapper, or null for a null source; the previous
	/// pointer is overwritten without being freed, so callers must release it first.
	/// </summary>
	internal unsafe static ATL.CComBSTR* AssignBstr(ATL.CComBSTR* p, ushort* pSrc)
	{
		if (pSrc == null)
		{
			*(ushort**)p = null;
		}
		else
		{
			ushort* ptr = SysAllocString(pSrc);
			*(ushort**)p = ptr;
			// A null result from SysAllocString means the copy failed, and ThrowForHResult turns
			// that into an MFC memory exception.
			if (ptr == null)
			{
				ThrowForHResult(-2147024882);
			}
		}
		return p;
	}

	/// <summary>
	/// Reads the head node pointer at offset 4 and returns the string stored 8 bytes into that
	/// node; the list must not be empty, because a null head is not checked.
	/// </summary>
	internal unsafe static ATL.CStringT* GetStringListHead(CStringList* p)
	{
		return (ATL.CStringT*)(*(byte**)(checked((nint)p + 4L)) + 8);
	}

	/// <summary>
	/// Raises _X to an integer power by repeated squaring and handles negative exponents through
	/// the reciprocal; an exponent of 0 yields 1.0.
	/// </summary>
	internal static double IntegerPower(double _X, int _Y)
	{
		uint exponent;
		if (_Y >= 0)
		{
			exponent = (uint)_Y;
		}
		else
		{
			// For int.MinValue the negation wraps back to int.MinValue, but the cast to uint still
			// gives 2147483648, the correct magnitude.
			exponent = (uint)(-_Y);
		}
		double power = 1.0;
		while (true)
		{
			// Trace for 3^5: exponent 5 multiplies in 3 and squares to 9; exponent 2 only squares
			// to 81; exponent 1 multiplies in 81, giving 243.
			if ((exponent & 1u) != 0)
			{
				power *= _X;
			}
			exponent >>= 1;
			if (exponent == 0)
			{
				break;
			}
			_X *= _X;
		}
		double result;
		// Negative exponents take the reciprocal at the end, so 2^-3 gives 1/8 = 0.125, and a zero
		// base with a negative exponent yields infinity.
		if (_Y < 0)
		{
			result = 1.0 / power;
		}
		else
		{
			result = power;
		}
		return result;
	}

	/// <summary>
	/// Integer-exponent overload that forwards to IntegerPower.
	/// </summary>
	internal static double pow(double p, int p2)
	{
		return IntegerPower(p, p2);
	}

	/// <summary>
	/// Returns the data slot 8 bytes into the node at *rPosition and advances *rPosition to the
	/// next node, whose pointer sits at the node's start; callers loop from GetPtrListHeadPosition
	/// until the position becomes null.
	/// </summary>
	internal unsafe static void** GetNextPtr(CPtrList* p, __POSITION** rPosition)
	{
		CPtrList.CNode* ptr = *(CPtrList.CNode**)rPosition;
		// A null position raises an MFC invalid-argument exception instead of reading address 0.
		if (ptr == null)
		{
			AfxThrowInvalidArgException();
		}
		*rPosition = *(__POSITION**)ptr;
		return (void**)((nint)ptr + 8);
	}

	/// <summary>
	/// Reads the head position from offset 4; null means the list is empty.
	/// </summary>
	internal unsafe static __POSITION* GetPtrListHeadPosition(CPtrList* p)
	{
		return *(__POSITION**)(checked((nint)p + 4L));
	}

	/// <summary>
	/// Performs the same head read but returns the head's data slot directly, with no check for an
	/// empty list.
	/// </summary>
	internal unsafe static void** GetPtrListHead(CPtrList* p)
	{
		return (void**)(*(byte**)(checked((nint)p + 4L)) + 8);
	}

	/// <summary>
	/// Forwards to the C runtime _time64, which also stores the time through _Time when that
	/// pointer is not null.
	/// </summary>
	internal unsafe static long GetTime64(long* _Time)
	{
		return _time64(_Time);
	}

	/// <summary>
	/// StringPtrMapIndex returns the value slot for key and adds an entry when the key is absent,
	/// so this call both inserts and replaces.
	/// </summary>
	internal unsafe static void SetStringPtrMapValue(CMapStringToPtr* p, ushort* key, void* newValue)
	{
		*StringPtrMapIndex(p, key) = newValue;
	}

	/// <summary>
	/// Assigns the text into the map slot for key, creating the entry first when it is absent.
	/// </summary>
	internal unsafe static void SetStringMapValue(CMapStringToString* p, ushort* key, ushort* newValue)
	{
		StringAssign(StringMapIndex(p, key), newValue);
	}

	/// <summary>
	/// String-list counterpart of GetNextPtr: returns the string 8 bytes into the current node and
	/// moves *rPosition on, raising an MFC exception on a null position.
	/// </summary>
	internal unsafe static ATL.CStringT* GetNextString(CStringList* p, __POSITION** rPosition)
	{
		CStringList.CNode* ptr = *(CStringList.CNode**)rPosition;
		if (ptr == null)
		{
			AfxThrowInvalidArgException();
		}
		*rPosition = *(__POSITION**)ptr;
		return (ATL.CStringT*)((nint)ptr + 8);
	}

	internal unsafe static __POSITION* GetStringListHeadPosition(CStringList* p)
	{
		return *(__POSITION**)(checked((nint)p + 4L));
	}

	/// <summary>
	/// Returns the element count stored at offset 12 of the list.
	/// </summary>
	internal unsafe static int GetStringListCount(CStringList* p)
	{
		return *(int*)(checked((nint)p + 12L));
	}

	/// <summary>
	/// Records at offset 0 whether the module is a DLL and at offset 4 the instance handle, and
	/// calls InternalDllMain with reason 1 only in the DLL case; DestroyPostDllMain later makes the
	/// matching call with reason 0.
	/// </summary>
	internal unsafe static PostDllMain* ConstructPostDllMain(PostDllMain* p)
	{
		*(int*)p = 0;
		*(int*)p = AfxIsModuleDll();
		HINSTANCE__* ptr = AfxGetInstanceHandleHelper();
		*(HINSTANCE__**)(checked((nint)p + 4L)) = ptr;
		if (*(int*)p != 0)
		{
			InternalDllMain(ptr, 1u, null);
		}
		return p;
	}

	/// <summary>
	/// Sends reason 0 with the handle saved at construction, and only when the saved DLL flag is
	/// nonzero, mirroring the constructor.
	/// </summary>
	internal unsafe static void DestroyPostDllMain(PostDllMain* p)
	{
		if (*(int*)p != 0)
		{
			InternalDllMain(*(HINSTANCE__**)(checked((nint)p + 4L)), 0u, null);
		}
	}

	/// <summary>
	/// Calls RawDllMain with reason 1 but registers no matching reason 0 call; AttachRawDllMain is
	/// the variant that does.
	/// </summary>
	internal unsafe static PostRawDllMain* ConstructPostRawDllMain(PostRawDllMain* p)
	{
		RawDllMain(null, 1u, null);
		return p;
	}

	/// <summary>
	/// Pairs the reason 1 call with DetachRawDllMain on the module exit list, so the reason 0 call
	/// runs at module exit.
	/// </summary>
	internal unsafe static void AttachRawDllMain()
	{
		RawDllMain(null, 1u, null);
		_atexit_m((delegate*<void>)(&DetachRawDllMain));
	}

	internal unsafe static void DetachRawDllMain()
	{
		RawDllMain(null, 0u, null);
	}

	/// <summary>
	/// Returns true when no native DllMain reason is recorded (uint.MaxValue) or when a vcclrit
	/// reason is recorded; otherwise it returns false while DllMain is in reason 1 or 0, so reason
	/// 1 with no vcclrit reason gives false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsSafeToInitialize()
	{
		if (__native_dllmain_reason == uint.MaxValue)
		{
			return true;
		}
		if (__native_vcclrit_reason != uint.MaxValue)
		{
			return true;
		}
		return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
	}

	/// <summary>
	/// Wraps the original load failure and the exception raised while cleaning up after it into one
	/// ModuleLoadExceptionHandlerException.
	/// </summary>
	internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
	{
		throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	/// <summary>
	/// Builds a managed Guid from the native layout: a 32-bit value at offset 0, 16-bit values at 4
	/// and 6, and eight single bytes at 8 to 15, all read in the machine's own byte order.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static Guid ToGuid(_GUID* guid)
	{
		return new Guid((uint)*(int*)guid, *(ushort*)(checked((nint)guid + 4L)), *(ushort*)(checked((nint)guid + 6L)), *(byte*)(checked((nint)guid + 8L)), *(byte*)(checked((nint)guid + 9L)), *(byte*)(checked((nint)guid + 10L)), *(byte*)(checked((nint)guid + 11L)), *(byte*)(checked((nint)guid + 12L)), *(byte*)(checked((nint)guid + 13L)), *(byte*)(checked((nint)guid + 14L)), *(byte*)(checked((nint)guid + 15L)));
	}

	/// <summary>
	/// Returns 0 for any cookie; its only other step is a GC.KeepAlive call on a constant.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static int KeepAliveCallback(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	/// <summary>
	/// Returns true when a required per-process stage has not finished, or when a required native
	/// stage has not finished and native startup is still in its default state.
	/// </summary>
	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInitializationPending()
	{
		if ((IsPerProcessStageRequired() && !PerProcessInitialized) || (IsNativeStageRequired() && !NativeInitialized && __native_startup_state == default(__enative_startup_state)))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// The Reset methods return each initialisation flag or progress marker to its zero or default
	/// value.
	/// </summary>
	internal static void ResetDefaultDomainInitialized()
	{
		DefaultDomainInitialized = 0;
	}

	internal static void ResetExitCallbacksInvoked()
	{
		ExitCallbacksInvoked = 0;
	}

	internal static void ResetModuleInitialized()
	{
		ModuleInitialized = false;
	}

	internal static void ResetPerAppDomainInitProgress()
	{
		PerAppDomainInitProgress = default(CrtImplementationDetails.Progress.State);
	}

	internal static void ResetVtablesInitProgress()
	{
		VtablesInitProgress = default(CrtImplementationDetails.Progress.State);
	}

	internal static void ResetPerProcessInitProgress()
	{
		PerProcessInitProgress = default(CrtImplementationDetails.Progress.State);
	}

	internal static void ResetNativeInitProgress()
	{
		NativeInitProgress = default(CrtImplementationDetails.Progress.State);
	}

	/// <summary>
	/// The message is stored before InitializePerProcess so that, if that step throws, Initialize
	/// reports this text through GetHandleTarget.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void InitializeDefaultAppDomain(CrtImplementationDetails.LanguageSupport* p)
	{
		SetHandleTarget((gcroot*)p, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializePerProcess();
	}

	/// <summary>
	/// Updates the failure message, then adds DomainUnload to the module uninitialiser so that
	/// unloading a domain runs the exit path.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void RegisterUnloadHandler(CrtImplementationDetails.LanguageSupport* p)
	{
		SetHandleTarget((gcroot*)p, "The C++ module failed to load during registration for the unload events.\n");
		CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(DomainUnload);
	}

	[SecurityCritical]
	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Order matters: app exit callbacks run first, then the per-process flag is cleared, then
	/// _cexit runs only when this module started the C runtime, and the native flag is cleared
	/// last; the cookie is ignored and 0 is returned.
	/// </summary>
	[SecurityCritical]
	internal unsafe static int ExitCallback(void* cookie)
	{
		_exit_callback();
		PerProcessInitialized = false;
		if (CRuntimeStartedByModule)
		{
			_cexit();
			__native_startup_state = default(__enative_startup_state);
			CRuntimeStartedByModule = false;
		}
		NativeInitialized = false;
		return 0;
	}

	/// <summary>
	/// Interlocked.Exchange lets only the first caller through, so exit callbacks run once even if
	/// unload is signalled twice; the domain count is decremented, and the process is torn down
	/// only after the last domain's callbacks have run.
	/// </summary>
	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal static void DomainUnload(object source, EventArgs arguments)
	{
		if (DefaultDomainInitialized != 0 && Interlocked.Exchange(ref ExitCallbacksInvoked, 1) == 0)
		{
			bool lastDomain = Interlocked.Decrement(ref LoadedDomainCount) == 0;
			_app_exit_callback();
			if (lastDomain)
			{
				TearDownProcess();
			}
		}
	}

	/// <summary>
	/// Undoes a partial load by releasing this domain's count, running the exit callbacks, and
	/// tearing the process down if no domains remain; any exception raised here is rethrown wrapped
	/// together with the original failure.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void Cleanup(CrtImplementationDetails.LanguageSupport* p, Exception innerException)
	{
		try
		{
			bool lastDomain = Interlocked.Decrement(ref LoadedDomainCount) == 0;
			RunAppExitCallback();
			if (lastDomain)
			{
				TearDownProcess();
			}
		}
		catch (Exception nestedException)
		{
			ThrowNestedModuleLoadException(innerException, nestedException);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	/// <summary>
	/// Allocates the GCHandle that holds the current failure message; this must happen before
	/// SetHandleTarget or GetHandleTarget is used on p.
	/// </summary>
	[SecurityCritical]
	internal unsafe static CrtImplementationDetails.LanguageSupport* ConstructLanguageSupport(CrtImplementationDetails.LanguageSupport* p)
	{
		AllocHandle((gcroot*)p);
		return p;
	}

	/// <summary>
	/// Frees that handle and nulls the slot.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void DestroyLanguageSupport(CrtImplementationDetails.LanguageSupport* p)
	{
		FreeHandle((gcroot*)p);
	}

	/// <summary>
	/// Loads the module for this domain: it sets the generic failure message, counts the domain and
	/// runs the load sequence, and on any failure it cleans up and throws ModuleLoadException with
	/// the message of the last stage reached.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void Initialize(CrtImplementationDetails.LanguageSupport* p)
	{
		bool domainCounted = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetHandleTarget((gcroot*)p, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			// The increment sits in the finally of an empty try, so a thread abort cannot land
			// between incrementing the count and setting domainCounted.
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref LoadedDomainCount);
				domainCounted = true;
			}
			RunLoadSequence(p);
		}
		catch (Exception ex)
		{
			// Cleanup decrements the count, so it runs only when the increment above has happened.
			if (domainCounted)
			{
				Cleanup(p, ex);
			}
			throw new CrtImplementationDetails.ModuleLoadException(GetHandleTarget((gcroot*)p), ex);
		}
		catch
		{
			if (domainCounted)
			{
				Cleanup(p, null);
			}
			throw new CrtImplementationDetails.ModuleLoadException(GetHandleTarget((gcroot*)p), null);
		}
	}

	/// <summary>
	/// Allocates a normal GCHandle with no target and stores its raw value in the gcroot slot; it
	/// must later be released with FreeHandle.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static gcroot* AllocHandle(gcroot* p)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(void**)p = intPtr.ToPointer();
		return p;
	}

	/// <summary>
	/// Releases the handle and sets the slot to null, so p must not be passed to GetHandleTarget or
	/// SetHandleTarget afterwards.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void FreeHandle(gcroot* p)
	{
		IntPtr value = new IntPtr(*(void**)p);
		GCHandle handle = (GCHandle)value;
		handle.Free();
		*(void**)p = null;
	}

	/// <summary>
	/// Points the handle at the message string, which keeps the string alive for as long as the
	/// handle exists.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static gcroot* SetHandleTarget(gcroot* p, string message)
	{
		IntPtr value = new IntPtr(*(void**)p);
		GCHandle handle = (GCHandle)value;
		handle.Target = message;
		return p;
	}

	/// <summary>
	/// Reads the handle's target back as a string; it is null when no message has been set.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static string GetHandleTarget(gcroot* p)
	{
		IntPtr value = new IntPtr(*(void**)p);
		GCHandle handle = (GCHandle)value;
		return (string)handle.Target;
	}

	/// <summary>
	/// Rebuilds a boxed GCHandle from GlobalLockHandle, or returns null when no handle is stored.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static ValueType GetGlobalLockHandle()
	{
		void* ptr = GlobalLockHandle;
		if (ptr != null)
		{
			IntPtr value = new IntPtr(ptr);
			return GCHandle.FromIntPtr(value);
		}
		return null;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsGlobalLockInitialized()
	{
		return GetGlobalLockObject() != null;
	}

	/// <summary>
	/// The first call creates the lock object and starts the count at 0, and every call then adds
	/// one; two calls leave the count at 2, and two ReleaseGlobalLock calls are needed before the
	/// object is freed.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void InitializeGlobalLock()
	{
		if (!IsGlobalLockInitialized())
		{
			GlobalLockHandle = null;
			SetGlobalLockObject(new object());
			GlobalLockCount = 0;
		}
		GlobalLockCount++;
	}

	/// <summary>
	/// Returns false without locking when no lock object exists, so UnlockGlobal should follow only
	/// a true result, as _atexit_helper does.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool LockGlobal()
	{
		bool result = false;
		if (IsGlobalLockInitialized())
		{
			Monitor.Enter(GetGlobalLockObject());
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Exits the monitor on the lock object; calling it without a matching successful LockGlobal
	/// makes Monitor.Exit throw SynchronizationLockException.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool UnlockGlobal()
	{
		bool result = false;
		if (IsGlobalLockInitialized())
		{
			Monitor.Exit(GetGlobalLockObject());
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Adds a reference to the lock and reports whether the lock object is now present.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool EnsureGlobalLock()
	{
		InitializeGlobalLock();
		return IsGlobalLockInitialized();
	}

	/// <summary>
	/// Drops one reference and frees the lock object once the count reaches 0.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void ReleaseGlobalLock()
	{
		GlobalLockCount--;
		if (GlobalLockCount == 0)
		{
			FreeGlobalLockObject();
		}
	}

	/// <summary>
	/// Appends func to an exit list whose start, end and capacity are passed by reference; returns
	/// 0 on success and -1 when func is null, the lock is unavailable, or memory runs out.
	/// </summary>
	[SecurityCritical]
	internal unsafe static int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, void*** __ponexitend_e, void*** __ponexitbegin_e)
	{
		delegate*<void> registered = null;
		if (func == null)
		{
			return -1;
		}
		if (LockGlobal())
		{
			try
			{
				try
				{
					void** begin = (void**)DecodePointer(*__ponexitbegin_e);
					void** end = (void**)DecodePointer(*__ponexitend_e);
					// The used size is measured in bytes; shifting right by 2 converts it to
					// 4-byte slots.
					int usedBytes = (int)((nint)end - (nint)begin);
					// The list counts as full when the used slots reach the capacity.
					if (*__pexit_list_size - 1 < (uint)usedBytes >> 2)
					{
						try
						{
							// Normal growth adds the current byte size, capped at 2048 bytes, so a
							// capacity of 32 slots (128 bytes) becomes 64, and 1024 slots (4096
							// bytes) become 1536.
							uint byteSize = *__pexit_list_size * 4;
							uint growthBytes = ((byteSize < 2048) ? byteSize : 2048u);
							IntPtr block = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(byteSize + growthBytes)));
							// end is rebuilt from the saved byte offset because ReAllocHGlobal may
							// move the block.
							end = (void**)((nint)block.ToPointer() + usedBytes);
							begin = (void**)block.ToPointer();
							uint size = *__pexit_list_size;
							// Capacity grows by the same amount in slots, capped at 512, which
							// matches the 2048-byte cap.
							uint growth = ((512 < size) ? 512u : size);
							*__pexit_list_size = size + growth;
						}
						catch (OutOfMemoryException)
						{
							// If the larger request fails, a second attempt adds only 8 bytes.
							IntPtr block = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(*__pexit_list_size * 4 + 8)));
							end = (void**)((nint)block.ToPointer() - (nint)begin + (nint)end);
							begin = (void**)block.ToPointer();
							// The size grows by the same 8 bytes, still counted in 4-byte units.
							*__pexit_list_size = *__pexit_list_size + 2;
						}
					}
					*end = func;
					// The new callback goes into the first free slot, and only then are both
					// pointers re-encoded and stored back.
					end++;
					// registered marks success; if the fallback allocation also throws, it stays
					// null and the method returns -1.
					registered = func;
					*__ponexitbegin_e = (void**)EncodePointer(begin);
					*__ponexitend_e = (void**)EncodePointer(end);
				}
				catch (OutOfMemoryException)
				{
				}
			}
			finally
			{
				// The finally block releases the lock whether or not the append succeeded.
				UnlockGlobal();
			}
			if (registered != null)
			{
				return 0;
			}
		}
		return -1;
	}

	/// <summary>
	/// Creates the module exit list as an empty 128-byte block of 32 slots, with start and end
	/// equal; returns 1, or 0 when the global lock cannot be set up.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		if (EnsureGlobalLock())
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_m = (void**)EncodePointer(intPtr.ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size_m = 32u;
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Performs the same setup for the app-domain exit list, but returns 1 even when the global
	/// lock cannot be set up.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		if (EnsureGlobalLock())
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (void**)EncodePointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	/// <summary>
	/// Returns the handle of the module that defines ThisModule, which ResolveFunctionPointer uses
	/// to resolve method tokens.
	/// </summary>
	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
	}

	/// <summary>
	/// Treats the pointer value as a metadata method token, resolves it in this module, and returns
	/// the native entry point of that method.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		RuntimeMethodHandle runtimeMethodHandle = GetThisModuleHandle().ResolveMethodHandle((int)(nint)methodToken);
		return (delegate*<void*>)runtimeMethodHandle.GetFunctionPointer().ToPointer();
	}
}
