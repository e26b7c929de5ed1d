/*
 * Drives ObjectMgr and EvtEncryptionMgr with events built as tagged replacement strings and checks
 * what they return. Each test first calls TestData.NewFolder, so the managers read from and log
 * into a fresh copy of the data folder. The object tests record a handle with an open event. They
 * then expect a later delete event that carries the same handle to return the stored ObjectInfo
 * once. The anonymisation tests check the flag and field tables read from the shipped files.
 */
using System.IO;
using System.Text;
using EvtMgrs;
using Xunit;

namespace Tests
{
    public class ObjectAndAnonymisationTests
    {
        internal static string Tags(params string[] values)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
                LANDETROEventsMgr.AddReplacementString(sb, values[i], i.ToString("00"));
            return sb.ToString();
        }

        /// <summary>
        /// Fills the fifteen tags an open event is read from here: tag 07 holds the object name, 08
        /// the handle and 14 the process id, both given in hex.
        /// </summary>
        private static string OpenTags(string handle, string pid)
        {
            return Tags("S-1-5-21-1", "CORP\\jsmith", "CORP", "0x3e7", "Security", "File", "", @"C:\secret.txt", handle, "", "", "", "", "", pid);
        }

        /// <summary>
        /// Close and delete events here carry the handle in tag 06.
        /// </summary>
        private static string HandleTags(string handle)
        {
            return Tags("S-1-5-21-1", "jsmith", "CORP", "0x3e7", "Security", "", handle);
        }

        [Fact]
        public void OpenThenDeleteReturnsTheObject()
        {
            TestData.NewFolder();
            ObjectMgr mgr = EvtManagers.GetObjectMgr();
            // The open event only records the handle and returns null; the delete event with the
            // same handle and object id returns what was recorded.
            Assert.Null(mgr.ProcessEvent(4656, "OBJ1", OpenTags("0x1a4", "0x6e0"), "6.1"));
            ObjectInfo info = mgr.ProcessEvent(4660, "OBJ1", HandleTags("0x1a4"), "6.1");
            Assert.Equal(@"C:\secret.txt", info.objectName);
            // The pid tag "0x6e0" is read as hex, giving 1760.
            Assert.Equal(0x6e0, info.processID);
            Assert.Equal("CORP\\jsmith", info.clientUserName);
            // A second delete of the same handle finds nothing, so a delete drops the entry it
            // returns.
            Assert.Null(mgr.ProcessEvent(4660, "OBJ1", HandleTags("0x1a4"), "6.1"));
        }

        [Fact]
        public void CloseAndRestartForgetHandles()
        {
            TestData.NewFolder();
            ObjectMgr mgr = new ObjectMgr();
            mgr.ProcessEvent(4656, "OBJ2", OpenTags("0x10", "0x20"), "6.1");
            // Event 4658 with the handle removes it without returning anything, so the later
            // delete gets null.
            Assert.Null(mgr.ProcessEvent(4658, "OBJ2", HandleTags("0x10"), "6.1"));
            Assert.Null(mgr.ProcessEvent(4660, "OBJ2", HandleTags("0x10"), "6.1"));

            mgr.ProcessEvent(4656, "OBJ2", OpenTags("0x11", "0x20"), "6.1");
            // Event 4608 needs no tags and discards handle 0x11, which was recorded before it.
            mgr.ProcessEvent(4608, "OBJ2", "", "6.1");
            Assert.Null(mgr.ProcessEvent(4660, "OBJ2", HandleTags("0x11"), "6.1"));
        }

        [Fact]
        public void OldOpenEventsUseDecimalAndTheUserOrDomainTags()
        {
            TestData.NewFolder();
            ObjectMgr mgr = new ObjectMgr();
            // 560: handle tag 4 and pid tag 7 in decimal; user tag 12 (11 on "5.0"), domain after it.
            mgr.ProcessEvent(560, "OBJ3", Tags("", "", "", @"C:\a.txt", "300", "", "", "44", "", "", "", "", "bob", "corp"), "6.1");
            // Event 564 takes the handle from tag 02, here the decimal "300".
            ObjectInfo info = mgr.ProcessEvent(564, "OBJ3", Tags("", "", "300"), "6.1");
            // User and domain come back upper-cased and joined as domain, backslash, user.
            Assert.Equal("CORP\\BOB", info.clientUserName);
            Assert.Equal(44, info.processID);
            // A placeholder user makes the domain tag and the one after it the user and domain.
            mgr.ProcessEvent(560, "OBJ3", Tags("", "", "", @"C:\b.txt", "301", "", "", "45", "eve", "dom", "", "-"), "5.0");
            // Both events of this pair carry "5.0", so the user tag is 11, and its "-" triggers
            // the fallback.
            Assert.Equal("DOM\\EVE", mgr.ProcessEvent(564, "OBJ3", Tags("", "", "301"), "5.0").clientUserName);
        }

