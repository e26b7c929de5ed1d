/*
 * xUnit tests for three managers that each keep state per machine: who counts as an administrator,
 * which account owns a running process, and which remote connections are open and how many callers
 * hold each. Most tests start with TestData.NewFolder and then read or write files there or under
 * the Config folders: admins.dat, computers.dat, settings, the saved process file and the log. The
 * managers are driven through their public calls. A small subclass reaches the connections table
 * that ConnectionsMgr lets subclasses see, so the tests can check entries directly and age them.
 */
using System;
using System.Collections;
using System.IO;
using EvtMgrs;
using Xunit;
using static Tests.ObjectAndAnonymisationTests;

namespace Tests
{
    public class AdminProcessConnectionTests
    {
        /// <summary>
        /// One timestamp for the whole class, so every admin check in a test passes the same event
        /// time.
        /// </summary>
        private static readonly DateTime now = DateTime.Now;

        [Fact]
        public void EventUsersAreCheckedAgainstTheMachineAdministrators()
        {
            string folder = TestData.NewFolder();
            AdminUsersMgr mgr = new AdminUsersMgr();
            Assert.True(mgr.IsUserAdmin(673, "SRV01", now, Tags("jsmith@CORP.LOCAL", "CORP.LOCAL")));
            Assert.False(mgr.IsUserAdmin(4624, "SRV01", now, Tags("", "", "", "", "", "jsmith", "CORP.LOCAL")));
            // The machine is given as srv01 here and as SRV01 in the tags, and the check still
            // passes, so machine names are expected to match without regard to case.
            Assert.True(mgr.IsUserAdmin(4624, "srv01", now, Tags("", "", "", "", "", "Administrator", "SRV01")));
            // For 4648 only the account at positions 5 and 6 decides: CORP\jsmith passes even
            // though positions 1 and 2 hold guest on SRV01, and the next line fails with guest at
            // 5 and 6.
            Assert.True(mgr.IsUserAdmin(4648, "SRV01", now, Tags("", "guest", "SRV01", "", "", "jsmith", "CORP")));
            Assert.False(mgr.IsUserAdmin(4648, "SRV01", now, Tags("", "guest", "SRV01", "", "", "guest", "CORP")));
            // 4625 gives false even for the Administrator on SRV01 that 4624 accepted two lines
            // above.
            Assert.False(mgr.IsUserAdmin(4625, "SRV01", now, Tags("", "", "", "", "", "Administrator", "SRV01")));

            Assert.True(mgr.IsUserAdmin("Administrator", "SRV01", now));
            Assert.True(mgr.IsUserAdmin("corp\\jsmith", "SRV01", now));
            Assert.False(mgr.IsUserAdmin("CORP\\jsmith", "WS01", now));
            Assert.False(mgr.IsUserAdmin("", "SRV01", now));
            // The part after '@' goes in front as the domain.
            File.AppendAllText(Path.Combine(folder, "admins.dat"), "SRV01|CORP.LOCAL\\CORP\\JSMITH\n");
            // The manager was already queried above and is not rebuilt, yet it is expected to see
            // the line just appended to admins.dat.
            Assert.True(mgr.IsUserAdmin("CORP\\jsmith@CORP.LOCAL", "SRV01", now));
        }

        [Fact]
        public void GroupEventsChangeWhoIsAdminUntilTheSessionEnds()
        {
            TestData.NewFolder();
            AdminUsersMgr mgr = new AdminUsersMgr();
            // 4732 with the member, a SID and the group Administrators returns true and makes
            // CORP\newadmin an admin at once. 4733 in the same form removes CORP\jsmith.
            Assert.True(mgr.ProcessEvent(4732, "SRV01", Tags("CORP\\newadmin", "S-1-5-21-9", "Administrators"), now));
            Assert.True(mgr.IsUserAdmin("CORP\\newadmin", "SRV01", now));
            mgr.ProcessEvent(4733, "SRV01", Tags("CORP\\jsmith", "S-1-5-21-8", "Administrators"), now);
            Assert.False(mgr.IsUserAdmin("CORP\\jsmith", "SRV01", now));

            // Finishing the session, with the machine in lower case, undoes both group changes:
            // newadmin loses the right and jsmith gets it back. An empty machine name gives false.
            Assert.True(mgr.FinishCheckingSessionOnMachine("srv01"));
            Assert.False(mgr.IsUserAdmin("CORP\\newadmin", "SRV01", now));
            Assert.True(mgr.IsUserAdmin("CORP\\jsmith", "SRV01", now));
            Assert.False(mgr.FinishCheckingSessionOnMachine(""));
            mgr.ResetCache("*");
        }

