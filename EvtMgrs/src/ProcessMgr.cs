/*
 * Keeps, for each machine, an in-memory table of running processes built from process creation and
 * exit events, and answers which user owns the process behind a later event. The outer table maps
 * an uppercased machine name to a table keyed by process ID. Both tables are wrapped by
 * Hashtable.Synchronized, and steps that touch several entries also lock the per-machine table.
 * Each add or remove made by ProcessEvent rewrites that machine's file in the data folder, and
 * LoadDataForMachine rebuilds the table from that file, so loading is expected before a machine's
 * events arrive. UnloadDatatForMachine drops the table from memory and leaves the file in place.
 */
using System;
using System.IO;
using System.Collections;
using System.ServiceProcess;
using System.Diagnostics;
using System.Globalization;



namespace EvtMgrs
{
    public class ProcessMgr
    {

        /// <summary>
        /// Maps an uppercase machine name to a Hashtable of process ID to ProcessInstance.
        /// </summary>
        protected Hashtable processes;

        /// <summary>
        /// Creates and registers an empty table the first time a machine is seen. This happens
        /// under the outer lock, so two callers cannot add the same machine twice.
        /// </summary>
        protected Hashtable GetProcessesByMachine(string _machine)
        {
            string machine = _machine.ToUpperInvariant();
            lock (processes)
            {
                if (processes.ContainsKey(machine))
                    return (Hashtable)processes[machine];
                else
                {
                    Hashtable pByMachine = Hashtable.Synchronized(new Hashtable());
                    processes.Add(machine, pByMachine);
                    return pByMachine;
                }
            }
        }
        /// <summary>
        /// A process with an ID already in the table replaces the old entry. The parent link is
        /// made only if the parent ID is already present, so whether a link exists depends on
        /// insertion order.
        /// </summary>
        protected void AddProcess(string _machine, ProcessInstance _process, bool _saveDataToFile)
        {
            Hashtable procsByMachine = GetProcessesByMachine(_machine);
            if (procsByMachine == null)
                return;
            lock (procsByMachine)
            {
                procsByMachine[_process.ProcessID] = _process;
                if (procsByMachine.ContainsKey(_process.ParentProcessID))
                {
                    _process.SetParentProcess((ProcessInstance)procsByMachine[_process.ParentProcessID]);
                }
            }
            // Loading from the file passes false, which keeps the file from being rewritten while
            // it is still being read.
            if(_saveDataToFile)
                SaveDataForMachine(_machine);
            LANDETROLog.LogInfo("Added process {0} - {1} to machine {2}", _process.ProcessName, _process.ProcessID, _machine);
        }

        protected void RemoveProcess(string _machine, int _processID)
        {
            Hashtable procsByMachine = GetProcessesByMachine(_machine);
            if (procsByMachine == null)
                return;

            lock (procsByMachine)
            {
                if (procsByMachine.ContainsKey(_processID))
                    procsByMachine.Remove(_processID);
            }
            // Saves even when the ID was not present, so the file matches the table after every
            // exit event.
            SaveDataForMachine(_machine);
            LANDETROLog.LogInfo("Removed process {0} from machine {1}", _processID, _machine);
        }

        protected ProcessInstance GetProcessByMachine(string _machine, int _processID)
        {
            Hashtable procsByMachine = GetProcessesByMachine(_machine);
            if (procsByMachine == null)
                return null;
            lock (procsByMachine)
            {
                if (procsByMachine.ContainsKey(_processID))
                    return (ProcessInstance)procsByMachine[_processID];
            }
            return null;
        }

        /// <summary>
        /// When several processes share a name, returns the first match in Hashtable enumeration
        /// order, which is unspecified. The search name is lowercased to match the stored form.
        /// </summary>
        protected ProcessInstance GetProcessByMachine(string _machine, string _processName)
        {
            Hashtable procsByMachine = GetProcessesByMachine(_machine);
            string processName = _processName.ToLowerInvariant();
            if (procsByMachine == null)
                return null;
            lock (procsByMachine)
            {
                foreach (ProcessInstance pInfo in procsByMachine.Values)
                {
                    if (pInfo.ProcessName == processName)
                        return pInfo;
                }
            }
            return null;
        }