        [Fact]
        public void EventsWithoutTheirTagsAreLoggedNotThrown()
        {
            string folder = TestData.NewFolder();
            ObjectMgr mgr = new ObjectMgr();
            // Events carrying only tag 00 return null instead of throwing, and the delete finds no
            // record.
            Assert.Null(mgr.ProcessEvent(4656, "OBJ4", Tags("S-1-5-21-1"), "6.1"));
            Assert.Null(mgr.ProcessEvent(4660, "OBJ4", Tags("S-1-5-21-1"), "6.1"));
            mgr.ProcessEvent(560, "OBJ4", Tags("", "", "", @"C:\c.txt", "302", "", "", "46"), "6.1");
            // Without the user and domain tags, the 560 open still records the object, and the
            // user name comes back empty.
            Assert.Equal("", mgr.ProcessEvent(564, "OBJ4", Tags("", "", "302"), "6.1").clientUserName);
            // The manager writes its log as evtmgrs.log in the data folder; the double space is
            // part of the expected text as matched.
            Assert.Contains("Cannot parse  into an handle id", TestData.Log(folder));
            Assert.Contains("error parsing obj id", TestData.Log(folder));
        }

        [Fact]
        public void AnonymisationFlagsAndFieldsPerOS()
        {
            TestData.NewFolder();
            EvtEncryptionMgr mgr = EvtManagers.GetEvtEncryptionMgr();
            // The flags for "6.1" and the OS for those flags map both ways through the shipped
            // tables.
            Assert.Equal(122, mgr.GetAnonimyzationFlagsForOS("6.1"));
            Assert.Equal("6.1", mgr.GetOSFromAnonimyzationFlags(122));
            Assert.Equal(new[] { 1, 2, 5 }, mgr.GetEventFields(4688, "6.1").fieldPositions);
            // Event 4625 has its fields listed under "ALL" rather than under an OS version.
            Assert.Equal(new[] { 5, 6 }, mgr.GetEventFields(4625, "ALL").fieldPositions);
            // With AnonymizationIsEnabled false, EncryptEventByField reports false and leaves the
            // value as it was.
            Assert.False(mgr.AnonymizationIsEnabled);
            string value = "secret";
            Assert.False(mgr.EncryptEventByField(4688, "6.1", 1, ref value));
            Assert.Equal("secret", value);
        }

        [Fact]
        public void OddFlagsOrUnknownOSGiveNothing()
        {
            TestData.NewFolder();
            EvtEncryptionMgr mgr = EvtManagers.GetEvtEncryptionMgr();
            // Flags must match exactly: 123 differs by one bit and 634 by an extra 512, and both
            // give an empty string.
            Assert.Equal("", mgr.GetOSFromAnonimyzationFlags(123));
            Assert.Equal("", mgr.GetOSFromAnonimyzationFlags(122 + 512));
            // A bare "6" is not matched to "6.1", so the flags are 0.
            Assert.Equal(0, mgr.GetAnonimyzationFlagsForOS("6"));
            // An unknown OS, or an event with no listed fields, gives null rather than an empty
            // list.
            Assert.Null(mgr.GetEventFields(4688, "9.9"));
            Assert.Null(mgr.GetEventFields(1, "6.1"));
        }

        [Fact]
        public void LinesWithoutAnEventIdAreSkipped()
        {
            string folder = TestData.NewFolder();
            // The written file replaces the shipped one; the empty line and the "6.1" line without
            // an event id are skipped, which leaves only field 1 of event 4688. The manager is
            // created after the write so that it sees this file.
            File.WriteAllText(Path.Combine(folder, "toolcfg_fields.dat"), "\n6.1\n6.1,4688,1\n");
            Assert.Equal(new[] { 1 }, new EvtEncryptionMgr().GetEventFields(4688, "6.1").fieldPositions);
        }
    }
}
