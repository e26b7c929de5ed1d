/*
 * Loads event descriptions from a data table into an in-memory cache and expands the numbered
 * placeholders in a description with values from an event row. UpdateDescriptionCache reads only
 * the rows past the count the caller already holds, in chunks, so repeated calls extend the same
 * dictionary. FormatDescription fills %1 to %28 from the row's positional field columns. Where
 * those are missing, it uses columns named by the extended-tag manager for the event's id,
 * version, name and OS version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

using DLibCommon.Row;
using DLibCommon.Query;
using DLibCommon;

using DLibConnector;
using DLibCommon.DataSourceManagers;

namespace EvtMgrs
{
    public static class DescriptionsHelper
    {
        /// <summary>
        /// Serializes cache updates across all callers, because the caller's dictionary and count
        /// are changed inside.
        /// </summary>
        private static object lockObj = new object();

        public class DescriptionInfo
        {
            [DefaultValue("")]
            public string Description { get; set; }
            [DefaultValue("")]
            public string OSVersion { get; set; }
        }


        /// <summary>
        /// numRecords holds how many table rows the cache already has. Rows from that index on are
        /// read, and at the end it is set to the table's count. If the table has shrunk below it,
        /// nothing is read and the count drops to the new total.
        /// </summary>
        public static void UpdateDescriptionCache(ref Dictionary<int, DescriptionInfo> descCache, 
            DLibCommon.Interfaces.IDTable descTable, 
            ref long numRecords)
        {
            lock (lockObj)
            {
                int queryColID;
                string queryColName;

                //first access the descriptions table
                string descQueryStr = DLibConnector.DLibAPI.TableAddQuery(descTable, null, null, out queryColID,
                    out queryColName, EvaluationPolicy.None, QueryCompileMode.Interpreted);

                descTable.RunQuery(descQueryStr, true);

                long descCount = descTable.QueryGetResultsCount(descQueryStr);

                LANDETROLog.LogInfo("Fetching {0} descriptions ...", descCount - numRecords);

                //first check if we have new descriptions
                long chunk = 1000;

                long start = numRecords;

                while (start < descCount)
                {
                    // Each fetch ends a chunk past its start, or at the last row when fewer remain.
                    // For example, count 1500 with start 0 gives end 1000, then 1001 to 1499.
                    long end = Math.Min(descCount - 1, start + chunk);

                    List<DRow> descList = DLibConnector.DLibAPI.TableGetRows(descTable,
                        start, end, descQueryStr);

                    foreach (DRow tmpRow in descList)
                    {
                        DataRow curRow = tmpRow.ToDataRow();

                        // A row whose id is already cached replaces the earlier entry. A cast that
                        // fails throws out through the lock to the caller, and numRecords stays
                        // unchanged, so the next call starts again at the same index.
                        descCache[(int)curRow.GetValue("description id")] =
                            new DescriptionInfo
                            {
                                Description = (string)curRow.GetValue("description"),
                                OSVersion = (string)curRow.GetValue("os version")
                            };
                    }

                    start = end + 1;
                }

                LANDETROLog.LogInfo("Descriptions fetched ...");
                numRecords = descCount;
            }
        }



        /// <summary>
        /// Returns the description with each %N replaced by a value, or by an empty string when
        /// none is found. "\r\r\n" is first collapsed to "\r\n".
        /// </summary>
        public static string FormatDescription(string description, string osVersion, DataRow row)
        {
            //format the description
            description = description.Replace("\r\r\n", "\r\n");

            string argQuery = @"%{0}";

            bool done = false;
            bool checkExtendedTags = true;

            if (string.IsNullOrEmpty(osVersion))
            {
                // An empty OS version falls back to "6.0" for the extended-tag lookup.
                osVersion = "6.0";
            }

            // Counts down from 27 so longer placeholders are replaced first. If %1 went first,
            // "%12" would become the %1 value followed by "2".
            int i = 27;

            while (!done)
            {
                if (i < 0)
                {
                    done = true;
                }
                else
                {
                    string fieldName = "field ";

                    // Positional names have two digits: index 5 looks up "field 05" and index 12
                    // "field 12".
                    if (i < 10)
                    {
                        fieldName += "0";
                    }

                    fieldName += i.ToString();

                    string fieldVal = null;

                    if (row.HasCol(fieldName))
                    {
                        fieldVal = row.GetValue(fieldName).ToString();
                    }
                    else
                    {
                        if (osVersion != string.Empty)
                        {                            
                            if (checkExtendedTags)
                            {
                                // The lookup reports through this callback whether it found a key.
                                // Once it reports none, checkExtendedTags turns false and the
                                // remaining lower indices skip the lookup.
                                Action<bool> cb = delegate(bool hasKey)
                                {
                                    if (!hasKey)
                                    {
                                        // If the os is know but no key was found, probably a new OS
                                        // We should try default one
                                        checkExtendedTags = false;
                                    }
                                };
                                // The lookup uses the row's "name", or "default" when that column
                                // is absent, and its "version" as an int. A text version that does
                                // not parse, or a missing version column, counts as 0. A version
                                // of any other type leaves fieldName as the positional name.
                                if (row.HasCol("name"))
                                {
                                    if (row.HasCol("version"))
                                    {
                                        if (row.GetValue("version").IsString)
                                        {
                                            int versionValue;
                                            bool hasVersion = int.TryParse(row.GetValue("version").ToString(), out versionValue);
                                            if (!hasVersion)
                                            {
                                                versionValue = 0;
                                            }
                                            fieldName = EvtManagers.GetExtTagsMgr().GetTagName(
                                                            (int)row.GetValue("event id"),
                                                                versionValue,
                                                            osVersion,
                                                                (string)row.GetValue("name"),
                                                                i,
                                                                cb);
                                        }
                                        else if(row.GetValue("version").IsInteger)
                                        {
                                            fieldName = EvtManagers.GetExtTagsMgr().GetTagName(
                                                            (int)row.GetValue("event id"),
                                                                (int)row.GetValue("version"),
                                                            osVersion,
                                                                (string)row.GetValue("name"),
                                                                i,
                                                                cb);
                                        }
                                    }
                                    else
                                    {
                                        fieldName = EvtManagers.GetExtTagsMgr().GetTagName(
                                                        (int)row.GetValue("event id"),
                                                        0,
                                                        osVersion,
                                                            (string)row.GetValue("name"),
                                                            i,
                                                            cb);
                                    }
                                }
                                else
                                {
                                    fieldName = EvtManagers.GetExtTagsMgr().GetTagName(
                                                    (int)row.GetValue("event id"),
                                                    0,
                                                    osVersion,
                                                        "default",
                                                        i,
                                                        cb);
                                }

                                if (!string.IsNullOrEmpty(fieldName))
                                {
                                    // The mapped name is sanitized the same way as stored column
                                    // names before it is looked up in the row.
                                    fieldName = selmcrmi.DataStructure.FieldMappings.SanitizeFieldName(fieldName);

                                    if (row.HasCol(fieldName))
                                    {
                                        var value = row.GetValue(fieldName);

                                        if (value.IsString)
                                        {
                                            fieldVal = (string) value;
                                        }
                                    }

                                    // Fallback for a mapped column that is missing or not text: a
                                    // "<name> str" column is preferred, and otherwise the mapped
                                    // column's value is used as text.
                                    if (fieldVal == null)
                                    {
                                        if (row.HasCol(fieldName+" str"))
                                        {
                                            fieldName = fieldName + " str";
                                        }

                                        if (row.HasCol(fieldName))
                                        {
                                            fieldVal = row.GetValue(fieldName).ToString();
                                        }
                                    }
                                }
                            }
                        }
                    }

                    
                    if (fieldVal != null)
                    {
                        //actual query is from 1, not from 0
                        description = description.Replace(string.Format(argQuery, (i + 1).ToString()), fieldVal);
                    }
                    else
                    {
                        // A placeholder with no value is removed, so no raw %N is left for these
                        // indices.
                        description = description.Replace(string.Format(argQuery, (i + 1).ToString()), string.Empty);
                    }
                }
                
                i--;
            }

            return description;
        }
    }        
}
