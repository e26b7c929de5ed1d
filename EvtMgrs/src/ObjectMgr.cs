/*
 * Tracks which object handles are open on each machine by reading handle events. ProcessEvent
 * switches on the event id. Ids 512 and 4608 clear a machine's table. Ids 560 and 4656 parse a
 * handle id, object name, process id and user out of the extended-tag string and store a record.
 * Ids 562, 564, 4658 and 4660 parse a handle id and remove the matching record. Each value is read
 * with GetTagFromExtTags, which cuts the text between "%@NN@" and "~NN~%" markers, the format
 * AddReplacementString writes. State is a synchronized table of machines, each holding a
 * synchronized table of records keyed by handle id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Data.SqlServerCe;

namespace EvtMgrs
{
    public class ObjectMgr
    {
        /// <summary>
        /// key:machine value:hashtable ( key: handleID, value: ObjectInfo)
        /// </summary>
        protected Hashtable openObjects;

        public ObjectMgr()
        {
            openObjects = System.Collections.Hashtable.Synchronized(new Hashtable());
        }

        /// <summary>
        /// Drops the machine's whole table; the next add for that machine creates an empty one.
        /// </summary>
        public void ResetHandlesForMachine(string _machine)
        {
            lock (openObjects)
            {
                if (openObjects.ContainsKey(_machine))
                {
                    openObjects.Remove(_machine);
                }
            }
        }


        /// <summary>
        /// Primary entry point from where all the other call are made. It fields of main interest in the handle operations:
        /// Object name, Object handle, process id doing the operation
        /// </summary>
        /// <param name="_eventID"></param>
        /// <param name="_machine"></param>
        /// <param name="_relTags"></param>
        /// <param name="_osVersion"></param>
        public ObjectInfo ProcessEvent(int _eventID, string _machine, string _relTags, string _osVersion)
        {
            ObjectInfo objInf = null;
            string user = "";
            string domain = "";
            string tagValue = "";
            // Every path except 564 and 4660 reaches the final return null. Callers receive the
            // removed record only for those two ids, and records added by 560 or 4656 are stored
            // but not returned.
            switch (_eventID)
            {
                case 512:
                case 4608:
                    ResetHandlesForMachine(_machine);
                    break;
                // Handle id comes from tag 04 and process id from tag 07, both decimal, and the
                // object name from tag 03. A parse failure breaks out before the record is stored.
                case 560:
                    objInf = new ObjectInfo();
                    tagValue = GetTagFromExtTags(_relTags, 4);
                    if (!int.TryParse(tagValue, out objInf.objectID))
                    {
                        LANDETROLog.LogError("Cannot parse {0} into an handle id", tagValue);
                        break;
                    }
                    objInf.objectName = GetTagFromExtTags(_relTags, 3);
                    tagValue = GetTagFromExtTags(_relTags, 7);
                    if (!int.TryParse(tagValue, out objInf.processID))
                    {
                        LANDETROLog.LogError("Cannot parse {0} into a pid", tagValue);
                        break;
                    }

                    // The user tag is 11 only when the OS string is exactly "5.0", otherwise 12,
                    // and the fallback tag is three lower. For "6.1" the user comes from tag 12
                    // and the domain from 13. If that user is empty or one character long, the
                    // user comes from tag 09 and the domain from 10 instead.
                    uint userTag = 11;
                    if (_osVersion != "5.0")
                        userTag = 12;
                    uint domainTag = userTag - 3;

                    user = GetTagFromExtTags(_relTags, userTag);
                    domain = "";
                    if (user == null || string.IsNullOrEmpty(user) || user.Length <= 1)
                    {
                        user = GetTagFromExtTags(_relTags, domainTag);
                        domain = GetTagFromExtTags(_relTags, domainTag + 1);
                    }
                    else
                    {
                        domain = GetTagFromExtTags(_relTags, userTag + 1);
                    }

                    // With a domain the name becomes "DOMAIN\USER", both parts upper-cased with
                    // invariant rules, so "dom" and "usr" give "DOM\USR". Without a domain only
                    // the user is upper-cased.
                    if (!string.IsNullOrEmpty(domain))
                    {
                        objInf.clientUserName = string.Format("{0}\\{1}", domain.ToUpperInvariant(), user.ToUpperInvariant());
                    }
                    else
                    {
                        objInf.clientUserName = user.ToUpperInvariant();
                    }

                    AddObjectToMachine(objInf, _machine);
                    break;
                // Handle id from tag 08 and process id from tag 14 are read as hexadecimal. The
                // object name comes from tag 07 and the user from tag 01, which is not
                // upper-cased.
                case 4656:
                    objInf = new ObjectInfo();
                    tagValue = GetTagFromExtTags(_relTags, 8);
                    //4656+ entries use hexadecimal numbers as handle IDs.
                    if (tagValue.Length > 2 && tagValue[0] == '0' && tagValue[1] == 'x')
                        tagValue = tagValue.Substring(2);

                    // HexNumber does not accept a 0x prefix, so the prefix is stripped first. A
                    // value without the prefix is still read as hex, so "0x1a4" and "1a4" both
                    // give 420, and "10" gives 16.
                    if (!int.TryParse(tagValue, System.Globalization.NumberStyles.HexNumber, null, out objInf.objectID))
                    {
                        LANDETROLog.LogError("Cannot parse {0} into an handle id", GetTagFromExtTags(_relTags, 8));
                        break;
                    }


                    objInf.objectName = GetTagFromExtTags(_relTags, 7);

                    tagValue = GetTagFromExtTags(_relTags, 14);
                    //4656+ entries use hexadecimal numbers as handle IDs.
                    if (tagValue.Length > 2 && tagValue[0] == '0' && tagValue[1] == 'x')
                        tagValue = tagValue.Substring(2);

                    if (!int.TryParse(tagValue, System.Globalization.NumberStyles.HexNumber, null, out objInf.processID))
                    {
                        LANDETROLog.LogError("Cannot parse {0} into a pid", GetTagFromExtTags(_relTags, 14));
                        break;
                    }

                    objInf.clientUserName = GetTagFromExtTags(_relTags, 1);

                    AddObjectToMachine(objInf, _machine);
                    break;
                case 562:
                case 564:
                case 4658:
                case 4660:
                    // Ids above 4000 (4658, 4660) read the handle from tag 06, while 562 and 564
                    // read it from tag 02.
                    int handleToRemove = 0;
                    //for 4658 and 4660 the tags have diferent indexes.
                    if (_eventID > 4000)
                        tagValue = GetTagFromExtTags(_relTags, 6);
                    else
                        tagValue = GetTagFromExtTags(_relTags, 2);

                    // Here a value is hexadecimal only with a 0x prefix and decimal otherwise.
                    // Both "0x1a4" and "420" give 420, so either form matches a record stored by
                    // either add case.
                    System.Globalization.NumberStyles parseStyle = System.Globalization.NumberStyles.Integer;
                    if (tagValue.Length > 2 && tagValue[0] == '0' && tagValue[1] == 'x')
                    {
                        tagValue = tagValue.Substring(2);
                        parseStyle = System.Globalization.NumberStyles.HexNumber;
                    }

                    if (int.TryParse(tagValue, parseStyle, null, out handleToRemove))
                    {
                        // RemoveObjectFromMachine returns null when the machine has no table or
                        // the handle is not in it.
                        objInf = RemoveObjectFromMachine(handleToRemove, _machine);
                        // 4660,564 indicate an object deletion rather then a remove from
                        // a process
                        if (_eventID == 4660 || _eventID == 564)
                            return objInf;
                    }
                    else
                    {
                        LANDETROLog.LogError("ERROR: error parsing obj id for event 4664, {0}", tagValue);
                    }
                    break;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Returns null instead of creating a table, so lookups for unknown machines add nothing.
        /// </summary>
        private Hashtable GetObjectListForMachine(string _machine)
        {
            lock (openObjects)
            {
                if (openObjects.ContainsKey(_machine))
                    return (System.Collections.Hashtable)openObjects[_machine];
                else
                    return null;
            }
        }

        private void AddObjectToMachine(ObjectInfo _objectInfo, string _machine)
        {
            Hashtable machineHash = GetObjectListForMachine(_machine);
            if (machineHash == null)
            {
                machineHash = System.Collections.Hashtable.Synchronized(new Hashtable());

                // Two threads that both see no table can each create one; the one that assigns
                // second takes the first one's table instead, so no entries are lost.
                lock (openObjects)
                {
                    if (openObjects.ContainsKey(_machine))
                        machineHash = (Hashtable)openObjects[_machine];
                    else
                        openObjects[_machine] = machineHash;
                }
            }
            // A second record with the same handle id on the same machine replaces the first.
            machineHash[_objectInfo.objectID] = _objectInfo;
        }

        private ObjectInfo RemoveObjectFromMachine(int _objectID, string _machine)
        {
            ObjectInfo objinfo = null;
            Hashtable machineHash = GetObjectListForMachine(_machine);
            LANDETROLog.LogInfo("Removing object {0} from machine {1}", _objectID, _machine);

            if (machineHash != null)
            {
                if (machineHash.ContainsKey(_objectID))
                {
                    objinfo = (ObjectInfo)machineHash[_objectID];
                    machineHash.Remove(_objectID);
                    LANDETROLog.LogInfo("Object {0} found on machine {1}, object name {2}", _objectID, _machine, objinfo.objectName);
                }
                else
                {
                    LANDETROLog.LogInfo("Object {0} NOT found on machine {1}", _objectID, _machine);
                }
            }

            return objinfo;
        }


        private string GetTagFromExtTags(string _tags, uint _tagNumber)
        {
            // A missing tag reads as an empty string, as every caller uses the value as text.
            string extTag = "";
            try
            {
                // Empty input and tag numbers above 30 return an empty string without searching.
                if (String.IsNullOrEmpty(_tags) || _tagNumber > 30)
                    return extTag;
                string tagStart = String.Format("%@{0}@", _tagNumber.ToString("00"));
                int index1 = _tags.IndexOf(tagStart);
                if (index1 >= 0)
                {
                    string tagEnd = String.Format("~{0}~%", _tagNumber.ToString("00"));
                    // The end marker is searched from the start of the whole string, not from
                    // after the start marker. If it appears earlier, the negative length makes
                    // Substring throw, and the catch leaves the result empty.
                    int index2 = _tags.IndexOf(tagEnd);
                    // An end marker at position 0 counts as missing. Without an end marker, the
                    // value runs to the end of the string after a warning.
                    if (index2 > 0)
                    {
                        extTag = _tags.Substring(index1 + tagStart.Length, index2 - index1 - tagStart.Length);
                    }
                    else
                    {
                        LANDETROLog.LogWarning("Warning: ending of the tag {0} not found in {1}", tagEnd, _tags);
                        extTag = _tags.Substring(index1 + tagStart.Length);
                    }
                }
                else
                {
                    LANDETROLog.LogWarning("Warning: cannot find tag {0} in {1}", tagStart, _tags);
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error getting tag {0} from {1} , error: {2}", _tagNumber, _tags, e.Message);
            }
            return extTag;
        }


    }
}
