/*
 * xUnit tests for the dashboard cache. GraphicsCacheMgr buffers events and writes them as rows
 * grouped by hour and key into SQLite tables. The tests read those rows back through
 * TestData.Dashboard as pipe-joined column values. A subclass makes the protected maintenance
 * methods callable, so most tests flush when they choose; rows written in the background are
 * polled for instead. The tests cover grouping and record counts, keeping buffers after a failed
 * write, computer-group lookup and refresh, which events each rule keeps, anonymisation, the
 * one-week purge, the NSM maintenance thread and scanner findings passed through LANguardMgr.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using EvtMgrs;
using Mono.Data.Sqlite;
using SqliteCacheRepositories.Data;
using SqliteCacheRepositories.Model;
using Xunit;

namespace Tests
{
    public class DashboardTests
    {
        /// <summary>Flushes its buffers on demand, each flush on its own when a write may throw.</summary>
        private class FlushingCacheMgr : GraphicsCacheMgr
        {
            /// <summary>
            /// An exception from one maintenance call stops the calls after it, which is why
            /// FlushEach runs them separately.
            /// </summary>
            public void Flush()
            {
                MaintainCriticalEventsCaches();
                MaintainLogonsCaches();
                MaintainNetFilteringCaches();
                MaintainServicesCaches();
            }

            public void FlushEach()
            {
                // Each of the four is expected to throw on its own while the dashboard file is not
                // a database.
                foreach (Action flush in new Action[] { MaintainCriticalEventsCaches, MaintainLogonsCaches, MaintainNetFilteringCaches, MaintainServicesCaches })
                    Assert.ThrowsAny<Exception>(flush);
            }

            public string Group(string computer, bool refresh)
            {
                // Setting lastCRMICheck far in the past forces the next lookup to read the
                // computer groups again. Without it, the test expects the group read earlier to be
                // kept.
                if (refresh)
                    lastCRMICheck = new DateTime(1980, 1, 1);
                return GetComputerGroupForComputer(computer);
            }
        }

        /// <summary>
        /// Adds one event to each of the four buffers, each landing in one row per table.
        /// </summary>
        private static void AddOneOfEach(GraphicsCacheMgr mgr)
        {
            mgr.AddImportantEvent(0, hour, "SRV01", "Rule", "events", 3);
            mgr.AddLogonEvent(4624, hour, "SRV01", true, Logon("jsmith", "CORP"));
            mgr.AddNetworkEvent(5156, hour, "SRV01", "CORP\\jsmith", new List<string> { "", "app.exe", "Inbound", "10.0.0.1", "", "10.0.0.2", "445", "6" });
            mgr.AddServiceEvent(7036, hour, "SRV01", new List<string> { "Spooler", "running" });
        }

        /// <summary>
        /// The current hour on a whole hour, so events at hour plus a few minutes share one hourly
        /// row.
        /// </summary>
        private static readonly DateTime hour = DateTime.Today.AddHours(DateTime.Now.Hour);

        private static List<string> Logon(string user, string domain)
        {
            // Puts the user and domain at positions 0 and 1 and again at 5 and 6, where the logon
            // rules read them.
            return new List<string> { user, domain, "", "", "", user, domain };
        }

        /// <summary>
        /// Polls every 200 ms, up to 100 times (about 20 seconds), until the query returns count
        /// rows. It returns the last result even if the count was never reached, so the caller's
        /// assert reports the shortfall.
        /// </summary>
        private static List<string> WaitForRows(string folder, string sql, int count, string file = "dashboard.db")
        {
            List<string> rows = new List<string>();
            for (int i = 0; i < 100 && rows.Count != count; i++)
            {
                Thread.Sleep(200);
                rows = TestData.Dashboard(folder, sql, file);
            }
            return rows;
        }

        [Fact]
        public void EventsAreBufferedPerHourAndWrittenAsGroupedRows()
        {
            string folder = TestData.NewFolder();
            FlushingCacheMgr mgr = new FlushingCacheMgr();
            // The two SRV01 events fall at minutes 1 and 2 of the same hour and merge into one row
            // with RECORDS 2. RECORDS counts calls, not the 3 passed in.
            mgr.AddImportantEvent(0, hour.AddMinutes(1), "SRV01", "Rule", "events", 3);
            mgr.AddImportantEvent(0, hour.AddMinutes(2), "SRV01", "Rule", "events", 3);
            mgr.AddImportantEvent(0, hour, "srv02.corp.local", "Rule", "events", 3);
            mgr.AddImportantEvent(0, hour, "10.0.0.5", "Rule", "events", 3);
            mgr.AddLogonEvent(4624, hour, "SRV01", true, Logon("jsmith", "CORP"));
            mgr.AddNetworkEvent(5156, hour, "SRV01", "CORP\\jsmith", new List<string> { "", "app.exe", "Inbound", "10.0.0.1", "", "10.0.0.2", "445", "6" });
            mgr.AddServiceEvent(7036, hour, "SRV01", new List<string> { "Spooler", "running" });
            mgr.Flush();

            Assert.Equal(new[] { "10.0.0.5||1", "SRV01|Servers|2", "srv02||1" },
                TestData.Dashboard(folder, "SELECT COMPUTER, COMPUTER_GROUP, RECORDS FROM CriticalEvents ORDER BY COMPUTER"));
            Assert.Equal(new[] { "CORP\\jsmith|1|1|1" }, TestData.Dashboard(folder, "SELECT USERNAME, IN_WORK_HOURS, SUCCEEDED, RECORDS FROM Logons"));
            // The list gives the application at position 1, the direction at 2, the source at 3,
            // the destination at 5, the port at 6 and the protocol at 7. Inbound is stored as
            // DIRECTION 0.
            Assert.Equal(new[] { "app.exe|0|10.0.0.1|10.0.0.2|445|6|CORP\\jsmith" },
                TestData.Dashboard(folder, "SELECT APPLICATION_NAME, DIRECTION, SOURCE_ADDRESS, DESTINATION_ADDRESS, PORT, PROTOCOL, USERNAME FROM NetFilterings"));
            // 7036 with running is stored as FLAG 1.
            Assert.Equal(new[] { "Spooler|1|1" }, TestData.Dashboard(folder, "SELECT SERVICE_NAME, FLAG, RECORDS FROM TopServices"));

            mgr.AddImportantEvent(0, hour.AddMinutes(3), "SRV01", "Rule", "events", 3);
            mgr.Flush();
            // The second flush adds to the row already in the file: 2 from before plus 1 gives 3.
            Assert.Equal(new[] { "3" }, TestData.Dashboard(folder, "SELECT RECORDS FROM CriticalEvents WHERE COMPUTER = 'SRV01'"));
        }

        [Fact]
        public void AFailedWriteKeepsTheBufferForTheNextFlush()
        {
            string folder = TestData.NewFolder();
            FlushingCacheMgr mgr = new FlushingCacheMgr();
            mgr.Flush();
            string db = Path.Combine(folder, "OperationalDashboard", "dashboard.db");
            // Overwrites the dashboard file, so every write in FlushEach fails.
            File.WriteAllText(db, "not a database");
            AddOneOfEach(mgr);
            mgr.FlushEach();
            AddOneOfEach(mgr);
            File.Delete(db);
            mgr.Flush();
            // Each table shows RECORDS 2 once the file is deleted and rewritten: one event kept
            // from the failed flush plus one added after it.
            foreach (string table in new[] { "CriticalEvents", "Logons", "NetFilterings", "TopServices" })
                Assert.Equal(new[] { "2" }, TestData.Dashboard(folder, "SELECT RECORDS FROM " + table));
        }

        [Fact]
        public void ComputerGroupsAreLookedUpThenRefreshed()
        {
            string folder = TestData.NewFolder();
            FlushingCacheMgr mgr = new FlushingCacheMgr();
            Assert.Equal("Servers", mgr.Group("SRV01", true));
            string computers = Path.Combine(folder, "computers.dat");
            // SRV01 is moved from group 1 to group 2 in computers.dat. Without a refresh the old
            // Servers is still returned, for srv01 in lower case as well.
            File.WriteAllText(computers, File.ReadAllText(computers).Replace("computer|SRV01|1|", "computer|SRV01|2|"));
            Assert.Equal("Servers", mgr.Group("srv01", false));
            Assert.Equal("Workstations", mgr.Group("WS01", true));
            // The refresh was forced by looking up WS01, yet SRV01 now reads Workstations, so the
            // test expects the refresh to reload every computer, not just the one asked for.
            Assert.Equal("Workstations", mgr.Group("SRV01", false));
        }

        [Fact]
        public void LogonNetworkAndServiceRulesDecideWhatIsKept()
        {
            string folder = TestData.NewFolder();
            FlushingCacheMgr mgr = new FlushingCacheMgr();
            mgr.AddLogonEvent(538, hour, "SRV01", false, Logon("a", "D"));
            mgr.AddLogonEvent(530, hour, "SRV01", false, Logon("b", "D"));
            mgr.AddLogonEvent(4625, hour, "SRV01", false, Logon("c", ""));
            mgr.AddLogonEvent(4634, hour, "SRV01", false, Logon("d", "D"));
            mgr.AddNetworkEvent(5157, hour, "SRV01", "u", new List<string> { "", "app.exe", "Inbound", "", "", "", "1", "6" });
            mgr.AddNetworkEvent(5156, hour, "SRV01", "u", new List<string> { "", "app.exe", "outbound", "", "", "", "port", "6" });
            foreach (int id in new[] { 7000, 7031, 7022, 7040 })
                mgr.AddServiceEvent(id, hour, "SRV01", new List<string> { "svc" + id, "" });
            mgr.AddServiceEvent(7036, hour, "SRV01", new List<string> { "Spooler", "stopped" });
            mgr.Flush();

            Assert.Equal(new[] { "D\\b|0", "c|0" }, TestData.Dashboard(folder, "SELECT USERNAME, SUCCEEDED FROM Logons ORDER BY USERNAME"));
            // The single row comes from the 5156 event: outbound in lower case gives DIRECTION 1
            // and the non-numeric port gives 0. The 5157 event leaves no row.
            Assert.Equal(new[] { "1|0" }, TestData.Dashboard(folder, "SELECT DIRECTION, PORT FROM NetFilterings"));
            // The flags expected are 7000 = 2, 7031 = 4 and 7022 = 5, and 7036 with stopped gives
            // 3. The 7040 event shows up as a row with an empty name and flag 0.
            Assert.Equal(new[] { "|0", "Spooler|3", "svc7000|2", "svc7022|5", "svc7031|4" },
                TestData.Dashboard(folder, "SELECT SERVICE_NAME, FLAG FROM TopServices ORDER BY SERVICE_NAME"));
        }

        [Fact]
        public void NothingIsCachedWhileAnonymisationIsOn()
        {
            string folder = TestData.NewFolder();
            TestData.SetSetting(folder, "AnonymizeData", "true");
            FlushingCacheMgr mgr = new FlushingCacheMgr();
            // While AnonymizeData is on, AddImportantEvent returns false and the flush writes no
            // rows to any of the three tables checked.
            Assert.False(mgr.AddImportantEvent(0, hour, "SRV01", "Rule", "events", 3));
            mgr.AddLogonEvent(4624, hour, "SRV01", true, Logon("jsmith", "CORP"));
            mgr.AddServiceEvent(7036, hour, "SRV01", new List<string> { "Spooler", "running" });
            mgr.Flush();
            Assert.Empty(TestData.Dashboard(folder, "SELECT * FROM CriticalEvents"));
            Assert.Empty(TestData.Dashboard(folder, "SELECT * FROM Logons"));
            Assert.Empty(TestData.Dashboard(folder, "SELECT * FROM TopServices"));
        }

        [Fact]
        public void RowsOlderThanAWeekArePurgedAtTheFirstPass()
        {
            string folder = TestData.NewFolder();
            // Seeds rows straight through the repository, one 8 days old and one 6 days old,
            // before any manager exists.
            new CriticalEventRepository().UpdateOrInsertMultipleCriticalEvents(new[]
            {
                new CriticalEvent { EventDate = hour.AddDays(-8), Computer = "OLD", Records = 1 },
                new CriticalEvent { EventDate = hour.AddDays(-6), Computer = "RECENT", Records = 1 }
            });
            // The first flush of a new manager is expected to delete the 8-day-old row and keep
            // the 6-day-old one.
            new FlushingCacheMgr().Flush();
            Assert.Equal(new[] { "RECENT" }, TestData.Dashboard(folder, "SELECT COMPUTER FROM CriticalEvents"));
        }

        [Fact]
        public void TheNSMMaintenanceThreadStartsAndPurges()
        {
            string folder = TestData.NewFolder();
            // Builds an NSM table by hand with only the date and RECORDS columns, holding one row
            // 8 days old and one row 1 day old.
            string nsm = Path.Combine(selmcrmi.Config.DataFolder_OperationalDashboard, "nsm.db");
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + nsm))
            {
                connection.Open();
                new SqliteCommand("CREATE TABLE MonitoringEvents (EVENT_DATE DATETIME, RECORDS INTEGER)", connection).ExecuteNonQuery();
                foreach (int days in new[] { -8, -1 })
                {
                    SqliteCommand insert = new SqliteCommand("INSERT INTO MonitoringEvents VALUES (@date, 1)", connection);
                    insert.Parameters.AddWithValue("@date", hour.AddDays(days));
                    insert.ExecuteNonQuery();
                }
            }
            // Only constructing the manager is expected to start the NSM maintenance thread, which
            // removes the older row in the background, so the result is polled.
            new FlushingCacheMgr();
            Assert.Single(WaitForRows(folder, "SELECT * FROM MonitoringEvents", 1, "nsm.db"));
            Assert.Contains("NSM- Maintenance thread created", TestData.Log(folder));
        }

        [Fact]
        public void ScannerFindingsBecomeCriticalEventRows()
        {
            string folder = TestData.NewFolder();
            string computer = "";
            // The computer is passed by ref, starts empty and comes back as the scanned machine,
            // SRV01 in the expected rows. Each tag is then added as a numbered replacement string:
            // 01, 02, and so on.
            List<string> tags = EvtManagers.GetLANDETROEventsMgr().GetExtendedTags(0, TagAndScannerTests.Scanner, TagAndScannerTests.ScanXml, ref computer);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < tags.Count; i++)
                LANDETROEventsMgr.AddReplacementString(sb, tags[i], (i + 1).ToString("00"));
            // These findings are expected to yield four rows for SRV01, named after the findings
            // rather than after the rule.
            Assert.True(LANguardMgr.AddImportantEvent(0, DateTime.Now, computer, "Scan rule", "events", sb.ToString(), 2));

            sb.Clear();
            string[] clean = { "0", "", "0", "0", "0", "0", "1", "1" };
            for (int i = 0; i < clean.Length; i++)
                LANDETROEventsMgr.AddReplacementString(sb, clean[i], (i + 1).ToString("00"));
            // The all-clear values give a single row under the rule's own name for WS01.
            Assert.True(LANguardMgr.AddImportantEvent(0, DateTime.Now, "WS01", "Scan rule", "events", sb.ToString(), 2));
            // With 1 as the first argument, the call returns false and adds no row, which keeps
            // the expected count at 5.
            Assert.False(LANguardMgr.AddImportantEvent(1, DateTime.Now, "WS01", "Scan rule", "events", sb.ToString(), 2));

            // Polled because the scanner rows are written in the background. Ordering by RULE_NAME
            // places WS01's Scan rule before Vulnerabilities found.
            List<string> rows = WaitForRows(folder, "SELECT COMPUTER, RULE_NAME, ALERT_LEVEL FROM CriticalEvents ORDER BY RULE_NAME", 5);
            Assert.Equal(new[] { "SRV01|Antivirus not up to date|2", "SRV01|Dangerous ports found|2", "SRV01|Missing patches found|2",
                "WS01|Scan rule|2", "SRV01|Vulnerabilities found|2" }, rows);
        }
    }
}
