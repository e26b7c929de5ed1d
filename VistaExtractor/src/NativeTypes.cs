/*
 * Gives unsafe code fieldless value types of fixed byte sizes, so that pointers to them can be
 * taken, offset and stepped with no field layout at all. It also holds placeholder enums and the
 * C++/CLI support types. ModuleUninitializer is the one type here with behaviour: its single
 * per-domain instance hooks DomainUnload and ProcessExit, gathers handlers under a lock, and runs
 * them newest first on either event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// The native types of the module's MFC/ATL/Win32 half, which is not in this build. Module1 only
// passes them by pointer or reads them at fixed offsets, so each is an opaque block as large as
// the offsets that Module1 touches (32-bit layouts, as the offsets show).

[StructLayout(LayoutKind.Sequential, Size = 456)] internal struct VistaExtractor { }
/// <summary>
/// Size sets what sizeof and pointer arithmetic see: with no fields the struct is exactly Size
/// bytes, so incrementing an _EVENT_ENTRY* moves 196 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 196)] internal struct _EVENT_ENTRY { }
/// <summary>
/// Module1.DestroySourceData reads a CStringList, which is 28 bytes, at byte offset 44 of a
/// SourceData; it ends at byte 72, inside these 100 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 100)] internal struct SourceData { }
/// <summary>
/// Size 1 is the least a struct can take; in Module1 a MachineData* reaches only
/// DestroyMachineData, whose body is empty.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct MachineData { }
[StructLayout(LayoutKind.Sequential, Size = 32)] internal struct Cache2 { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct STimeStamp { }
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct PostDllMain { }
[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct PostRawDllMain { }
[StructLayout(LayoutKind.Sequential, Size = 176)] internal struct CWinApp { }
[StructLayout(LayoutKind.Sequential, Size = 176)] internal struct CVstExtractorApp { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CObject { }
[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct CDumpContext { }
[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct CArchive { }

[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct CStringList
{
    /// <summary>
    /// A nested type adds no field, so CStringList stays 28 bytes whatever CNode's size is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct CNode { }
}

[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct CPtrList
{
    [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct CNode { }
}

[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct CMapStringToPtr { }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct CMapStringToString { }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct CMapPtrToPtr { }
[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct __POSITION { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HKEY__ { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HINSTANCE__ { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct SC_HANDLE__ { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _GUID { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct _FILETIME { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _SYSTEMTIME { }
[StructLayout(LayoutKind.Sequential, Size = 36)] internal struct tm { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct tagVARIANT { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _EVT_VARIANT { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct _RTL_CRITICAL_SECTION { }
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct _SECURITY_ATTRIBUTES { }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct _SERVICE_STATUS { }
/// <summary>
/// 592 = 44 bytes of attributes, times and sizes, plus 260 UTF-16 characters of file name (520
/// bytes), plus 14 characters of short name (28 bytes).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 592)] internal struct _WIN32_FIND_DATAW { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct _EXCEPTION_POINTERS { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct IUnknown { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct IADs { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct IMonitorDataManager { }

/// <summary>The slot of a GC handle that holds the message of the current load stage.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct gcroot { }

/// <summary>
/// With no explicit values, pltAdapterPerformance is 0 and pltAdapterBandwidth is 1;
/// DestroySourceData passes both to GetResourceList.
/// </summary>
internal enum ResourceType { pltAdapterPerformance, pltAdapterBandwidth }
/// <summary>
/// An enum with no members can still hold any int; a field of it, such as
/// Module1.__native_startup_state, starts at 0.
/// </summary>
internal enum __enative_startup_state { }
internal enum _SID_NAME_USE { }
internal enum _EVT_PUBLISHER_METADATA_PROPERTY_ID { }
internal enum _EVT_EVENT_METADATA_PROPERTY_ID { }
internal enum _EVT_CHANNEL_CONFIG_PROPERTY_ID { }
internal enum _EVT_LOG_PROPERTY_ID { }
internal enum _EVT_LOGIN_CLASS { }

namespace ATL
{
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CStringT { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CSimpleStringT { }
    /// <summary>
    /// The unmanaged constraint keeps CComPtr&lt;T&gt; an unmanaged type for unmanaged arguments
    /// such as IUnknown, so pointers to it can be taken.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CComPtr<T> where T : unmanaged { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct IAtlStringMgr { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CComBSTR { }
}

// The C++/CLI runtime support that a mixed-mode module carries.
namespace CrtImplementationDetails
{
    internal static class Progress
    {
        internal enum State { NotStarted, Started, Completed }
    }

    /// <summary>
    /// Holding only the unmanaged gcroot keeps this struct unmanaged, which lets Module1's static
    /// constructor take &amp;languageSupport of a local.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LanguageSupport
    {
        internal gcroot handle;
    }

    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        internal readonly Exception NestedException;

        internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }
    }

    /// <summary>Runs the registered handlers, last registered first, when the domain unloads or the process exits.</summary>
    internal class ModuleUninitializer
    {
        /// <summary>
        /// Static fields are per application domain, so each domain builds one instance, and its
        /// constructor subscribes to that domain's events once.
        /// </summary>
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        private readonly List<EventHandler> handlers = new List<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.DomainUnload += Uninitialize;
            AppDomain.CurrentDomain.ProcessExit += Uninitialize;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (handlers)
            {
                handlers.Add(handler);
            }
        }

        private void Uninitialize(object source, EventArgs arguments)
        {
            EventHandler[] toRun;
            // The snapshot is taken under the lock and run outside it, so a handler added during a
            // run is not called until a later event.
            lock (handlers)
            {
                toRun = handlers.ToArray();
            }
            // Newest first: handlers added as A, B, C run as C, B, A. An exception from one
            // handler skips those added before it, since the loop has no catch.
            for (int i = toRun.Length - 1; i >= 0; i--)
                toRun[i](source, arguments);
        }
    }

    internal class ThisModule { }
}
