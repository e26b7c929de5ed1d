/*
 * Covers the description layer. Shared managers, the description cache, cache merging, and the
 * helpers that fill a description's placeholders or strip a domain from a user name. Most tests
 * start with TestData.NewFolder so they get a fresh main database. Rows then go in either through
 * a DescriptionsMgrEx or straight into the "descriptions" table. Results are read back through a
 * new manager, a manager opened on the folder's "main" database, or the table itself. That shows
 * what a manager keeps in memory and what it writes out.
 */
using System.Collections.Generic;
using System.IO;
using DLibCommon;
using DLibCommon.Interfaces;
using DLibCommon.Row;
using DLibConnector;
using EvtMgrs;
using Xunit;

namespace Tests
{
    public class DescriptionTests
    {
        /// <summary>
        /// Inserts count rows into the main "descriptions" table. Their description ids run from
        /// first to first+count-1 and their text is "text " plus that id. Event id, OS version and
        /// flags are the same in every row, so only the id and text tell rows apart.
        /// </summary>
        private static void AddRows(int first, int count)
        {
            List<DRow> rows = DLibAPI.MainDBaseCreateNRows("descriptions", count);
            for (int i = 0; i < count; i++)
            {
                rows[i].SetValue("event id", ByteConverter.ToByteArray(1));
                rows[i].SetValue("os version", ByteConverter.ToByteArray("6.1"));
                rows[i].SetValue("flags", ByteConverter.ToByteArray(0));
                // The ids must not overlap between calls, because the cache test reads entries
                // back by this id.
                rows[i].SetValue("description id", ByteConverter.ToByteArray(first + i));
                rows[i].SetValue("description", ByteConverter.ToByteArray("text " + (first + i)));
            }
            DLibAPI.GetMainDBase().GetTable("descriptions").Insert(rows);
        }

        [Fact]
        public void ManagersAreCreatedOnceAndADatabaseChangeReloadsTheDescriptionCache()
        {
            TestData.NewFolder();
            // Each getter returns one shared instance until something replaces it. Assert.Same
            // checks reference identity, not equality.
            Assert.Same(EvtManagers.GetExtTagsMgr(), EvtManagers.GetExtTagsMgr());
            Assert.Same(EvtManagers.GetAdminUsersMgr(), EvtManagers.GetAdminUsersMgr());
            Assert.Same(EvtManagers.GetProcessMgr(), EvtManagers.GetProcessMgr());
            Assert.Same(EvtManagers.GetConnectionsMgr(), EvtManagers.GetConnectionsMgr());
            DescriptionsMgrEx first = EvtManagers.GetDescriptionsMgr();
            Assert.Same(first, EvtManagers.GetDescriptionsMgr());
            // A database change drops the cached descriptions manager, so the next call builds a
            // new one.
            EvtManagers.OnDatabaseChanged();
            DescriptionsMgrEx second = EvtManagers.GetDescriptionsMgr();
            Assert.NotSame(first, second);

            // A new folder plus a call to GetMainDBase also yields a new manager. Its DatabaseID
            // is the main.xml path inside that folder.
            string folder = TestData.NewFolder();
            DLibAPI.GetMainDBase();
            DescriptionsMgrEx third = EvtManagers.GetDescriptionsMgr();
            Assert.NotSame(second, third);
            Assert.Equal(Path.Combine(folder, "main.xml"), third.DatabaseID);
        }

