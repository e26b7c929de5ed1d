/*
 * Checks that a tag list survives a save and load, the tag name lookups of ExtTagsMgr, and how
 * LANDETROEventsMgr reads scanner events from their XML. Scanner is the source that
 * LANDETROEventsMgr answers to, and ScanXml is the event body given to it; any other source or XML
 * gives empty results. Each test starts from TestData.NewFolder. The tag name test writes
 * extended_tags.xml into that folder before creating ExtTagsMgr and then checks its lookups
 * against the saved entries.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using EvtMgrs;
using Xunit;

namespace Tests
{
    public class TagAndScannerTests
    {
        /// <summary>
        /// The tests pass any other source name to get empty results.
        /// </summary>
        internal const string Scanner = "LANDETRO LANguard";

        /// <summary>
        /// Holds counts, the computer name and a top-ten list; the expected tag values in the
        /// scanner test follow from these numbers.
        /// </summary>
        internal const string ScanXml = "<LANguardEvent><highVulnerabilities>2</highVulnerabilities><mediumVulnerabilities>3</mediumVulnerabilities>" +
            "<potentialVulnerabilities>1</potentialVulnerabilities><missingPatches>4</missingPatches><openTCPDangerousPorts>1</openTCPDangerousPorts>" +
            "<antivirusApplications>1</antivirusApplications><computer>SRV01</computer>" +
            "<topTenVulnerabilities><string>CVE-1</string><string>CVE-2</string></topTenVulnerabilities></LANguardEvent>";

        [Fact]
        public void TagListSavedAndLoadedGivesTagNamesWithPublisherFallback()
        {
            string folder = TestData.NewFolder();
            TagList list = new TagList();
            list.entries.Add(new TagEntry { eventID = 4624, version = 1, tagID = "00", osVersion = "6.1", publisherName = "Pub", tagName = "SubjectUserSid" });
            list.entries.Add(new TagEntry { eventID = 4624, version = 1, tagID = "01", osVersion = "6.1", publisherName = "Pub", tagName = "SubjectUserName" });
            // Publisher "default" makes this the entry used for event 4625 whatever publisher is
            // asked for, null included.
            list.entries.Add(new TagEntry { eventID = 4625, version = 0, tagID = "00", osVersion = "6.1", publisherName = "default", tagName = "Status" });
            Assert.True(list.SaveTags(Path.Combine(folder, "extended_tags.xml")));
            TagList loaded = new TagList();
            Assert.True(loaded.LoadTags(Path.Combine(folder, "extended_tags.xml")));
            // Entries load back in the order they were saved.
            Assert.Equal("SubjectUserName", loaded.entries[1].tagName);

            ExtTagsMgr mgr = new ExtTagsMgr();
            // The last argument is the tag index, so 1 looks up tagID "01".
            Assert.Equal("SubjectUserName", mgr.GetTagName(4624, 1, "6.1", "Pub", 1));
            Assert.Equal("Status", mgr.GetTagName(4625, 0, "6.1", "Another publisher", 0));
            Assert.Equal("Status", mgr.GetTagName(4625, 0, "6.1", null, 0));
            // No entry has index 2 for this event, so the name is empty.
            Assert.Equal("", mgr.GetTagName(4624, 1, "6.1", "Pub", 2));
            bool? hasKey = null;
            // For an OS with no entries the name is empty and the callback is invoked with false.
            Assert.Equal("", mgr.GetTagName(4624, 1, "10.0", "Pub", 0, key => hasKey = key));
            Assert.False(hasKey);
        }

        [Fact]
        public void LoadTagsOfAMissingFileFailsAndKeepsTheEntries()
        {
            string folder = TestData.NewFolder();
            TagList list = new TagList();
            list.entries.Add(new TagEntry { eventID = 1, tagName = "kept" });
            // A missing file makes LoadTags return false and leaves the existing entries in place
            // rather than clearing them.
            Assert.False(list.LoadTags(Path.Combine(folder, "missing.xml")));
            Assert.Equal("kept", Assert.Single(list.entries).tagName);
        }

        [Fact]
        public void ScannerEventGivesComputerCategoryTemplateAndTags()
        {
            TestData.NewFolder();
            LANDETROEventsMgr mgr = EvtManagers.GetLANDETROEventsMgr();
            string computer = "";
            // The computer name comes back through the ref argument.
            List<string> tags = mgr.GetExtendedTags(0, Scanner, ScanXml, ref computer);
            Assert.Equal("SRV01", computer);
            // The eight values come in a fixed order. The first, 6, equals the high, medium and
            // potential counts 2 + 3 + 1; the second joins the top-ten strings with commas; the
            // fourth is the missing patch count, 4.
            Assert.Equal(new[] { "6", "CVE-1,CVE-2", "1", "4", "0", "0", "1", "0" }, tags);
            Assert.Equal("SRV01", mgr.GetComputer(Scanner, ScanXml));
            // Category and description are looked up by event id 0 together with the scanner
            // source.
            Assert.Equal("Scan results", mgr.GetCategory(0, Scanner, 0));
            Assert.Contains("%8 up to date", mgr.GetDescription(0, Scanner, 0));

            StringBuilder sb = new StringBuilder();
            LANDETROEventsMgr.AddReplacementString(sb, "x", "04");
            // Each replacement string is the tag between @ signs, then the value, then the tag
            // between ~ signs, all wrapped in %.
            Assert.Equal("%@04@x~04~%", sb.ToString());
        }

        [Fact]
        public void OtherXmlOrSourceGivesEmptyResults()
        {
            TestData.NewFolder();
            LANDETROEventsMgr mgr = EvtManagers.GetLANDETROEventsMgr();
            string computer = "unchanged";
            // XML with a different root gives no tags and leaves the ref computer untouched.
            Assert.Empty(mgr.GetExtendedTags(0, Scanner, "<other/>", ref computer));
            Assert.Equal("unchanged", computer);
            // Text that is not XML gives an empty computer instead of an exception.
            Assert.Equal("", mgr.GetComputer(Scanner, "not xml"));
            // Another source name gives empty results even with the scanner XML.
            Assert.Empty(mgr.GetExtendedTags(0, "Other source", ScanXml, ref computer));
            Assert.Equal("", mgr.GetComputer("Other source", ScanXml));
            Assert.Equal("", mgr.GetCategory(0, "Other source", 0));
            // Event id 1 has no scanner description.
            Assert.Equal("", mgr.GetDescription(1, Scanner, 0));
        }
    }
}