        public ProcessMgr()
        {
            processes = Hashtable.Synchronized(new Hashtable());
        }


        /// <summary>
        /// Splits on "%@" and "~%", dropping empty pieces, then splits the chosen piece on '@' and
        /// '~'. Three parts give the middle one, so "a@b~" yields "b". More than three parts give
        /// the text after the first '@' up to the last '~', so "x@a~b~" yields "a~b". Fewer than
        /// three parts give an empty string, and so does an index past the end, which also logs a
        /// warning.
        /// </summary>
        public static string GetTagByIndex(string _tags, int _index)
        {
            string sValue = "";
            string[] sep = {"%@","~%"};
            // format
            // ~%System.Object Array%@63344~%user~%%
            string[] sTagValues = _tags.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            string sTagValue = "";
            if (sTagValues.Length <= _index)
            {
                LANDETROLog.LogWarning("Cannot find tag index {0} in tags {1}", _index, _tags);
                return sValue;
            }
            char[] sep2 = { '@', '~' };

            sTagValue = sTagValues[_index];
            sTagValues = sTagValues[_index].Split(sep2);
            if (sTagValues.Length == 3)
            {
                sValue = sTagValues[1];
            }
            else if (sTagValues.Length > 3)
            {
                // mail extended tags containg @ ~ needing special parsing 

                int lastIndex = sTagValue.IndexOf('@');
                sTagValue = sTagValue.Substring(lastIndex + 1);
                lastIndex = sTagValue.LastIndexOf('~');
                sTagValue = sTagValue.Substring(0,lastIndex);
                sValue = sTagValue;


            }
            return sValue;

        }
        /// <summary>
        /// Handles only events 5154 to 5159 and 5031; any other event returns an empty owner with
        /// _selmid left null.
        /// </summary>
        public string GetProcessOwnerForEvent(int _eventID, string _machine, string _relTags, out string _selmid)
        {
            string sRet = "";
            _selmid = null;
            
            try
            {
                if ((_eventID < 5154) || (_eventID > 5159))
                {
                    if (_eventID != 5031)
                        return sRet;
                }
                // at position 1 is the process name
                // format
                // ~%System.Object Array%@63344~%user~%%

                string procName = GetTagByIndex(_relTags, 1);                
                int processID = 0;
                ProcessInstance processInfo = null;
                string pidStringValue;
                // For the range events, tag 0 holds the process ID. It is read as hex after a "0x"
                // prefix and as decimal otherwise, so "0x162e" gives 5678. Event 5031 has no ID,
                // and an ID that is not found falls back to a lookup by the name in tag 1.
                if (_eventID != 5031)
                {
                    pidStringValue = GetTagByIndex(_relTags, 0);
                    int.TryParse(pidStringValue.StartsWith("0x") ? pidStringValue.Substring(2) : pidStringValue,
                        pidStringValue.StartsWith("0x") ? NumberStyles.HexNumber : NumberStyles.Any, 
                        NumberFormatInfo.InvariantInfo, out processID);
                    processInfo = GetProcessByMachine(_machine, processID);
                }
                if (processInfo == null)
                    processInfo = GetProcessByMachine(_machine, procName);

                if (processInfo != null)
                {
                    _selmid = processInfo.SELMID;
                    return processInfo.OwnerName;
                }



            }
            catch (System.Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error getting proces owner for event {2}, machine {3}, tags {4}, {0}, {1}",
                    ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "",
                    _eventID,_machine,_relTags);

            }
            return sRet;
        }