        [Fact]
        public void DescriptionsAddedAndSynchronizedAreReadBackWithTheirIds()
        {
            string folder = TestData.NewFolder();
            DescriptionsMgrEx mgr = new DescriptionsMgrEx();
            IDTable table = DLibAPI.GetMainDBase().GetTable("descriptions");
            // The table must carry these columns before descriptions are added, since the manager
            // stores descriptions under them.
            Assert.True(table.Info.HasCol("publisher name") && table.Info.HasCol("language id") && table.Info.HasCol("description version"));

            int id, again, found;
            // The first add of a key returns true. A second add with the same event id, publisher,
            // OS version, language and two numbers returns false and gives back the first id, even
            // when the texts differ.
            Assert.True(mgr.AddDescription(4688, "Pub", "6.1", 1033, 0, 0, "A process was created.", "<EventData/>", "hash", out id));
            Assert.False(mgr.AddDescription(4688, "Pub", "6.1", 1033, 0, 0, "Other text", "", "", out again));
            Assert.Equal(id, again);
            // An empty publisher makes a different key, so this add succeeds and gets its own id.
            Assert.True(mgr.AddDescription(4688, "", "6.1", 1033, 0, 0, "", "", "", out int second));
            Assert.True(mgr.DoesDescriptionExist(4688, "Pub", "6.1", 1033, 0, 0, out found));
            Assert.Equal(id, found);
            // A key that is not stored makes the lookup return false and set the id to -1.
            Assert.False(mgr.DoesDescriptionExist(4688, "Pub", "6.1", 1033, 0, 1, out found));
            Assert.Equal(-1, found);

            // Synchronizing writes the pending descriptions to the table. After that, any manager
            // that loads from the same database can find them.
            Assert.True(mgr.SynchronizeDescriptions());
            string query = DLibAPI.TableAddQuery(table, null, null, out int n, out string d,
                DLibCommon.Query.EvaluationPolicy.None, DLibCommon.Query.QueryCompileMode.None);
            table.RunQuery(query, true);
            DRow saved = DLibAPI.TableGetRows(table, 1, 1, query)[0];
            // The row read back has no publisher name, description or template value.
            Assert.False(saved.HasValue("publisher name") || saved.HasValue("description") || saved.HasValue("template"));

            Assert.True(new DescriptionsMgrEx().DoesDescriptionExist(4688, "Pub", "6.1", 1033, 0, 0, out found));
            Assert.Equal(id, found);
            // A manager opened by connection info on the folder's "main" database sees the same
            // saved rows as the default one.
            DescriptionsMgrEx fromFile = new DescriptionsMgrEx(new DConnectionInfo { Path = folder, Name = "main" });
            Assert.True(fromFile.DoesDescriptionExist(4688, "", "6.1", 1033, 0, 0, out found));
            Assert.Equal(second, found);
        }

        [Fact]
        public void MergeAddsTheOtherCacheAndMapsItsIds()
        {
            TestData.NewFolder();
            DescriptionsMgrEx destination = new DescriptionsMgrEx();
            // The 4634 description exists in both managers, but each manager gives it its own id.
            // Merging should map the source id onto the destination id.
            destination.AddDescription(4634, "Pub", "6.1", 1033, 0, 0, "An account was logged off.", "", "", out int sharedId);
            // The source lives in a separate "other" database in the data folder, so the merge
            // crosses databases.
            DConnectionInfo other = new DConnectionInfo { Path = selmcrmi.Config.DataFolder, Name = "other" };
            DescriptionsMgrEx source = new DescriptionsMgrEx(other);
            source.AddDescription(4624, "Pub", "6.1", 1033, 1, 0, "An account was logged on.", "", "", out int sourceId);
            source.AddDescription(4634, "Pub", "6.1", 1033, 0, 0, "An account was logged off.", "", "", out int sourceSharedId);

            Dictionary<int, int> mapping;
            Assert.True(destination.MergeWith(source, out mapping));
            Assert.Equal(sharedId, mapping[sourceSharedId]);
            // The source's unsaved descriptions are saved in its own database.
            Assert.True(new DescriptionsMgrEx(other).DoesDescriptionExist(4624, "Pub", "6.1", 1033, 0, 1, out int found));
            Assert.Equal(sourceId, found);
            // The description that only the source had is now also in the destination. It is
            // stored there under the id the mapping gives for the source id.
            Assert.True(new DescriptionsMgrEx().DoesDescriptionExist(4624, "Pub", "6.1", 1033, 0, 1, out found));
            Assert.Equal(mapping[sourceId], found);
        }