        [Fact]
        public void DisabledChecksAnswerTheirDisabledValuesWithoutReadingTheFile()
        {
            string folder = TestData.NewFolder();
            TestData.SetSetting(folder, "EnableRefersAnAdmin", "false");
            AdminUsersMgr mgr = new AdminUsersMgr();
            Assert.False(mgr.IsUserAdmin("Administrator", "SRV01", now));
            Assert.False(mgr.IsUserAdmin(673, "SRV01", now, Tags("jsmith@CORP.LOCAL", "CORP.LOCAL")));
            Assert.True(mgr.ProcessEvent(4732, "SRV01", Tags("CORP\\x", "", "Administrators"), now));
            // With EnableRefersAnAdmin off, every admin check gives false, while ProcessEvent and
            // FinishCheckingSessionOnMachine give true. An empty machine name therefore answers
            // true here, where it gave false above, and no "Reading event entries" line is logged.
            Assert.True(mgr.FinishCheckingSessionOnMachine(""));
            Assert.DoesNotContain("Reading event entries", TestData.Log(folder));
        }

        /// <summary>
        /// A 4688 tag set with the process id 0x1a4 (420) at position 4, the image path at 5, the
        /// elevation text at 6 and 0x6e0 (1760) at 7.
        /// </summary>
        private static readonly string started = Tags("S-1-5-21-1", "jsmith", "CORP", "0x3e7", "0x1a4", @"C:\Windows\notepad.exe",
            "TokenElevationTypeFull (2)", "0x6e0");

        [Fact]
        public void ProcessStartIsTrackedSavedAndLoadedPerMachine()
        {
            TestData.NewFolder();
            ProcessMgr mgr = EvtManagers.GetProcessMgr();
            mgr.ProcessEvent(4688, "SRV01", now, started, "selm-1");
            // Lookups by numeric id and by path are both expected to work. The path and the
            // machine name are matched without regard to case, and the owner comes back as
            // CORP\JSMITH.
            Assert.Equal("CORP\\JSMITH", mgr.GetUserNameForProcess("SRV01", 0x1a4));
            Assert.Equal("CORP\\JSMITH", mgr.GetUserNameForProcess("srv01", @"C:\WINDOWS\NOTEPAD.EXE"));
            string file = Path.Combine(selmcrmi.Config.DataFolder_OperationalEVTScanData, "SRV01_PR.dat");
            // The saved line lower-cases the path, turns 0x1a4 into 420 and 0x6e0 into 1760, and
            // writes the account in upper case as CORP\JSMITH, followed by True and 2, each field
            // ending in @.
            Assert.StartsWith(@"c:\windows\notepad.exe@420@CORP\JSMITH@1760@True@2@", File.ReadAllText(file));

            // Unloading forgets the machine in memory, so lookups give N/A, but it keeps its file,
            // from which LoadDataForMachine brings the owner back.
            EvtManagers.UnloadDataForMachine("SRV01");
            Assert.Equal("N/A", mgr.GetUserNameForProcess("SRV01", 0x1a4));
            Assert.True(File.Exists(file));
            EvtManagers.LoadDataForMachine("SRV01");
            Assert.Equal("CORP\\JSMITH", mgr.GetUserNameForProcess("SRV01", 0x1a4));

            // 4689 carries the process id at position 5. Ending the only tracked process gives N/A
            // and leaves the machine's file empty.
            mgr.ProcessEvent(4689, "SRV01", now, Tags("S-1-5-21-1", "jsmith", "CORP", "0x3e7", "0x0", "0x1a4"), "");
            Assert.Equal("N/A", mgr.GetUserNameForProcess("SRV01", 0x1a4));
            Assert.Equal("", File.ReadAllText(file));
        }

        [Fact]
        public void RestartClearsTheMachineAndOtherEventsAreRefused()
        {
            TestData.NewFolder();
            ProcessMgr mgr = new ProcessMgr();
            // 4690 with start-like tags tracks nothing.
            mgr.ProcessEvent(4690, "PROC2", now, started, "");
            Assert.Equal("N/A", mgr.GetUserNameForProcess("PROC2", 0x1a4));
            mgr.ProcessEvent(4688, "PROC2", now, started, "");
            // 4608 with no tags, after a 4688, is expected to leave the machine with no tracked
            // process.
            mgr.ProcessEvent(4608, "PROC2", now, "", "");
            Assert.Equal("N/A", mgr.GetUserNameForProcess("PROC2", 0x1a4));
        }

        [Fact]
        public void ProcessOwnerOfAnEventIsFoundByPidThenByName()
        {
            TestData.NewFolder();
            ProcessMgr mgr = new ProcessMgr();
            mgr.ProcessEvent(4688, "PROC3", now, started, "selm-3");
            string selm;
            // For 5156 the first tag is a decimal process id, 420, not hex as in 4688, and the
            // match also hands back the selm id given to ProcessEvent.
            Assert.Equal("CORP\\JSMITH", mgr.GetProcessOwnerForEvent(5156, "PROC3", Tags("420", "other.exe"), out selm));
            Assert.Equal("selm-3", selm);
            // With an unknown id (999) or an empty one, the owner is still found through the image
            // path, whatever its case.
            Assert.Equal("CORP\\JSMITH", mgr.GetProcessOwnerForEvent(5159, "PROC3", Tags("999", @"c:\windows\notepad.exe"), out selm));
            Assert.Equal("CORP\\JSMITH", mgr.GetProcessOwnerForEvent(5031, "PROC3", Tags("", @"C:\Windows\notepad.exe"), out selm));
            // No match by id or by path gives an empty string. An id outside the handled events
            // (5000) also gives an empty string and leaves selm null.
            Assert.Equal("", mgr.GetProcessOwnerForEvent(5156, "PROC3", Tags("999", "other.exe"), out selm));
            Assert.Equal("", mgr.GetProcessOwnerForEvent(5000, "PROC3", Tags("420", "other.exe"), out selm));
            Assert.Null(selm);
        }

