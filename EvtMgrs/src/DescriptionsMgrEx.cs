using System;
using System.Collections.Generic;
using System.Linq;

using DLibCommon;
using DLibConnector;
using DLibCommon.Interfaces;
using DLibCommon.Query;
using DLibCommon.Row;


namespace EvtMgrs
{
    /// <summary>
    /// Caches events' descriptions
    /// </summary>
    public class DescriptionsMgrEx
    {
        /// <summary>
        /// List of all known descriptions
        /// </summary>
        private Dictionary<DescriptionEntryEx, DescriptionEntryEx> lstDescriptions;
        /// <summary>
        /// List of all new descriptions
        /// </summary>
        private Dictionary<DescriptionEntryEx, DescriptionEntryEx> lstNewDescriptions;
        /// <summary>
        /// Descriptions indexed by description ID
        /// </summary>
        private Dictionary<int, DescriptionEntryEx> lstDescriptionsID;
        /// <summary>
        /// Random number generator used for description ID creation
        /// </summary>
        private System.Random generator;
        /// <summary>
        /// Database connection info parameter.
        /// Indicate null for connecting to the main database.
        /// </summary>
        private DConnectionInfo connInfo;
        /// <summary>
        /// Taken by every merge before the two caches' locks.
        /// </summary>
        private static readonly object mergeLock = new object();

        public string DatabaseID { get; private set; }

        /// <summary>
        /// Sets up the descriptions manager from db
        /// </summary>
        public DescriptionsMgrEx(DConnectionInfo connectionInfo = null)
        {
            // The whole setup runs under the instance lock, so no other locked member can see the
            // dictionaries before they are created.
            lock (this)
            {
                LANDETROLog.LogInfo("Initializing descriptions mgr");
                //seed the random number generator
                generator = new Random();
                connInfo = connectionInfo;
                // RetrieveConnection throws when no database is returned, so the null check below
                // never skips loading; a failed connection or load escapes the constructor as an
                // exception.
                IDBase dBase = RetrieveConnection();
                if (dBase != null)
                {
                    DatabaseID = dBase.Id;
                    //Load descriptions into memory
                    LANDETROLog.LogInfo("Loading descriptions from storage");
                    LoadDescriptionsFromStorage(dBase);
                }
            }
        }

        /// <summary>
        /// Opens the main database when no connection info was given, otherwise the one described
        /// by connInfo; throws rather than return null.
        /// </summary>
        private IDBase RetrieveConnection()
        {
            IDBase dBase;
            if (connInfo == null)
            {
                dBase = DLibAPI.GetMainDBase();
            }
            else
            {
                dBase = DLibAPI.DBaseOpen(connInfo);
            }

            if (dBase == null)
            {
                string message = string.Format("DescriptionsMgrEx could not connect to the {0} database.",
                    connInfo == null ? "main" : connInfo.Path + " - " + connInfo.Name);
                throw new Exception(message);
            }
            return dBase;
        }
        /// <summary>
        /// Queries the descriptions cache
        /// </summary>
        /// <param name="_eventID">Event ID</param>
        /// <param name="_publisherName">Publisher name</param>
        /// <param name="_osVersion">OS version</param>
        /// <param name="_languageID">Language ID</param>
        /// <param name="_flags">Description flags</param>
        /// <param name="descriptionID">Descriptoin ID</param>
        /// <returns>true - if desc exists</returns>
        public bool DoesDescriptionExist(int _eventID, String _publisherName, 
            String _osVersion, int _languageID, int _flags, byte eventVersion, out int descriptionID)
        {
            lock (this)
            {
                // Entries are matched by content (event id, publisher, OS version, language, event
                // version, flags), so the description text plays no part in the lookup.
                return DoesDescriptionExist(new DescriptionEntryEx(_eventID, _publisherName, _osVersion, _languageID, eventVersion, _flags),  out descriptionID);
            }
        }

