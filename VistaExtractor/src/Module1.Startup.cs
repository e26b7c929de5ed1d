using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DLibCommon;
using DLibCommon.Interfaces;

/// <summary>
/// The other half of the module: the events-table column numbers, the exit-callback lists, the
/// global lock and the load, unload and teardown stages.
/// </summary>
internal unsafe partial class Module1
{
	// Column numbers shared by every extractor, assigned once by InitSchemaColumns.
	internal static int sg, sh, si, sj, sk, sl, sm, sn, so, sp, sq, sr, ss, su, sv, sw, sx, sy, sz;

	// 1 when the events table carries one extra column before the shared ones.
	internal static uint g_dwIndexShift;

	// Done flags of the per-process stage, the native stage and the C runtime start.
	internal static bool PerProcessInitialized, NativeInitialized, CRuntimeStartedByModule;

	// Number of domains in which the module is loaded.
	internal static int LoadedDomainCount;

	// The process exit list: its size in 4-byte units and its encoded begin and end.
	internal static uint __exit_list_size_m;
	internal static void** __onexitbegin_m;
	internal static void** __onexitend_m;

	// uint.MaxValue: not running inside the native DLL entry point.
	internal static uint __native_dllmain_reason = uint.MaxValue;
	internal static uint __native_vcclrit_reason = uint.MaxValue;

	internal static __enative_startup_state __native_startup_state;

	/// <summary>
	/// What the C++/CLI module initializer does: the first use of the module runs its load
	/// sequence.
	/// </summary>
	static Module1()
	{
		CrtImplementationDetails.LanguageSupport languageSupport;
		ConstructLanguageSupport(&languageSupport);
		try
		{
			Initialize(&languageSupport);
		}
		finally
		{
			DestroyLanguageSupport(&languageSupport);
		}
	}

	internal static void SetGlobalLockObject(object value)
	{
		GlobalLockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	internal static object GetGlobalLockObject()
	{
		ValueType handle = GetGlobalLockHandle();
		return handle == null ? null : ((GCHandle)handle).Target;
	}

	internal static void FreeGlobalLockObject()
	{
		ValueType handle = GetGlobalLockHandle();
		if (handle != null)
		{
			((GCHandle)handle).Free();
			GlobalLockHandle = null;
		}
	}

	internal static int _atexit_m(delegate*<void> func)
	{
		fixed (uint* size = &__exit_list_size_m)
		fixed (void*** end = &__onexitend_m)
		fixed (void*** begin = &__onexitbegin_m)
		{
			return _atexit_helper(func, size, end, begin);
		}
	}

	internal static void _exit_callback()
	{
		RunExitList(ref __exit_list_size_m, ref __onexitbegin_m, ref __onexitend_m);
	}

	internal static void _app_exit_callback()
	{
		RunExitList(ref __exit_list_size_app_domain, ref __onexitbegin_app_domain, ref __onexitend_app_domain);
	}

	/// <summary>Runs a list's callbacks, last registered first, then frees the list.</summary>
	private static void RunExitList(ref uint size, ref void** encodedBegin, ref void** encodedEnd)
	{
		if (size == 0)
		{
			return;
		}
		void** begin = (void**)DecodePointer(encodedBegin);
		void** end = (void**)DecodePointer(encodedEnd);
		while (end > begin)
		{
			end--;
			((delegate*<void>)*end)();
		}
		Marshal.FreeHGlobal(new IntPtr(begin));
		encodedBegin = null;
		encodedEnd = null;
		size = 0;
	}

	/// <summary>The load sequence of one domain.</summary>
	internal static void RunLoadSequence(CrtImplementationDetails.LanguageSupport* p)
	{
		_initatexit_app_domain();
		VtablesInitProgress = CrtImplementationDetails.Progress.State.Completed;
		if (IsPerProcessStageRequired() && !PerProcessInitialized)
		{
			InitializeDefaultAppDomain(p);
		}
		RegisterUnloadHandler(p);
		PerAppDomainInitProgress = CrtImplementationDetails.Progress.State.Completed;
		ModuleInitialized = true;
	}

	/// <summary>The per-process stage, run once: the process exit list.</summary>
	internal static void InitializePerProcess()
	{
		PerProcessInitProgress = CrtImplementationDetails.Progress.State.Started;
		_initatexit_m();
		DefaultDomainInitialized = 1;
		PerProcessInitialized = true;
		PerProcessInitProgress = CrtImplementationDetails.Progress.State.Completed;
	}

	/// <summary>Process teardown, when the last domain goes.</summary>
	internal static void TearDownProcess()
	{
		ExitCallback(null);
	}

	/// <summary>The module keeps a process exit list, so it has a per-process stage.</summary>
	internal static bool IsPerProcessStageRequired()
	{
		return true;
	}

	/// <summary>No native initializer of the module runs in this build, so no native stage is required.</summary>
	internal static bool IsNativeStageRequired()
	{
		return false;
	}

	/// <summary>The exit handler of the module: it releases the database globals.</summary>
	internal static void ReleaseDatabaseAtExit()
	{
		DatabaseGlobals.ReleaseDatabaseGlobals();
	}

	// Destructors: the extractor, the event entry and the machine data hold nothing that the code
	// shows; the source data holds its three string lists.
	internal static void DestroyVistaExtractor(VistaExtractor* p)
	{
	}

	internal static void DestroyEventEntry(_EVENT_ENTRY* p)
	{
	}

	internal static void DestroySourceData(SourceData* p)
	{
		StringListDestroy(GetResourceList(p, ResourceType.pltAdapterPerformance));
		StringListDestroy(GetResourceList(p, ResourceType.pltAdapterBandwidth));
		StringListDestroy((CStringList*)((nint)p + 44L));
	}

	internal static void DestroyMachineData(MachineData* p)
	{
	}
}

/// <summary>The column types of the main database's events table.</summary>
internal static class DatabaseGlobals
{
	internal static Dictionary<string, TypeCode> typeMap = new Dictionary<string, TypeCode>();

	internal static bool IsDatabaseInitialized;

	internal static void InitDatabaseGlobals()
	{
		try
		{
			IDTable events = DLibConnector.DLibAPI.GetMainDBase().GetTable("events");
			foreach (DColumnInfo column in events.Info.Columns)
			{
				typeMap[column.Name] = column.Type;
			}
			IsDatabaseInitialized = true;
		}
		catch (Exception ex)
		{
			LANDETROLog.LogException(ex);
		}
	}

	internal static void ReleaseDatabaseGlobals()
	{
		typeMap.Clear();
		IsDatabaseInitialized = false;
	}
}
