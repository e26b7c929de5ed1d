/*
 * Exercises the module's load and unload path directly. That covers its initialization flags, the
 * exit-callback lists that grow and run in reverse, the global lock that registration depends on,
 * database startup and the events-table column types, and the helpers that read or write native
 * blocks at fixed offsets. Several tests change static module state, such as the exit list, the
 * lock count and the DLL-entry reason. They put it back in finally blocks or at the end so later
 * tests still see a loaded module. Native memory comes from Marshal.AllocHGlobal, and each test
 * frees its own blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using DLibCommon;
using DLibCommon.Row;
using EvtMgrs;
using Xunit;

namespace Tests
{
    public unsafe class Module1Tests
    {
        /// <summary>
        /// Exit callbacks take no arguments, so they record their order in this static list. Tests
        /// clear it before they register anything.
        /// </summary>
        private static readonly List<string> calls = new List<string>();
        private static void A() { calls.Add("A"); }
        private static void B() { calls.Add("B"); }
        private static void C() { calls.Add("C"); }

        /// <summary>A zeroed native block of the given size, freed by the test.</summary>
        private static byte* Block(int size)
        {
            // AllocHGlobal does not zero memory. The loop clears the block so every offset a
            // helper reads starts at 0 unless the test sets it.
            byte* p = (byte*)Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i++)
                p[i] = 0;
            return p;
        }

        [Fact]
        public void ModuleLoadsThenUnloadRunsTheExitListsAndALaterLoadStartsOver()
        {
            TestData.NewFolder();
            // Once the data folder is set up the module counts as fully loaded. Initialization is
            // complete and not pending, and initializing is allowed.
            Assert.True(Module1.ModuleInitialized);
            Assert.Equal(1, Module1.DefaultDomainInitialized);
            Assert.Equal(CrtImplementationDetails.Progress.State.Completed, Module1.PerAppDomainInitProgress);
            Assert.False(Module1.IsInitializationPending());
            Assert.True(Module1.IsSafeToInitialize());

            calls.Clear();
            // A goes into the app-domain exit list through the shared helper, and B goes in
            // through _atexit_m. A zero return means each was stored.
            fixed (uint* size = &Module1.__exit_list_size_app_domain)
            fixed (void*** end = &Module1.__onexitend_app_domain)
            fixed (void*** begin = &Module1.__onexitbegin_app_domain)
                Assert.Equal(0, Module1._atexit_helper(&A, size, end, begin));
            Assert.Equal(0, Module1._atexit_m(&B));
            Module1.StartupDatabase();
            Module1.RegisterExitHandler();

            // Unloading runs A, then B. It shuts the database down and clears per-process
            // initialization, which leaves initialization pending.
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal(new[] { "A", "B" }, calls);
            Assert.False(DatabaseGlobals.IsDatabaseInitialized);
            Assert.False(Module1.PerProcessInitialized);
            Assert.True(Module1.IsInitializationPending());
            // A second unload runs nothing more, because the lists were emptied by the first one.
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal(2, calls.Count);

            // After the reset flag is cleared, a new load initializes the process again. It sets
            // up a 32-unit exit list and counts one loaded domain.
            Module1.ResetExitCallbacksInvoked();
            CrtImplementationDetails.LanguageSupport support;
            Module1.ConstructLanguageSupport(&support);
            Module1.Initialize(&support);
            Module1.DestroyLanguageSupport(&support);
            Assert.True(Module1.PerProcessInitialized);
            Assert.Equal(32u, Module1.__exit_list_size_m);
            Assert.Equal(1, Module1.LoadedDomainCount);
        }

        [Fact]
        public void HandleKeepsTheMessageOfTheLoadStage()
        {
            gcroot handle;
            // A handle stores a reference to a managed object. Freeing it leaves the handle's slot
            // null.
            Module1.AllocHandle(&handle);
            Module1.SetHandleTarget(&handle, "stage");
            Assert.Equal("stage", Module1.GetHandleTarget(&handle));
            Module1.FreeHandle(&handle);
            Assert.True(*(void**)&handle == null);
        }

        [Fact]
        public void SafeToInitializeOnlyOutsideTheDllEntryPoint()
        {
            try
            {
                // While the DLL-entry reason is 1, initializing is refused. Reason 2 allows it.
                Module1.__native_dllmain_reason = 1;
                Assert.False(Module1.IsSafeToInitialize());
                Module1.__native_dllmain_reason = 2;
                Assert.True(Module1.IsSafeToInitialize());
            }
            finally
            {
                // The finally block makes sure a failed assertion cannot leave reason 1 set for
                // the other tests.
                Module1.__native_dllmain_reason = uint.MaxValue;
            }
        }

        [Fact]
        public void ExitListGrowsWhenFullAndRunsLastRegisteredFirst()
        {
            calls.Clear();
            // Running the exit callback first empties whatever earlier tests left.
            // _initatexit_app_domain then returns 1 for a new list.
            Module1._app_exit_callback();
            Assert.Equal(1, Module1._initatexit_app_domain());
            fixed (uint* size = &Module1.__exit_list_size_app_domain)
            fixed (void*** end = &Module1.__onexitend_app_domain)
            fixed (void*** begin = &Module1.__onexitbegin_app_domain)
            {
                // A null callback is rejected with -1 and nothing is stored.
                Assert.Equal(-1, Module1._atexit_helper(null, size, end, begin));
                Assert.Equal(0, Module1._atexit_helper(&A, size, end, begin));
                // The size counts 4-byte units: 32 hold 16 pointers of 8 bytes.
                for (int i = 0; i < 15; i++)
                    Module1._atexit_helper(&B, size, end, begin);
                Assert.Equal(32u, *size);
                // A plus 15 Bs fill all 16 slots. Registering C therefore doubles the size from 32
                // to 64 units before storing it.
                Assert.Equal(0, Module1._atexit_helper(&C, size, end, begin));
                Assert.Equal(64u, *size);
            }
            // Callbacks run last-registered first. C is run first, then the 15 Bs, and A is run
            // last. The list size then drops to 0.
            Module1._app_exit_callback();
            Assert.Equal(17, calls.Count);
            Assert.Equal("C", calls[0]);
            Assert.Equal("B", calls[15]);
            Assert.Equal("A", calls[16]);
            Assert.Equal(0u, Module1.__exit_list_size_app_domain);
            // The list is set up again so later tests and the module's own unload still have one.
            Module1._initatexit_app_domain();
        }

        [Fact]
        public void TheSmallFallbackGrowthCountsOnlyTheBytesItAdds()
        {
            // A full list whose doubled byte size overflows an int: the first reallocation fails
            // and the 8-byte fallback is taken.
            uint size = 0x1FFFFF00;
            // The list is completely full: end is begin plus size*4 bytes. That forces the helper
            // to grow it.
            byte* block = (byte*)Marshal.AllocHGlobal((int)(size * 4));
            // Begin and end are stored encoded, as the helper expects.
            void** begin = (void**)Module1.EncodePointer(block);
            void** end = (void**)Module1.EncodePointer(block + size * 4);
            Assert.Equal(0, Module1._atexit_helper(&A, &size, &end, &begin));
            // The helper may have moved the block, so the current begin is decoded before it is
            // freed.
            Marshal.FreeHGlobal((IntPtr)Module1.DecodePointer(begin));
            // The 8-byte fallback adds 2 units of 4 bytes, so the size goes from 0x1FFFFF00 to
            // 0x1FFFFF02.
            Assert.Equal(0x1FFFFF02u, size);
        }

        [Fact]
        public void WithoutTheGlobalLockNothingIsRegistered()
        {
            // GlobalLockCount is how many times the lock has been set up. Releasing it count-1
            // times leaves it still set up.
            int count = Module1.GlobalLockCount;
            Assert.True(Module1.LockGlobal());
            Assert.True(Module1.UnlockGlobal());
            for (int i = 1; i < count; i++)
                Module1.ReleaseGlobalLock();
            Assert.True(Module1.IsGlobalLockInitialized());
            // The last release tears the lock down. Locking, unlocking and _atexit_m then all
            // fail, and _atexit_m returns -1.
            Module1.ReleaseGlobalLock();
            try
            {
                Assert.False(Module1.IsGlobalLockInitialized());
                Assert.False(Module1.LockGlobal());
                Assert.False(Module1.UnlockGlobal());
                Assert.Equal(-1, Module1._atexit_m(&A));
            }
            finally
            {
                // Setting it up count times puts the count back to what the test found.
                for (int i = 0; i < count; i++)
                    Module1.InitializeGlobalLock();
            }
            Assert.Equal(count, Module1.GlobalLockCount);
        }

        [Fact]
        public void StartupDatabaseRecordsTheEventsColumnTypes()
        {
            TestData.NewFolder();
            // A successful startup returns 0 and records each events column's type in typeMap.
            // "systag 08" is recorded as DateTime and "keywords" as Int64.
            Assert.Equal(0, Module1.StartupDatabase());
            Assert.Equal(TypeCode.DateTime, DatabaseGlobals.typeMap["systag 08"]);
            Assert.Equal(TypeCode.Int64, DatabaseGlobals.typeMap["keywords"]);
        }

        [Fact]
        public void StartupDatabaseFailsWhenTheDatabaseDoesNotComeUp()
        {
            string folder = TestData.NewFolder();
            // Without the schema file the database does not start. StartupDatabase returns 1,
            // leaves the database uninitialized and logs the error.
            File.Delete(Path.Combine(folder, "dlib_schema.txt"));
            Assert.Equal(1, Module1.StartupDatabase());
            Assert.False(DatabaseGlobals.IsDatabaseInitialized);
            Assert.Contains("ERROR: error starting up the database", TestData.Log(folder));
        }

        [Fact]
        public void InitSchemaColumnsWritesEachColumnIndexIntoItsSlot()
        {
            TestData.NewFolder();
            List<DColumnInfo> columns = DLibConnector.DLibAPI.GetMainDBase().GetTable("events").Info.Columns;
            // The zeroed 456-byte block is passed as the extractor, and InitSchemaColumns writes
            // column indexes into fixed offsets in it.
            byte* p = Block(456);
            try
            {
                *(int*)(p + 400) = -7;
                Module1.sz = 0;
                // With an index shift of 1, sw, sv and ss come out as 2, 3 and 18. With shift 0
                // each is one lower: -1, 2 and 17.
                Module1.g_dwIndexShift = 1;
                Module1.InitSchemaColumns((VistaExtractor*)p);
                Assert.Equal(2, Module1.sw);
                Assert.Equal(3, Module1.sv);
                Assert.Equal(18, Module1.ss);
                Assert.Equal(columns.FindIndex(c => c.Name == "eventid"), *(int*)(p + 344));
                Assert.Equal(columns.FindIndex(c => c.Name == "pc_alert_level"), *(int*)(p + 384));
                // The keywords index is written as a 64-bit value, unlike the 32-bit slots.
                Assert.Equal(columns.FindIndex(c => c.Name == "keywords"), *(long*)(p + 448));
                Assert.Equal(columns.FindIndex(c => c.Name == "description_id"), *(int*)(p + 400));

                Module1.sz = 0;
                Module1.g_dwIndexShift = 0;
                Module1.InitSchemaColumns((VistaExtractor*)p);
                Assert.Equal(-1, Module1.sw);
                Assert.Equal(2, Module1.sv);
                Assert.Equal(17, Module1.ss);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)p);
            }
        }

        [Fact]
        public void InitSchemaColumnsLeavesSlotsAloneWithoutAnEventsTable()
        {
            string folder = TestData.NewFolder();
            // The schema holds only a descriptions table. With no events table there are no
            // columns to look up.
            File.WriteAllText(Path.Combine(folder, "dlib_schema.txt"), "[descriptions]\nevent id=Int32\n");
            byte* p = Block(456);
            try
            {
                *(int*)(p + 344) = -7;
                Module1.InitSchemaColumns((VistaExtractor*)p);
                // The preset -7 survives, so the slot was not written.
                Assert.Equal(-7, *(int*)(p + 344));
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)p);
            }
        }

        [Fact]
        public void SetSysTagValueWritesEachTypeIntoTheEventsRow()
        {
            TestData.NewFolder();
            Module1.StartupDatabase();
            DRow row = DLibConnector.DLibAPI.MainDBaseCreateNRows("events", 1)[0];
            // Each tag number is converted to its column's type. Tag 2 becomes an int, tag 7 turns
            // hex "0x1F" into 31, tag 9 stores "31", and tag 15 keeps the text.
            Assert.Equal(0, Module1.SetSysTagValue(null, row, 2, "4688"));
            Assert.Equal(0, Module1.SetSysTagValue(null, row, 7, "0x1F"));
            Assert.Equal(0, Module1.SetSysTagValue(null, row, 9, "31"));
            // A date tag is stored as DateTime.ToBinary bytes, so it is read back with FromBinary.
            Assert.Equal(0, Module1.SetSysTagValue(null, row, 8, "2026-12-01 10:00:00"));
            Assert.Equal(0, Module1.SetSysTagValue(null, row, 15, "SRV01"));
            DataRow values = row.ToDataRow();
            Assert.Equal(4688, (int)values.GetValue("systag 02"));
            Assert.Equal("31", values.GetValue("systag 07").ToString());
            Assert.Equal("31", values.GetValue("systag 09").ToString());
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), DateTime.FromBinary(BitConverter.ToInt64(row.GetValue("systag 08"), 0)));
            Assert.Equal("SRV01", (string)values.GetValue("systag 15"));
        }

        [Fact]
        public void SetSysTagValueFailsOnAnUnreadableDateAndSkipsWhatItCannotWrite()
        {
            string folder = TestData.NewFolder();
            Module1.StartupDatabase();
            DRow row = DLibConnector.DLibAPI.MainDBaseCreateNRows("events", 1)[0];
            // A date that cannot be parsed returns 1 and logs a parse error.
            Assert.Equal(1, Module1.SetSysTagValue(null, row, 8, "not a date"));
            Assert.Contains("Failed to parse the given information", TestData.Log(folder));
            // Tag 4, and tag 2 with non-numeric "abc", both return 0 but write no value. Only the
            // date failure is reported.
            Assert.Equal(0, Module1.SetSysTagValue(null, row, 4, "4"));
            Assert.Equal(0, Module1.SetSysTagValue(null, row, 2, "abc"));
            Assert.False(row.HasValue("systag 04"));
            Assert.False(row.HasValue("systag 02"));
            Assert.False(row.HasValue("systag 08"));
        }

        [Fact]
        public void LoadMessagesManuallySavesThePendingDescriptions()
        {
            string folder = TestData.NewFolder();
            int id;
            // The description is only pending in the shared manager. LoadMessagesManually saves
            // it, so a manager opened on the main database file finds it under the same id.
            EvtManagers.GetDescriptionsMgr().AddDescription(4688, "Pub", "6.1", 1033, 0, 0, "A process was created.", "", "", out id);
            Assert.Equal(0, Module1.LoadMessagesManually(null));
            int found;
            DescriptionsMgrEx fromFile = new DescriptionsMgrEx(new DConnectionInfo { Path = folder, Name = "main" });
            Assert.True(fromFile.DoesDescriptionExist(4688, "Pub", "6.1", 1033, 0, 0, out found));
            Assert.Equal(id, found);
        }

        [Fact]
        public void ExtractorHelpersReadTheirBlocks()
        {
            byte* p = Block(456);
            try
            {
                *(int*)(p + 32 + 4) = 1 << 9;
                Assert.NotEqual(0, Module1.IsWorkHour((VistaExtractor*)p, 1, 9));
                Assert.Equal(0, Module1.IsWorkHour((VistaExtractor*)p, 1, 10));
                Assert.Equal(0, Module1.IsWorkHour((VistaExtractor*)p, 8, 9));
                Assert.Equal(0, Module1.IsWorkHour((VistaExtractor*)p, 1, 24));
                Assert.Equal(0, Module1.IsActive((VistaExtractor*)p));
                *(int*)(p + 324) = 5;
                Assert.Equal(1, Module1.IsActive((VistaExtractor*)p));

                *(int*)(p + 172) = 0x3F;
                CWinApp* app = (CWinApp*)p;
                Assert.Equal(new[] { 1, 2, 4, 8, 16, 32 }, new[] { Module1.HasFlag1(app), Module1.HasFlag2(app), Module1.HasFlag4(app),
                    Module1.HasFlag8(app), Module1.HasFlag16(app), Module1.HasFlag32(app) });

                SourceData* source = (SourceData*)p;
                // Each resource type maps to a list at its own offset in the source block. Type 7
                // maps to offset 44.
                Assert.True((byte*)Module1.GetResourceList(source, ResourceType.pltAdapterPerformance) == p + 72);
                Assert.True((byte*)Module1.GetResourceList(source, ResourceType.pltAdapterBandwidth) == p + 16);
                Assert.True((byte*)Module1.GetResourceList(source, (ResourceType)7) == p + 44);

                // Filling the block with 0xFF makes every field that InitEventEntry clears show up
                // as 0.
                for (int i = 0; i < 456; i++)
                    p[i] = 0xFF;
                Module1.InitEventEntry((_EVENT_ENTRY*)p);
                foreach (int offset in new[] { 4, 8, 12, 16, 20, 24, 104, 108, 192 })
                    Assert.Equal(0, *(int*)(p + offset));
                Assert.Equal(0L, *(long*)(p + 80));
                Assert.Equal(0L, *(long*)(p + 88));
                Assert.Equal(-1, *(int*)p);
                // Initializing the time stamp clears the int at offset 12.
                Module1.InitTimeStamp((STimeStamp*)p);
                Assert.Equal(0, *(int*)(p + 12));
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)p);
            }
        }

        [Fact]
        public void ValueHelpersComputeTheirResults()
        {
            // HashKey returns 0 for an empty key.
            fixed (char* key = "AB")
                Assert.Equal(2211u, Module1.HashKey(null, (ushort*)key));
            fixed (char* key = "")
                Assert.Equal(0u, Module1.HashKey(null, (ushort*)key));
            // IntegerPower raises to a whole power: 3^5 = 243, and a negative exponent gives the
            // reciprocal, 2^-3 = 0.125. pow with exponent 0 gives 1.
            Assert.Equal(243.0, Module1.IntegerPower(3, 5));
            Assert.Equal(0.125, Module1.IntegerPower(2, -3));
            Assert.Equal(1.0, Module1.pow(7.5, 0));

            Guid guid = Guid.NewGuid();
            byte[] bytes = guid.ToByteArray();
            // Passing the bytes from Guid.ToByteArray gives back the same Guid.
            fixed (byte* g = bytes)
                Assert.Equal(guid, Module1.ToGuid((_GUID*)g));
            Assert.False(string.IsNullOrEmpty(Module1.GetErrorMessageFromCode(2u)));
        }

        [Fact]
        public void ListReadersFollowTheNodes()
        {
            // The list block holds its head node pointer at offset 4 and its count at offset 12.
            // Each node starts with its next pointer and holds its value at offset 8.
            byte* list = Block(28);
            byte* first = Block(16);
            byte* second = Block(16);
            try
            {
                *(byte**)first = second;
                *(byte**)(list + 4) = first;
                *(int*)(list + 12) = 2;
                Assert.Equal(2, Module1.GetStringListCount((CStringList*)list));
                Assert.True((byte*)Module1.GetStringListHead((CStringList*)list) == first + 8);
                Assert.True((byte*)Module1.GetPtrListHead((CPtrList*)list) == first + 8);

                __POSITION* position = Module1.GetStringListHeadPosition((CStringList*)list);
                // Reading the head returns the head node's value and moves the position on to the
                // next node.
                Assert.True((byte*)Module1.GetNextString((CStringList*)list, &position) == first + 8);
                Assert.True((byte*)position == second);
                position = Module1.GetPtrListHeadPosition((CPtrList*)list);
                Module1.GetNextPtr((CPtrList*)list, &position);
                // The second node's next pointer is zero from Block, so reading past it sets the
                // position to null.
                Assert.True((byte*)Module1.GetNextPtr((CPtrList*)list, &position) == second + 8);
                Assert.True(position == null);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)list);
                Marshal.FreeHGlobal((IntPtr)first);
                Marshal.FreeHGlobal((IntPtr)second);
            }
        }
    }
}