        [Fact]
        public void ADatabaseThatCannotBeOpenedOrReadMakesTheConstructorThrow()
        {
            TestData.NewFolder();
            // A folder that cannot be opened makes the constructor throw.
            Assert.ThrowsAny<System.Exception>(() => new DescriptionsMgrEx(new DConnectionInfo { Path = "/nonexistent/folder", Name = "x" }));
            // A row with only an event id set is also enough to make the default constructor throw
            // while it reads the table.
            List<DRow> rows = DLibAPI.MainDBaseCreateNRows("descriptions", 1);
            rows[0].SetValue("event id", ByteConverter.ToByteArray(1));
            DLibAPI.GetMainDBase().GetTable("descriptions").Insert(rows);
            Assert.ThrowsAny<System.Exception>(() => new DescriptionsMgrEx());
        }

        [Fact]
        public void UpdateDescriptionCacheFetchesInChunksAndThenOnlyTheNewRows()
        {
            TestData.NewFolder();
            // 1,500 rows go in first, so the first update has to load a large table.
            AddRows(0, 1500);
            IDTable table = DLibAPI.GetMainDBase().GetTable("descriptions");
            Dictionary<int, DescriptionsHelper.DescriptionInfo> cache = new Dictionary<int, DescriptionsHelper.DescriptionInfo>();
            long count = 0;
            // Count holds how many table rows the cache has already read. It starts at 0 here and
            // ends at 1500.
            DescriptionsHelper.UpdateDescriptionCache(ref cache, table, ref count);
            Assert.Equal(1500, count);
            Assert.Equal(1500, cache.Count);

            AddRows(1500, 3);
            // Removing entry 0 shows the next update reads only rows past count. Afterwards count
            // is 1503, but the cache holds 1502 entries because entry 0 is not reloaded.
            cache.Remove(0);
            DescriptionsHelper.UpdateDescriptionCache(ref cache, table, ref count);
            Assert.Equal(1503, count);
            Assert.Equal(1502, cache.Count);
            // Entries are keyed by description id and carry the text and OS version of their row.
            Assert.Equal("text 1502", cache[1502].Description);
            Assert.Equal("6.1", cache[1502].OSVersion);
        }

        [Fact]
        public void FormatDescriptionFillsFieldsThenExtendedTagColumns()
        {
            TestData.NewFolder();
            DRow row = DLibAPI.MainDBaseCreateNRows("events", 1)[0];
            row.SetValue("event id", ByteConverter.ToByteArray(4688));
            row.SetValue("name", ByteConverter.ToByteArray("Microsoft-Windows-Security-Auditing"));
            row.SetValue("version", ByteConverter.ToByteArray(0));
            row.SetValue("field 00", ByteConverter.ToByteArray("S-1-5-18"));
            row.SetValue("field 09", ByteConverter.ToByteArray("ten"));
            row.SetValue("subjectusername", ByteConverter.ToByteArray("jsmith"));
            row.SetValue("newprocessid", ByteConverter.ToByteArray(420L));
            row.SetValue("newprocessid str", ByteConverter.ToByteArray("0x1a4"));
            row.SetValue("tokenelevationtype", ByteConverter.ToByteArray(2));

            // "%10" resolves to field 09, not to %1 followed by "0". %2 and %7 come from the
            // subjectusername and tokenelevationtype columns. %5 takes the string form of
            // newprocessid ("0x1a4") over its number. %3 and %8 have no value and become empty.
            // "\r\r\n" collapses to "\r\n".
            string text = DescriptionsHelper.FormatDescription("%1 %10 %2 %5 %7 [%3] [%8]\r\r\n", "6.1", row.ToDataRow());
            Assert.Equal("S-1-5-18 ten jsmith 0x1a4 2 [] []\r\n", text);
        }

        [Fact]
        public void RemoveDomainNameLeavesTheBareUser()
        {
            Assert.Equal("user", DescriptionsUtils.RemoveDomainName("DOM", "dom\\user"));
            Assert.Equal("user", DescriptionsUtils.RemoveDomainName("DOM", "user@DOM"));
            Assert.Equal("user", DescriptionsUtils.RemoveDomainName("DOM", "user"));
        }
    }
}
