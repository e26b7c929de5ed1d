using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Encryption;
using System.Security.Cryptography;
using System.Data.SqlServerCe;

namespace EvtMgrs
{
    /// <summary>
    /// Loads per-OS lists of event fields to anonymize from a comma-separated file in the data
    /// folder.
    /// </summary>
    public class EvtEncryptionMgr
    {

        protected const string DEFAULT_EVENT_LIST_FOR_ALL_OS = "ALL";
        protected const string ANONYMIZED_FIELDS_CONFIGURATION_FILE_NAME = "toolcfg_fields.dat";

        protected Hashtable eventsPerOS = null;

        protected ExtTagsMgr mgr = null;

        public EvtEncryptionMgr()
        {
            eventsPerOS = Hashtable.Synchronized(new Hashtable());
            mgr = EvtManagers.GetExtTagsMgr();
            
            // Needs the tag manager first, so creating this manager also creates the ExtTagsMgr
            // singleton.
            LoadEventFieldDefinitions();

            LANDETROLog.LogInfo("Anonymizer loaded; enabled {0}", AnonymizationIsEnabled);
        }

        /// <summary>
        /// When we decide to save the file hash and note the event is anonymized, we also
        /// save in the flags field which OS version the event was encrypted for. For example
        /// event 4688 has different fields number from OSWin5 to OSWin6. Based on the OS version of
        /// the event we can now make the decision which fields to anonimyze
        /// </summary>
        /// <param name="_osVersion"></param>
        /// <returns></returns>
        public long GetAnonimyzationFlagsForOS(string _osVersion)
        {
            // The OS version must look like "major.minor"; anything else returns 0.
            long res = 0;
            string[] elements = _osVersion.Split(new char[] { '.' });
            if (elements.Length != 2)
            {
                LANDETROLog.LogError("Cannot get anon flags for os {0}", _osVersion);
                return res;
            }

            int osMain = -1;
            int osVersion = -1;

            if (!Int32.TryParse(elements[0], out osMain) || !Int32.TryParse(elements[1], out osVersion))
            {
                LANDETROLog.LogError("Cannot get anon flags for os {0}", _osVersion);
                return res;
            }

            // Flags hold twice the two-digit version, e.g. "6.1" gives 2 * 61 = 122, keeping bit 0
            // clear.
            res = (2 * ((osMain * 10) + osVersion));

            return res;
        }

        /// <summary>
        /// Get the OS version from the anoimization flags value. If any problem occured
        /// an empty string is returned
        /// </summary>
        /// <param name="_flags"></param>
        /// <returns></returns>
        public string GetOSFromAnonimyzationFlags(long _flags)
        {
            string osVersion = "";
            // Odd values are rejected since valid flags always come from doubling.
            if (_flags % 2 != 0)
            {
                LANDETROLog.LogError("Cannot get os from anon flags {0}", _flags);
                return osVersion;
            }

            long value1 = _flags / 2;
            // Inverse of the encoding, e.g. 122 gives 61, main 6, minor 1. Only single-digit parts
            // are accepted; higher bits added per anonymized tag push main above 9 and cause
            // rejection.
            int main = (int)value1 / 10;
            int version = (int) value1 % 10;

            if (main > 9 || version > 9)
            {
                LANDETROLog.LogError("Cannot get os from anon flags {0}", _flags);
                return osVersion;
            }
            return string.Format("{0}.{1}", main, version);
        }

        public bool AnonymizationIsEnabled
		{
			get
			{
				return selmcrmi.EncryptionSettings.AnonymizeData;
			}
		}