        /// <summary>
        /// Accepts only 4688, which adds a process, 4689, which removes one, and 4608, which
        /// empties the machine's table. Any other ID is logged and ignored.
        /// </summary>
        public void ProcessEvent(int _eventID, string _machine, DateTime _eventTime, string _relTags, string _selmID)
        {
            if ((_eventID != 4688) && (_eventID != 4689) && (_eventID != 4608))
            {
                LANDETROLog.LogWarning("Process event id {0} from machine {1} not suitable for processing", _eventID, _machine);
                return;
            }
            // create process with state
            //Event Data
            //1.Machine name
            //2.New Process ID
            //3.Creator Process ID
            //4.SubjectUserName
            //5.SubjectDomainName
            //6.SubjectUserID
            //7.	Creator Subject
            //8.Creator Elevation
            //9.New Image File Name
            //<Data Name="ProcessName">%%1834</Data>
            int processID = 0;
            int parentPID = 0;
            int elevation = 0;
            string processName = "";
            string ownerUserName = "";
            // The table is cleared but the file is not rewritten here. The old file stays until
            // the next add or remove saves over it, and a reload before then brings the old
            // processes back.
            if (_eventID == 4608) // restart of the machine
            {
                // clean the cache
                Hashtable procsByMachine = GetProcessesByMachine(_machine);
                lock (procsByMachine)
                {
                    procsByMachine.Clear();
                }
                LANDETROLog.LogInfo("RESET machine detected, cleared all the processes from the cache for machine {0}",_machine);
                return;
            }
            // value id format
            //<Data Name="NewProcessId">0x162e</Data>
            //<Data Name="ParentProcessId">0x6e0</Data>
            if (_eventID == 4688)
            {
                LANDETROLog.LogInfo("Processing event 4688 for machine {0}, tags {1}", _machine, _relTags);

                // format ~xy~value1~za~value2 
                // ~%0x162e%@0x6e0~%S-1-5-18~%OWNER-PC~%0x16103deb~%SYSTEM~%WORKGROUP~%0x3e7~%$102~%%

                string pidStringValue = GetTagByIndex(_relTags, 7);
                // Tag 7 is the parent ID and tag 4 the new process ID; both are parsed the same
                // way as the ID in GetProcessOwnerForEvent.
                int.TryParse(pidStringValue.StartsWith("0x") ? pidStringValue.Substring(2) : pidStringValue,
                        pidStringValue.StartsWith("0x") ? NumberStyles.HexNumber : NumberStyles.Any,
                        NumberFormatInfo.InvariantInfo, out parentPID);

                string tagValue = GetTagByIndex(_relTags, 4);
                int.TryParse(tagValue.StartsWith("0x") ? tagValue.Substring(2) : tagValue,
                        tagValue.StartsWith("0x") ? NumberStyles.HexNumber : NumberStyles.Any,
                        NumberFormatInfo.InvariantInfo, out processID);

                // A digit anywhere after the first character picks the type: '1' gives Default,
                // otherwise '2' gives Elevated. A '3' is checked last and overrides both, so "x23"
                // ends as Limited. If none of these digits appears, elevation stays 0.
                string tokenType = GetTagByIndex(_relTags, 6);
                if (tokenType.IndexOf('1') > 0)
                    elevation = (int)ProcessTraceElevationType.Default;
                else if (tokenType.IndexOf('2') > 0)
                    elevation = (int)ProcessTraceElevationType.Elevated;
                if (tokenType.IndexOf('3') > 0)
                    elevation = (int)ProcessTraceElevationType.Limited;

                processName = GetTagByIndex(_relTags, 5);
                // The owner is built as tag 2, a backslash, then tag 1; the constructor then
                // uppercases it.
                ownerUserName = GetTagByIndex(_relTags, 2) + "\\" + GetTagByIndex(_relTags, 1);

                ProcessInstance pInfo = new ProcessInstance(_machine,processName, ownerUserName,
                     processID, elevation, parentPID,_eventTime, _selmID);


                this.AddProcess(_machine, pInfo,true);            
            }
            else
            {
                LANDETROLog.LogInfo("Processing event 4689 for machine {0}, tags {1}", _machine, _relTags);
                // Tag 5 holds the ID of the exiting process; if it fails to parse, ID 0 is
                // removed.
                string pidStringValue = GetTagByIndex(_relTags, 5);
                int.TryParse(pidStringValue.StartsWith("0x") ? pidStringValue.Substring(2) : pidStringValue,
                        pidStringValue.StartsWith("0x") ? NumberStyles.HexNumber : NumberStyles.Any,
                        NumberFormatInfo.InvariantInfo, out processID);
                this.RemoveProcess(_machine, processID);
            }
        }