        [Fact]
        public void TagByIndexKeepsValuesHoldingAtOrTilde()
        {
            // A value holding @ or ~ comes back whole, and an index past the last tag gives an
            // empty string rather than throwing.
            Assert.Equal("a@b.c", ProcessMgr.GetTagByIndex(Tags("x", "a@b.c"), 1));
            Assert.Equal("x~y", ProcessMgr.GetTagByIndex(Tags("x~y"), 0));
            Assert.Equal("x", ProcessMgr.GetTagByIndex(Tags("x"), 0));
            Assert.Equal("", ProcessMgr.GetTagByIndex(Tags("x"), 1));
        }

        private class Connections : ConnectionsMgr
        {
            public bool Has(string remoteName) { return connections.ContainsKey(remoteName); }

            /// <summary>
            /// Moves the last use back 61 minutes so the next CloseIdleConnections treats the entry
            /// as idle.
            /// </summary>
            public void Idle(string remoteName) { ((ConnectionInfo)connections[remoteName]).lastReferenceTime = DateTime.Now.AddMinutes(-61); }
        }

        [Fact]
        public void ConnectionsAreSharedAndCountedDown()
        {
            string folder = TestData.NewFolder();
            // A unique share name per run. Its directory is made under /tmp, and deleting it later
            // makes the manager log "Share doesn't exist anymore".
            string share = "evtmgrs-share-" + Guid.NewGuid().ToString("N");
            string remote = @"\\tmp\" + share;
            Directory.CreateDirectory("/tmp/" + share);
            Connections mgr = new Connections();
            // Two opens of the same share both return 0 and share one entry keyed \\tmp\share. The
            // first release returns 0 and keeps it, and the second removes it.
            Assert.Equal(0, mgr.OpenConnection("tmp", share, null));
            Assert.Equal(0, mgr.OpenConnection("tmp", share, null));
            Assert.Equal(0, mgr.ReleaseConnection("tmp", share, true, false));
            Assert.True(mgr.Has(remote));
            mgr.ReleaseConnection("tmp", share, true, false);
            Assert.False(mgr.Has(remote));

            mgr.OpenConnection("tmp", share, null);
            mgr.OpenConnection("tmp", share, null);
            // The overload that takes the full remote name, with these flags, removes the entry at
            // once even though it was opened twice.
            mgr.ReleaseConnection(remote, false, true);
            Assert.False(mgr.Has(remote));

            mgr.OpenConnection("tmp", share, null);
            mgr.OpenConnection("tmp", share, null);
            mgr.Idle(remote);
            mgr.CloseIdleConnections();
            // After two opens, the first idle pass keeps the entry and the second removes it.
            Assert.True(mgr.Has(remote));
            mgr.Idle(remote);
            mgr.CloseIdleConnections();
            Assert.False(mgr.Has(remote));

            // The new connection after a failed probe keeps the first caller's reference.
            mgr.OpenConnection("tmp", share, null);
            Directory.Delete("/tmp/" + share);
            // The open still returns 0 after the directory is gone, and two releases are needed
            // before the entry disappears.
            Assert.Equal(0, mgr.OpenConnection("tmp", share, null));
            mgr.ReleaseConnection(remote, true, false);
            Assert.True(mgr.Has(remote));
            mgr.ReleaseConnection(remote, true, false);
            Assert.False(mgr.Has(remote));
            Assert.Contains("Share doesn't exist anymore", TestData.Log(folder));
            // A null share gives -1.
            Assert.Equal(-1, mgr.OpenConnection("tmp", null, null));
        }

        [Fact]
        public void CredentialsComeFromTheComputerOrItsGroup()
        {
            string folder = TestData.NewFolder();
            // WS09 is added to computers.dat in a form that makes opening a connection to it fail
            // with -1 and leave no entry.
            File.AppendAllText(Path.Combine(folder, "computers.dat"), "computer|WS09|9|true||\n");
            Connections mgr = new Connections();
            // An empty share opens IPC$ on the machine and logs that the remote registry is being
            // opened.
            Assert.Equal(0, mgr.OpenConnection("SRV01", "", null));
            Assert.True(mgr.Has(@"\\SRV01\IPC$"));
            Assert.Equal(0, mgr.OpenConnection("WS01", "C$", null));
            // SRV02 is given the group Workstations as the last argument, and the open succeeds.
            Assert.Equal(0, mgr.OpenConnection("SRV02", "", "Workstations"));
            Assert.Equal(-1, mgr.OpenConnection("WS09", "", null));
            Assert.False(mgr.Has(@"\\WS09\IPC$"));
            Assert.Contains("opening remote registry on SRV01", TestData.Log(folder));
        }
    }
}