        protected void LoadEventFieldDefinitions()
        {
            string fcfg = "";
            try
            {
                fcfg =  selmcrmi.Config.DataFolder + '\\' + ANONYMIZED_FIELDS_CONFIGURATION_FILE_NAME;
                // The reader is closed when the try block is left, also when a line throws.
                using System.IO.StreamReader reader = new System.IO.StreamReader(fcfg);
                string line = "";

                // Reloading replaces all definitions; if the file cannot be opened the table stays
                // as before.
                eventsPerOS.Clear();
                
                Hashtable eventsPerOsLocal = null;

                int value = 0;
                int count = 0;
                while (!reader.EndOfStream)
                {
                    line = reader.ReadLine();
                    // Each line is "os,eventID,pos,pos,..." with empty positions skipped; OS "ALL"
                    // is the name used for events that apply to every OS.
                    string[] eval = line.Split(new char[] { ',' });
                    // A line with no event id, such as an empty one, is skipped.
                    if (eval.Length < 2)
                    {
                        continue;
                    }
                    if (!eventsPerOS.ContainsKey(eval[0]))
                    {
                        eventsPerOsLocal = Hashtable.Synchronized(new Hashtable());
                        eventsPerOS[eval[0]] = eventsPerOsLocal;
                    }
                    else
                    {
                        eventsPerOsLocal = (Hashtable)eventsPerOS[eval[0]];
                    }
                    
                    EventFields anonField = new EventFields();


                    if (!Int32.TryParse(eval[1], out anonField.eventID))
                    {
                        LANDETROLog.LogWarning("Could not parse event id to int from {0} on OS {1}", eval[1], eval[0]);
                        // The OS table is created before the event id is checked, so an unparsable
                        // line can still leave an empty table for its OS.
                        continue;
                    }

                    count++;
                    for (int i = 2; i < eval.Length; i++)
                    {
                        if (!String.IsNullOrEmpty(eval[i]))
                        {
                            if (Int32.TryParse(eval[i], out value))
                            {
                                anonField.fieldPositions.Add(value);
                            }
                            else
                            {
                                LANDETROLog.LogWarning("Could not convert {0} to int from event fields {1} on OS {2}", 
                                    eval[i],
                                    anonField.eventID,
                                    eval[0]);
                            }
                        }
                    }
                    // A later line for the same OS and event replaces the earlier one rather than
                    // merging positions.
                    eventsPerOsLocal[anonField.eventID] = anonField;
                }
                LANDETROLog.LogInfo("Loaded {0} field entries", count);
                reader.Close();
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: error loading the field definitions from {1}, error: {0}", e.Message, fcfg);
            }
        }


        /// <summary>
        /// Returns all the entries for the given event id and os version. As a single event releveate on all the
        /// operating systems , we also need to informatino about the os version of the even in question
        /// </summary>
        /// <param name="_eventID"></param>
        /// <param name="_osVersion"></param>
        /// <returns></returns>
        public EventFields GetEventFields(int _eventID, string _osVersion)
        {
            EventFields anonField = null;
            try
            {
                Hashtable h = null;
                // Lookup is by exact OS string; there is no fallback to the "ALL" list here.
                if (eventsPerOS.ContainsKey(_osVersion))
                {
                    h = (Hashtable)eventsPerOS[_osVersion];
                }
                else
                {
                    h = null;
                }

                if (h == null)
                {
                    LANDETROLog.LogError("ERROR: error getting event field info for encryption for event {0}, os {1}", _eventID, _osVersion);
                }

                // When the OS is unknown h is null, the call throws, and the catch logs it and
                // returns null.
                if (h.ContainsKey(_eventID))
                {
                    anonField = (EventFields)h[_eventID];
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: error checking if event should be encrypted {0}, os {1}, error: {2}",
                                _eventID, _osVersion, e.Message);
            }

            return anonField;
        }


        /// <summary>
        /// Encrypts the given field of an event. No field is encrypted; false is always returned
        /// </summary>
        /// <param name="_eventID"></param>
        /// <returns>false</returns>
        public bool EncryptEventByField(int _eventID, string _osVersion, int _fieldID, ref string _fieldValue)
        {
            bool bRes = false;
            

            return bRes;
        }

        /// <summary>
        /// Encrypts the tag whose hash matches and records its position in the flags, e.g. position
        /// 0 adds 2 &lt;&lt; 8 = 512; the result is -1 when the hash is absent.
        /// </summary>
        protected int EncryptSQLTag(List<string> _tagsValues, List<string> _tagsHashes, string _hash, ref long _anonFlags)
        {
            int pos = -1;
            pos = _tagsHashes.IndexOf(_hash);
            if (pos >= 0)
            {
                _tagsValues[pos] = Encryption.EncryptionApi.EncryptStringForAnon(_tagsValues[pos]);

                _anonFlags = _anonFlags + (2 << (8 + pos));
            }
            return pos;
        }

    }
}
