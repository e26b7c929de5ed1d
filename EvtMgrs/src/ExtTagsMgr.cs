/*
 * Loads extended tag names from an XML file and looks them up by event. TagList reads and writes a
 * list of TagEntry records with XmlSerializer. ExtTagsMgr loads extended_tags.xml from the data
 * folder once, in its constructor, and groups the entries into lists of tag names. Each list is
 * keyed by the string form of an anonymous object holding event id, version, OS version and
 * publisher name. GetTagName rebuilds that same key for a request, falls back to the "default"
 * publisher, and returns the name at the given position, or an empty string when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

namespace EvtMgrs
{
    /// <summary>
    /// One record of the XML file. Entries that share eventID, version, osVersion and publisherName
    /// form one list of names, kept in file order; tagID plays no part in the grouping.
    /// </summary>
    [Serializable]
    public class TagEntry
    {
        public int eventID { get; set; }
        public int version { get; set; }
        public string tagID { get; set; }

        public string osVersion { get; set; }

        public string tagName { get; set; }

        public string publisherName { get; set; }
    }

    [Serializable]
    public class TagList
    {
        public List<TagEntry> entries;

        public TagList()
        {
            entries = new System.Collections.Generic.List<EvtMgrs.TagEntry>();
        }

        /// <summary>
        /// Replaces entries with the deserialized list only when deserialization completes. On an
        /// exception before that, entries stay unchanged, the exception is logged and false is
        /// returned.
        /// </summary>
        public bool LoadTags(string _path)
        {
            bool bRes = false;

            TagList tagList = null;
            StreamReader reader = null;
            try
            {
                LANDETROLog.LogInfo("Loading tag entries from {0}", _path);
                reader = new StreamReader(_path);
                XmlSerializer serializer = new XmlSerializer(typeof(TagList));
                // With DTD processing prohibited and no resolver, the file cannot pull in external
                // entities or documents.
                tagList = (TagList)serializer.Deserialize(System.Xml.XmlReader.Create(reader, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null }));
                LANDETROLog.LogInfo("Loaded {0} tag entries from {1}", tagList.entries.Count, _path);
                bRes = true;
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }

            // Closing after the catch means an opened reader is closed on both the success and the
            // failure path.
            if (reader != null)
                reader.Close();

            if (tagList != null)
                this.entries = tagList.entries;

            return bRes;
        }

        /// <summary>
        /// Serializes this list, overwriting any existing file at _destPath, and returns false
        /// after logging if serialization throws.
        /// </summary>
        public bool SaveTags(string _destPath)
        {
            bool bRes = false;

            StreamWriter mhtWriter = null;
            try
            {
                mhtWriter = new StreamWriter(_destPath);
                XmlSerializer serializer = new XmlSerializer(typeof(TagList));
                serializer.Serialize(mhtWriter, this);
                LANDETROLog.LogInfo("Saved {0} entried to {1}", this.entries.Count, _destPath);
                bRes = true;
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
            }
            // Flush and Close run after the catch, so a writer that was opened is closed on both
            // paths.
            if (mhtWriter != null)
            {
                mhtWriter.Flush();
                mhtWriter.Close();
            }
            return bRes;
        }
    }

    public class ExtTagsMgr
    {
        protected const string ID_START_SEPARATOR = "%@";
        protected const string ID_END_SEPARATOR = "@";

        protected const string TAG_START_SEPARATOR = "~";
        protected const string TAG_END_SEPARATOR = "~%";

        protected const string DEFAULT_ID_PLACEHOLDER = "0";

        /// <summary>
        /// Keys are the ToString text of the anonymous grouping object, for example "{ eventID =
        /// 4656, version = 1, osVersion = 6.1, publisherName = default }", and values are tag names
        /// in file order. The dictionary stays empty when loading fails, so every lookup then
        /// misses.
        /// </summary>
        protected Dictionary<string, List<string>> lstTags = null;
        protected bool tagsAreLoaded = false;

        public ExtTagsMgr()
        {
            lstTags = new Dictionary<string, List<string>>();
            LoadTagsFromFile();
        }

        protected void LoadTagsFromFile()
        {
            string filePath = selmcrmi.Config.DataFolder + @"\extended_tags.xml";
            LANDETROLog.LogInfo("Loading tags from {0}", filePath);
            try
            {
                TagList list = new TagList();
                if (list.LoadTags(filePath))
                {
                    LANDETROLog.LogInfo("Total tags count: {0}", list.entries.Count);
                    LANDETROLog.LogInfo("Group tags by event id, OS version and log name");
                    // GetTagName builds an anonymous object with the same property names in the
                    // same order, so both produce identical ToString text. Renaming or reordering
                    // the properties on either side breaks every lookup.
                    this.lstTags = list.entries.GroupBy(property => new { property.eventID, property.version, property.osVersion, property.publisherName }).ToDictionary(group => group.Key.ToString(),
                                                                                                            group => group.Select(prop => prop.tagName).ToList());
                }
                else
                {
                    LANDETROLog.LogError("Failed to load extended tags!");
                }
                
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error loading tags {0}, {1}", e.Message, e.InnerException != null ? e.InnerException.Message : "");
            }
        }


        /// <summary>
        /// Returns the tag name in the given receiving tag position for the given event
        /// parameters. If the event could not been retrieved, index is out of range or
        /// any other error occured, an empty string is returned
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="evtVersion"></param>
        /// <param name="osVersion"></param>
        /// <param name="publisher"></param>
        /// <param name="index"></param>
        /// <param name="hasKey"></param>
        /// <returns></returns>
        public string GetTagName(int eventId, int evtVersion, string osVersion, string publisher, int index, Action<bool> hasKey = null)
        {
            var tagName = string.Empty;
            // A null or empty publisher becomes "default", the same literal used for the fallback,
            // so only entries whose publisherName is exactly "default" match such lookups.
            var key = new { eventID = eventId, version = evtVersion, osVersion = osVersion, publisherName = string.IsNullOrEmpty(publisher) ? "default" : publisher };

            try
            {
                if (!lstTags.ContainsKey(key.ToString()))
                {
                    // Reassigning compiles because this anonymous type has the same property
                    // names, types and order as the first one.
                    key = new { eventID = eventId, version = evtVersion, osVersion = osVersion, publisherName = "default" };
                    if (!lstTags.ContainsKey(key.ToString()))
                    {
                        // hasKey is invoked only with false, and only when neither key exists. A
                        // found key never calls it.
                        if (hasKey != null)
                            hasKey(false);

                        LANDETROLog.LogWarning(
                            "Cannot find tags for eventid {0}, version {1}, os {2}, publisher {3}. Also tried using 'Default' as publisher!",
                            eventId,
                            evtVersion,
                            osVersion,
                            publisher);

                        return tagName;
                    }
                }
                
                // Example: eventId 4656, version 1, osVersion "6.1" and publisher "" with a stored
                // list of three names. Index 2 returns the third name, while index 3 logs a
                // warning and returns an empty string.
                var tag = lstTags[key.ToString()];
                if (tag != null)
                {
                    // A negative index passes this check, and the list indexer then throws. The
                    // catch logs the exception and the empty string is returned.
                    if (tag.Count <= index)
                    {
                        LANDETROLog.LogWarning("Cannot find tags for {2}, index {0} on os {1}, publisher {3} and version {4}",
                            index,
                            osVersion,
                            eventId,
                            publisher,
                            evtVersion);
                    }
                    else
                    {
                        tagName = tag[index];
                    }
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error .. {0}, {1}, event id {2}, os {3}, publisher {4}, index {5}",
                                e.Message,
                                e.InnerException != null ? e.InnerException.Message : "",
                                eventId,
                                osVersion,
                                publisher,
                                index);
            }

            return tagName;
        }
    }
}