        /// <summary>
        /// Reads the file "{machine}_PR.dat" in the configured data folder; if it cannot be opened,
        /// the table is left as it is. Each readable line is added on top of the current table
        /// without saving, so entries not in the file stay, and malformed lines are skipped.
        /// </summary>
        public void LoadDataForMachine(string _machine)
        {
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(String.Format(@"{0}\{1}_PR.dat",
                    selmcrmi.Config.DataFolder_OperationalEVTScanData, _machine));
            }
            catch (System.Exception ex)
            {
                LANDETROLog.LogInfo("Process file doesn't exist for machine {0}",_machine);
                LANDETROLog.LogException(ex);

            
                return ;
            }
            try
            {
                while (!sr.EndOfStream)
                {
                    String sLine = sr.ReadLine();
                    ProcessInstance pInstance =ProcessInstance.GetInstanceFromString(sLine,_machine);
                    if(pInstance != null)
                        this.AddProcess(_machine, pInstance,false);
                }
                sr.Close();
                LANDETROLog.LogInfo("Succesfully loaded processes for machine {0}",_machine);

            }
            catch (System.Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error loading processes for machine {2}.Error: {0}, {1}",
                    ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "",_machine);
                }

        
        }
        /// <summary>
        /// Rewrites the whole file from the table while holding the table's lock, so no add or
        /// remove can change it mid-write. The file name uses the machine name as passed, not
        /// uppercased.
        /// </summary>
        public void SaveDataForMachine(string _machine)
        {
            try
            {
                StreamWriter sw = new StreamWriter(String.Format(@"{0}\{1}_PR.dat",
                    selmcrmi.Config.DataFolder_OperationalEVTScanData, _machine));
                Hashtable procsByMachine = GetProcessesByMachine(_machine);
                lock(procsByMachine)
                {
                    foreach (ProcessInstance pInfo in procsByMachine.Values)
                    {
                        pInfo.SaveDataToFile(sw);
                    }
                }
                sw.Flush();
                sw.Close();
                LANDETROLog.LogInfo("Succesfully serialized processes for machine {0}", _machine);
            }
            catch (System.Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error saving processes for machine {2}.Error: {0}, {1}",
                    ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "",_machine);
            }
        
        }

        /// <summary>
        /// Returns "N/A" when no process with that name is known.
        /// </summary>
        public string GetUserNameForProcess(string _machine, string _processName)
        {
            string userName = "N/A";
            ProcessInstance pInfo = GetProcessByMachine(_machine, _processName);
            if (pInfo != null)
                return pInfo.OwnerName;
            return userName;
        }
        public string GetUserNameForProcess(string _machine, int _processID)
        {
            string userName = "N/A";
            ProcessInstance pInfo = GetProcessByMachine(_machine, _processID);
            if (pInfo != null)
                return pInfo.OwnerName;
            return userName;
        }
        /// <summary>
        /// Clears only memory. The file stays, and the next access for this machine starts from an
        /// empty table.
        /// </summary>
        public void UnloadDatatForMachine(string _machine)
        {
            lock (processes)
            {
                if (processes.ContainsKey(_machine.ToUpperInvariant()))
                    processes.Remove(_machine.ToUpperInvariant());
            }
            LANDETROLog.LogInfo("Unloaded the data for machine {0}", _machine);
        }
    }
}