        /// <summary>
        /// Adds a descriptions to the cache
        /// </summary>
        /// <param name="_eventID">Event ID</param>
        /// <param name="_publisherName">Publihser name</param>
        /// <param name="_osVersion">OS version</param>
        /// <param name="_languageID">Language ID</param>
        /// <param name="_flags">Description flags</param>
        /// <param name="_description">Description string</param>
        /// <param name="descriptionID">Description ID</param>
        /// <returns></returns>
        public bool AddDescription(int _eventID, String _publisherName, String _osVersion,int _languageID,
           byte eventVersion, int _flags, String _description, String _template, String _sourceHash,  out int descriptionID)
        {
            lock (this)
            {
                DescriptionEntryEx crtDesc = new DescriptionEntryEx(_eventID, _publisherName, _osVersion, _languageID, eventVersion, _flags);
                // Looks in both the stored and the unsaved dictionaries, so a description added
                // twice before synchronizing gets one ID.
                if (!DoesDescriptionExist(crtDesc, out descriptionID))
                {
                    //generate a new ID for the description
                    descriptionID = GenerateNewID(crtDesc);
                    // The key fields must be the same as crtDesc's, so lookups through the new
                    // entry match the check above.
                    DescriptionEntryEx newDesc = new DescriptionEntryEx(_eventID, _publisherName, _osVersion, _languageID, eventVersion, _flags, descriptionID, _description, _template, _sourceHash);
                    LANDETROLog.LogInfo("Adding a new description to the descriptions cache - id: {0}, key info: {1}", newDesc.DescriptionID, newDesc.DisplayKeyInformation());
                    // add it to descriptions list
                    lstNewDescriptions.Add(newDesc, newDesc);
                    // Registering the ID at once keeps GenerateNewID from handing the same ID to a
                    // second new description before synchronizing.
                    lstDescriptionsID.Add(newDesc.DescriptionID, newDesc);
                    LANDETROLog.LogInfo("Description added successfully to the descriptions cache - id: {0}.", newDesc.DescriptionID);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Synchronize newly descriptions in cache with the database
        /// </summary>
        public bool SynchronizeDescriptions()
        {
            lock (this)
            {
                // Nothing pending counts as success, with no database access.
                if (lstNewDescriptions.Count == 0)
                {
                    return true;
                }
                try
                {
                    //get the database connection
                    IDBase dBase = RetrieveConnection();

                    IDTable tblDescriptions = null;
                    List<DRow> rowsArr = null;
                    try
                    {
                        // The table is taken from the database that connInfo names, the main one
                        // when it is null.
                        tblDescriptions = dBase.GetTable("descriptions");
                    }
                    catch (Exception e)
                    {
                        LANDETROLog.LogError("Cannot connect to descriptions table to synchronize descriptions. Error details: {0}, {1}", e.Message, e.InnerException != null ? e.InnerException.Message : "");
                        return false;
                    }
                    // create n new rows
                    rowsArr = DLibAPI.MainDBaseCreateNRows("descriptions", lstNewDescriptions.Count);
                    int idx = 0;
                    foreach (DescriptionEntryEx crtDesc in lstNewDescriptions.Values)
                    {
                        DRow newRow = rowsArr[idx++];
                        // set the event id cell
                        newRow.SetValue("event id", ByteConverter.ToByteArray(crtDesc.EventID));
                        // set the publisher name cell
                        if (crtDesc.PublisherName.Length > 0)
                        {
                            // An empty publisher name, description or template leaves its cell
                            // unset; loading reads an unset publisher name back as an empty
                            // string.
                            newRow.SetValue("publisher name", ByteConverter.ToByteArray(crtDesc.PublisherName));
                        }
                        // set the os version cell
                        newRow.SetValue("os version", ByteConverter.ToByteArray(crtDesc.OSVersion));
                        // set the language id
                        newRow.SetValue("language id", ByteConverter.ToByteArray(crtDesc.LanguageID));
                        // set the description version
                        newRow.SetValue("description version", ByteConverter.ToByteArray(crtDesc.EventVersion));
                        // set the flags
                        newRow.SetValue("flags", ByteConverter.ToByteArray(crtDesc.Flags));
                        // set the description id cell
                        newRow.SetValue("description id", ByteConverter.ToByteArray(crtDesc.DescriptionID));
                        // set the description
                        if (crtDesc.Description.Length > 0)
                        {
                            newRow.SetValue("description", ByteConverter.ToByteArray(crtDesc.Description));
                        }
                        // set the template
                        if (crtDesc.Template.Length > 0)
                        {
                            newRow.SetValue("template", ByteConverter.ToByteArray(crtDesc.Template));
                        }
                        // set the source hash for the event instance to which the description is bound
                        newRow.SetValue("source hash", ByteConverter.ToByteArray(crtDesc.SourceHash));
                    }
                    // insert the new rows
                    LANDETROLog.LogInfo("Saving {0} new descriptions into file storage.", rowsArr.Count);
                    // Entries move to lstDescriptions only after Insert returns; if it throws,
                    // they stay pending and the next call tries them again.
                    tblDescriptions.Insert(rowsArr);
                    LANDETROLog.LogInfo("Saved {0} new descriptions into file storage.", rowsArr.Count);
                    // add the new descriptions to the list of synchronized ones
                    foreach (DescriptionEntryEx crtDesc in lstNewDescriptions.Values)
                    {
                        lstDescriptions.Add(crtDesc, crtDesc);
                    }
                    // clear the new descriptions list
                    lstNewDescriptions.Clear();

                    // the entire operation was a success
                    return true;
                }
                catch (Exception exc)
                {
                    LANDETROLog.LogError("ERROR: unexpected error synchronizing descriptions {0}, {1}", exc.Message, exc.StackTrace != null ? exc.StackTrace.ToString() : "");
                }
                return false;
            }
        }

        /// <summary>
        /// Loads the descriptions from storage
        /// </summary>
        private void LoadDescriptionsFromStorage(IDBase dBase)
        {
                // Fresh dictionaries replace any previous state, so after a reload the pending
                // descriptions are gone.
                lstDescriptions = new Dictionary<DescriptionEntryEx, DescriptionEntryEx>();
                lstNewDescriptions = new Dictionary<DescriptionEntryEx, DescriptionEntryEx>();
                lstDescriptionsID = new Dictionary<int, DescriptionEntryEx>();
                IDTable tblDescriptions = null;
                DRow tblRow = null;
                long nrOfDescsInTable = 0;
                try
                {
                    // clear the descriptions list
                    lstDescriptions.Clear();
                    tblDescriptions = dBase.GetTable("descriptions");
                    // add the publisher name dynamic column if it is missing
                    if (!tblDescriptions.Info.HasCol("publisher name"))
                    {
                        tblDescriptions.AddDynamicColumn("publisher name", System.TypeCode.String, false);
                    }
                    // add the language id dynamic column if it is missing
                    if (!tblDescriptions.Info.HasCol("language id"))
                    {
                        tblDescriptions.AddDynamicColumn("language id", System.TypeCode.Int32, false);
                    }
                    // add the description version dynamic column if it is missing
                    if (!tblDescriptions.Info.HasCol("description version"))
                    {
                        tblDescriptions.AddDynamicColumn("description version", System.TypeCode.Byte, false);
                    }

                    //Descriptions query
                    int retFilterCount;
                    string retFilterDesc;
                    var query = DLibAPI.TableAddQuery(tblDescriptions, null, null, out retFilterCount, out retFilterDesc, EvaluationPolicy.None, QueryCompileMode.None);
                    tblDescriptions.RunQuery(query, true);
                    nrOfDescsInTable = tblDescriptions.QueryGetResultsCount(query);

                    LANDETROLog.LogInfo("Found {0} descriptions in the database", nrOfDescsInTable);

                    // maximum rows returned per search
                    int batchCount = 0;
                    int processedDescs = 0;
                    if (nrOfDescsInTable > 0)
                    {
                        // Rows are read in pages of at most 10000; 25000 rows give reads of
                        // 0-9999, 10000-19999 and 20000-24999.
                        int maxRowsPerQuery = 10000;

                        long remainingRows = nrOfDescsInTable;
                        // Starts at -1 so the first page begins at row 0; after each page it holds
                        // the index of the last row requested.
                        long crtFirstRow = -1;
                        LANDETROLog.LogInfo("Parsing rows...");
                        while (remainingRows > 0)
                        {
                            long desiredRows = remainingRows > maxRowsPerQuery ? maxRowsPerQuery : remainingRows;
                            LANDETROLog.LogInfo("Retrieve rows from {0} to {1}", crtFirstRow + 1, crtFirstRow + desiredRows);
                            // A null result throws inside the loop and is caught below, which
                            // stops loading with the rows read so far.
                            List<DRow> rowsArr = DLibAPI.TableGetRows(tblDescriptions, crtFirstRow + 1, crtFirstRow + desiredRows, query);
                            LANDETROLog.LogInfo("Retrieved {0} rows", rowsArr != null ? rowsArr.Count : -111111111);
                            crtFirstRow += desiredRows;

                            // cycle through all returned rows
                            for (int idxRow = 0; idxRow < rowsArr.Count; idxRow++)
                            {
                                // we keep a logical table index 
                                int tblRowIndex = (int)crtFirstRow - (int)desiredRows + 1 + idxRow;
                                // get current row
                                
                                LANDETROLog.LogInfo("*** At row index {0}, lastrow is {1}", idxRow, crtFirstRow);
                                tblRow = rowsArr[idxRow];
                                // parse values from current row
                                DescriptionEntryEx crtDescription =
                                    new DescriptionEntryEx(ByteConverter.ToInt32(tblRow.GetValue("event id")),
                                        //publisher name might be null
                                        tblRow.HasValue("publisher name") ? ByteConverter.ToString((tblRow.GetValue("publisher name"))) : String.Empty,
                                        ByteConverter.ToString((tblRow.GetValue("os version"))),
                                        //language ID might be null
                                        tblRow.HasValue("language id") ? ByteConverter.ToInt32((tblRow.GetValue("language id"))) : -1,
                                        //description version might also be null
                                        tblRow.HasValue("description version") ? ByteConverter.ToByte(tblRow.GetValue("description version")) : (byte)255,
                                        ByteConverter.ToInt32((tblRow.GetValue("flags"))),
                                        ByteConverter.ToInt32((tblRow.GetValue("description id"))),
                                        ByteConverter.ToString((tblRow.GetValue("description"))),
                                        ByteConverter.ToString((tblRow.GetValue("template"))),
                                        ByteConverter.ToString((tblRow.GetValue("source hash"))));

                                LANDETROLog.LogInfo("### At row index {0}, lastrow is {1}", idxRow, crtFirstRow);

                                // Duplicates by content or by ID are logged and the first row read
                                // wins; both dictionaries can then hold different counts.
                                if (!lstDescriptions.ContainsKey(crtDescription))
                                {
                                    LANDETROLog.LogInfo("Adding description by content to cache, table index {0}, key info -> {1}", tblRowIndex, crtDescription.DisplayKeyInformation());
                                    lstDescriptions.Add(crtDescription, crtDescription);
                                }
                                else
                                {
                                    LANDETROLog.LogWarning("Existing description by content at table index {0},  key info -> {1}.", tblRowIndex, crtDescription.DisplayKeyInformation());
                                }
                                if (!lstDescriptionsID.ContainsKey(crtDescription.DescriptionID))
                                {
                                    LANDETROLog.LogInfo("Adding description by id to cache, table index {0}, id: {1}", tblRowIndex, crtDescription.DescriptionID);
                                    lstDescriptionsID.Add(crtDescription.DescriptionID, crtDescription);
                                }
                                else
                                {
                                    LANDETROLog.LogWarning("Existing description id at table index {0}, id: {1}.", tblRowIndex, crtDescription.DescriptionID);
                                }
                                processedDescs++;
                            }
                            remainingRows -= desiredRows;
                            batchCount++;
                            LANDETROLog.LogWarning("Batch finished - remaining rows {0}.", remainingRows);
                        }

                    }
                    LANDETROLog.LogInfo("Processed {0}/{1} descriptions from storage, in {2} batches. Obtained {3} id entries and {4} content entries.",
                        processedDescs, nrOfDescsInTable, batchCount, lstDescriptionsID.Count, lstDescriptions.Count);
                }
                catch (Exception exc)
                {
                    // Errors are logged and thrown on, so no caller goes on with a partly loaded
                    // or empty cache.
                    LANDETROLog.LogError("ERROR: unexpected error loading descriptions from storage:{0}, {1}", exc.Message, exc.InnerException != null ? exc.InnerException.Message : "");
                    throw;
                }
        }

        #region Internal functionality
        /// <summary>
        /// Checks if a description exists
        /// </summary>
        /// <param name="crtDesc">Description reference</param>
        /// <returns>True if it exists, false otherwise</returns>
        private bool DoesDescriptionExist(DescriptionEntryEx crtDesc, out int descriptionID)
        {
            // Returns -1 in descriptionID when no match is found.
            descriptionID = -1;
            DescriptionEntryEx refDesc = null;
            // try to find a existing desc
            if (lstDescriptions.TryGetValue(crtDesc, out refDesc))
            {
                // if found, return true
                descriptionID = refDesc.DescriptionID;
                return true;
            }
            // try to find non-synchronized desc
            else if (lstNewDescriptions.TryGetValue(crtDesc, out refDesc))
            {
                descriptionID = refDesc.DescriptionID;
                // if found, return true
                return true;
            }
            // else return false
            return false;
        }

        /// <summary>
        /// Generates a new ID for the description
        /// </summary>
        private int GenerateNewID(DescriptionEntryEx crtDesc)
        {
            // start by computing the cache object hash code
            int id = crtDesc.GetHashCode();
            // Only IDs already in lstDescriptionsID count as taken; it holds both loaded and
            // pending IDs.
            while (lstDescriptionsID.ContainsKey(id))
            {
                LANDETROLog.LogWarning("Must generate a different description id, as candidate {0} is already used.", id);
                id = generator.Next();
            }
            return id;
        }
        #endregion

        /// <summary>
        /// Merges this cache with another cache into this one.
        /// </summary>
        /// <param name="sourceDescriptionCache">Cache that is going to be merged with another</param>
        /// <param name="sourceIDsIntoDestinationMapping">Source IDS into destination mapping</param>
        /// <returns>true - if successful, false otherwise</returns>
        public bool MergeWith(DescriptionsMgrEx sourceDescriptionCache, out Dictionary<int, int> sourceIDsIntoDestinationMapping)
        {
            // One merge at a time, so two caches merged into each other cannot each hold one lock
            // and wait for the other.
            lock (mergeLock)
            lock (this)
            {
                sourceIDsIntoDestinationMapping = new Dictionary<int, int>();
                LANDETROLog.LogInfo("Merging description caches...");
                bool success = true;
                int retDescriptionID;
                int sDescId;
                // Both caches stay locked for the whole copy, so neither changes while it is read.
                lock (sourceDescriptionCache)
                {
                    if (lstNewDescriptions.Count > 0)
                    {
                        LANDETROLog.LogWarning("MergeInto called but the destination cache is not synchronized. Synchronizing first.");
                        // Both sides are synchronized first so that the source's lstDescriptions
                        // covers all its entries and the destination starts clean.
                        SynchronizeDescriptions();
                    }
                    if (sourceDescriptionCache.lstNewDescriptions.Count > 0)
                    {
                        LANDETROLog.LogWarning("MergeInto called but the source cache is not synchronized. Synchronizing first.");
                        sourceDescriptionCache.SynchronizeDescriptions();
                    }
                    // go through all the descriptions in the source cache database
                    LANDETROLog.LogInfo("Merging {0} descriptions from source into destination.", sourceDescriptionCache.lstDescriptions.Count);
                    foreach (DescriptionEntryEx crtDescription in sourceDescriptionCache.lstDescriptions.Values)
                    {
                        sDescId = crtDescription.DescriptionID;
                        // add the current description, or map it to the one that is already here
                        success = AddDescription(crtDescription.EventID, crtDescription.PublisherName, crtDescription.OSVersion, crtDescription.LanguageID, 
                            crtDescription.EventVersion, crtDescription.Flags, crtDescription.Description, crtDescription.Template, crtDescription.SourceHash, out retDescriptionID)
                            || DoesDescriptionExist(crtDescription, out retDescriptionID);
                        // abort on errors
                        if (!success)
                        {
                            LANDETROLog.LogWarning("Adding description from source caused an error in the destination cache. Description key is: {0}",
                                crtDescription.DisplayKeyInformation());
                            break;
                        }
                        //save the mapping of the source description ID into the destination
                        sourceIDsIntoDestinationMapping.Add(sDescId, retDescriptionID);
                    }
                }
                // if the operation was a success
                if (success)
                {
                    LANDETROLog.LogInfo("Cache merge successful, syncronizing destination database.");
                    // synchronize the database
                    success = SynchronizeDescriptions();
                }
                // if at this point the operation was not a success
                // we try to revert to the serialized state
                if (!success)
                {
                    LANDETROLog.LogWarning("Merge was unsuccessful, reverting to the serialized state.");
                    // On failure the in-memory state is rebuilt from the database, dropping
                    // anything added but not saved; RetrieveConnection throws rather than return
                    // null.
                    IDBase dBase = RetrieveConnection();
                    if (dBase != null)
                    {
                        LoadDescriptionsFromStorage(dBase);
                    }
                    else
                    {
                        LANDETROLog.LogError("Unable to revert to previous descriptions cache state, because a destination database connection could not be established.");
                    }
                }
                return success;
            }
        }
    }
}
