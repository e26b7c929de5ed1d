/*
 * Records one process seen on a machine: its name, owner, IDs, elevation type, start time and the
 * given selmID. It also stores whether the admin users manager says the owner was an admin at
 * start time. SaveDataToFile and GetInstanceFromString form a round trip through one '@'-separated
 * text line, which ProcessMgr uses for its per-machine files. The machine name is not part of that
 * line and is supplied again on load.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Globalization;

namespace EvtMgrs
{
    public class ProcessInstance
    {

        protected string machineName;
        protected string processName;
        protected string ownerUserName;
        protected string selmID;
        protected int processID;
        protected int elevation = (int)ProcessTraceElevationType.Default;
        protected DateTime startTime;
        protected DateTime stopTime;
        protected bool isUserAdmin = false;
        protected int parent_pid;
        protected ProcessInstance parentProcess = null;

        /// <summary>
        /// Process names are stored lowercase, and owner and machine names uppercase; lookups rely
        /// on this. If the admin check throws, the error is logged and the process counts as run by
        /// a non-admin.
        /// </summary>
        public ProcessInstance(string _machineName, string _processName, string _ownerUserName, int _pid, 
            int _elevation, int _parent_pid, DateTime _startTime,string _selmID)
        {
            processName = _processName.ToLowerInvariant();
            ownerUserName = _ownerUserName.ToUpperInvariant();
            machineName = _machineName.ToUpperInvariant();
            processID = _pid;
            elevation = _elevation;
            parent_pid = _parent_pid;
            startTime = _startTime;
            selmID = _selmID;
            IntPtr systemMachine = Marshal.StringToHGlobalAuto(machineName);
            IntPtr systemUserName = Marshal.StringToHGlobalAuto(ownerUserName.ToUpperInvariant());
            try
            {
                this.isUserAdmin = EvtManagers.GetAdminUsersMgr().IsUserAdmin(ownerUserName, machineName, _startTime);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error checking if user {0} is admin.Error: {1}, {2}",
                    ownerUserName, ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "");                
            }
            Marshal.FreeHGlobal(systemMachine);
            Marshal.FreeHGlobal(systemUserName);
        }

        /// <summary>
        /// ProcessMgr sets this only when the parent ID is already in the machine table at the
        /// moment this process is added.
        /// </summary>
        public void SetParentProcess(ProcessInstance _process)
        {
            parentProcess = _process;
        }


        /// <summary>
        /// Only Limited counts as not elevated. Default, Elevated and the zero left by an unparsed
        /// token type all return true.
        /// </summary>
        protected bool IsProcessElevated()
        {
            return (elevation == (int)ProcessTraceElevationType.Limited) ? false : true;
        }
        public bool IsProcessRunningUnderAdmin()
        {
            return this.isUserAdmin;
        }

        public string ProcessName { get { return processName; } }
        public int ProcessID { get { return processID; } }
        public int ParentProcessID 
        { 
            get 
            {
                return parent_pid;
            } 
        }
        public string OwnerName { get { return ownerUserName; } }
        public string SELMID { get { return selmID; } }
        public void SaveDataToFile(StreamWriter _file)
        {
            try
            {
                // Writes eight fields, each followed by '@', as
                // name@pid@owner@parentpid@isAdmin@elevation@start@selmID@. Every line therefore
                // ends with '@' and splits into nine parts, the last one empty.
                String sDataLine = String.Format("{0}@{1}@{2}@{3}@{4}@{5}@{6}@{7}@", processName, processID, ownerUserName, parent_pid,
                    this.isUserAdmin, this.elevation, startTime.ToString("G",DateTimeFormatInfo.InvariantInfo), selmID);
                _file.WriteLine(sDataLine);

            }
            catch (System.Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error saving process to file on machine  {2}. Error: {0}, {1}",
                    ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "", machineName);
            }

            
        }

        /// <summary>
        /// Logs and returns null for a line that does not split into exactly nine parts, so any
        /// field that contains '@' makes the line unreadable.
        /// </summary>
        public static ProcessInstance GetInstanceFromString(string _serializedInfo, string _machine)
        {
            ProcessInstance pRet = null;
            try
            {
                char[] sep = {'@'};
                string[] values = _serializedInfo.Split(sep);
                if(values.Length != 9)
                {
                    LANDETROLog.LogWarning("Cannot load process info for machine {0}, info {1}",_machine,_serializedInfo);
                    return null;
                }

                // Numbers that fail to parse stay 0, and a start time that fails to parse becomes
                // DateTime.MinValue; neither rejects the line.
                int pid = 0;
                int parentpid = 0;
                int elevation = 0;
                int.TryParse(values[1], out pid);
                int.TryParse(values[3],out parentpid);
                int.TryParse(values[5],out elevation);
                bool isAdmin = false;
                DateTime dtStartTime;
                DateTime.TryParseExact(values[6],"G",DateTimeFormatInfo.InvariantInfo,DateTimeStyles.None,out dtStartTime);

                isAdmin = (values[4].ToUpperInvariant() == "TRUE") ? true : false;
               
                // Building through the constructor applies the name casing again and repeats the
                // admin check for the stored start time.
                pRet = new ProcessInstance(_machine, values[0], values[2], pid, elevation, parentpid, dtStartTime,values[7]);

            }
            catch(Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error loading process from string {3} on machine  {2}. Error: {0}, {1}",
                    ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "", _machine, _serializedInfo);                
            }

            return pRet;
       
        }
    


    }
}
