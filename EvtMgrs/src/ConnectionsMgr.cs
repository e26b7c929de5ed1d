/*
 * Keeps a reference-counted table of Windows network connections to remote shares, keyed by UNC
 * path, so several callers can share one connection per machine and share. OpenConnection reuses a
 * cached entry once a probe shows the path still answers. Otherwise it picks credentials from the
 * machine's or its group's settings, calls WNetAddConnection2 and registers the entry.
 * ReleaseConnection drops a reference and cancels the connection when asked and none remain, or at
 * once when forced, and CloseIdleConnections sweeps entries untouched for an hour. Every read and
 * write of the table here happens under a lock on it, and that lock is reentrant, so nested
 * release calls made while it is held do not block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;
using System.Collections;

using Microsoft.Win32;

using selmcrmi;
using selmcrmi.ComputersSettings;

namespace EvtMgrs
{
    /// <summary>
    /// Reference count and last-use time for one open remote path. The count starts at zero and the
    /// constructor adds the first reference, so a new entry holds one. Each AddReference or Release
    /// also stamps lastReferenceTime, which the idle sweep reads.
    /// </summary>
    internal class ConnectionInfo
    {
        /// <summary>
        /// Public so ConnectionsMgr.CloseIdleConnections can compare it with the current time; it
        /// is set from DateTime.Now, local time.
        /// </summary>
        public DateTime lastReferenceTime;
        protected int refCount;
        protected string remoteName;

        public ConnectionInfo(string _remoteName) 
        {
            lastReferenceTime = DateTime.Now;
            remoteName = _remoteName;
            AddReference();
        }

        public void AddReference()
        {
            // Interlocked keeps the count correct when two threads change it at once; the logged
            // value is read afterwards and may already include another thread's change.
            System.Threading.Interlocked.Increment(ref refCount);
            lastReferenceTime = DateTime.Now;

            LANDETROLog.LogInfo("Added reference to {0}; remaining usage ref {1}", remoteName, refCount);
        }

        
        public void Release()
        {
            System.Threading.Interlocked.Decrement(ref refCount);
            // Releasing also refreshes the time, so an entry that was just released is not treated
            // as idle for another MINUTES_TO_IDLE minutes.
            lastReferenceTime = DateTime.Now;

            LANDETROLog.LogInfo("Released reference to {0}; remaining usage ref {1}", remoteName, refCount);
        }


        /// <summary>
        /// A count of zero or less reports false, which lets ReleaseConnection remove and close the
        /// entry.
        /// </summary>
        public bool IsInUse()
        {
            return refCount > 0;
        }


        public string RemoteName 
        {
            get { return remoteName; }
        }
    }



    /// <summary>
    /// Entries live in each instance's own table, so reference counts are shared only among callers
    /// that use the same instance.
    /// </summary>
    public class ConnectionsMgr 
    {
        #region WNetAddConnection2() declarations
        /// <summary>
        /// P/Invoke to the wide-character WNetAddConnection2 in mpr.dll; connection failures come
        /// back as a Win32 error code, with zero meaning success.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]

        private static extern int WNetAddConnection2(ref NETRESOURCE lpNetResource, string lpPassword, string lpUsername, int dwFlags);

        /// <summary>
        /// Win32 NETRESOURCE values for a generic display type, a connectable resource and any
        /// resource type, so the same call serves IPC$ and disk shares.
        /// </summary>
        static int RESOURCEDISPLAYTYPE_GENERIC = 0;
        static int RESOURCEUSAGE_CONNECTABLE = 1;
        static int RESOURCETYPE_ANY = 0x00000000;

        /// <summary>
        /// Win32 results that OpenConnection accepts as success. 1219 means a session to that
        /// server already exists under other credentials, so the path is still usable.
        /// </summary>
        public static int NO_ERROR = 0;
        public static int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;
        /// <summary>
        /// Returned when no Win32 call produced a code, for example after an exception.
        /// </summary>
        public static int E_FAIL = -1;

        /// <summary>
        /// ReleaseConnection calls this with force set, so open files on the connection do not stop
        /// the close; the race path in OpenConnection calls it without force.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);
        #endregion

        /// <summary>
        /// Entries whose last reference change is at least this many minutes old are picked up by
        /// CloseIdleConnections.
        /// </summary>
        static int MINUTES_TO_IDLE = 60;

        //keep track of connections

        protected Hashtable connections = Hashtable.Synchronized(new Hashtable());


        public ConnectionsMgr() 
        {
        }


        /// <summary>
        /// Returns NO_ERROR when the path is ready, whether reused or newly opened, and E_FAIL or a
        /// Win32 code otherwise. Each NO_ERROR return adds one reference, which the caller gives
        /// back through ReleaseConnection with the same machine and share.
        /// </summary>
        public int OpenConnection(string _machine, string _shareName, string _computerGroup)
        {
            int result = E_FAIL;
            // A cached entry whose probe failed; a new connection takes it over with its references.
            ConnectionInfo fail = null;

            // An empty share name selects IPC$, for example "\\SRV1\IPC$", while a share name
            // "Logs" gives "\\SRV1\Logs"; this string is the table key. A null share name throws
            // at the length check below, and the catch makes the method return E_FAIL.
            string remoteName = "\\\\" + _machine + "\\IPC$";
            

            try
            {
                if (_shareName.Length != 0)
                {
                    remoteName = "\\\\" + _machine + "\\" + _shareName;
                }

                lock (connections)
                {
                    //open connections
                    if (connections.ContainsKey(remoteName))
                    {
                        //we already have a connection opened for this computer to this share                
                        //in this case return NO ERROR_SESSION_CREDENTIAL_CONFLICT as well
                        //check if the connection is fine and the share is still there

                        fail = (ConnectionInfo)connections[remoteName];
                        // A cached hit counts as a new reference before the path is probed. If the
                        // probe fails, the forced release below drops the whole entry, and the new
                        // connection keeps its count, so the other holders' releases still match.
                        result = NO_ERROR;
                        fail.AddReference();

                        try
                        {
                            // Turns "\\m\IPC$" into the admin share "\\m\C$" to test reachability.
                            // For other share names the path is unchanged, so the share itself is
                            // probed.
                            string localName = remoteName.EndsWith("\\IPC$") ? remoteName.Substring(0, remoteName.Length - 4) + "C$" : remoteName;

                            // Exists reports false instead of throwing for most unreachable paths,
                            // so a missing share and a lost connection both lead to the reset
                            // below.
                            DirectoryInfo dirInfo = new DirectoryInfo(localName);

                            if (!dirInfo.Exists)
                            {
                                LANDETROLog.LogWarning("Share doesn't exist anymore {0}. Connection will be reset", 
                                    remoteName);
                                result = E_FAIL;
                            }
                            else
                            {
                                LANDETROLog.LogInfo("{0} is accessible", remoteName);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            LANDETROLog.LogWarning("Could not connect to the share anymore {0}, error: {1}. Connection will be reset", remoteName, ex.Message);
                            result = E_FAIL;
                        }

                        // The forced release removes the entry and cancels the connection at once,
                        // whatever its count. The lock on connections is already held here and is
                        // taken again inside, which C# locks allow.
                        if (result != NO_ERROR)
                        {
                            //share doesn't exist, work out the network connection
                            ReleaseConnection(remoteName, true, true);
                        }
                    }
                }



                // Reached on a cache miss or after a failed probe; in the second case fail still
                // holds the old entry.
                if (result != NO_ERROR)
                {
                    //create a new connection
                    NETRESOURCE share = new NETRESOURCE();

                    share.lpRemoteName = remoteName;
                    share.dwUsage = RESOURCEUSAGE_CONNECTABLE;
                    share.dwDisplayType = RESOURCEDISPLAYTYPE_GENERIC;
                    share.dwType = RESOURCETYPE_ANY;

                    share.lpProvider = null;
                    share.lpComment = null;
                    share.lpLocalName = null;



                    //determine what account we need to use
                    string username = "";
                    string password = "";

                    ComputersManager cm = new ComputersManager();

                    //check if a custom computer 
                    ComputerInfo ci = cm.GetComputerByName(_machine);

                    // Credentials come from the machine's own settings, from its group's settings
                    // when the machine inherits them, or from the named group when the machine has
                    // no settings of its own. When none is found both values stay empty.
                    if (ci == null)
                    {
                        //the target machine doesn't have custom credentials                    
                        //check the group

                        if (_computerGroup != null && _computerGroup.Length > 0)
                        {
                            ComputerGroupInfo gi = cm.GetGroupByName(_computerGroup);

                            if (gi != null)
                            {
                                username = gi.UserName;
                                password = gi.Password;
                            }
                        }
                    }
                    else
                    {
                        //use the computer custom credentials
                        username = ci.UserName;
                        password = ci.Password;

                        if (ci.InheritCredentials)
                        {
                            //use the group credentials
                            ComputerGroupInfo gi = cm.GetGroup(ci.GroupId);

                            username = gi.UserName;
                            password = gi.Password;
                        }
                    }

                    //now make up the domain\username from what we've got

                    int index = username.IndexOf('@');
                    // A name such as "scan@CORP" splits into user "scan" and domain "CORP".
                    // Without '@' the domain is the machine name, so "scan" on SRV1 becomes
                    // "SRV1\scan". A name that already holds a backslash is passed unchanged.
                    string domain = _machine;

                    if (index > 0)
                    {
                        if (index < username.Length)
                        {
                            domain = username.Substring(index + 1);
                        }
                        
                        username = username.Substring(0, index);
                    }

                    if (username.Length > 0 && username.IndexOf('\\') == -1)
                    {
                       username = String.Format("{0}\\{1}", domain, username);
                    }
                    

                    // Empty credentials are passed as null, so the API falls back to the current
                    // user's context. Flags 0 means the connection is not remembered for later
                    // logons.
                    result = WNetAddConnection2(ref share, 
                        password.Length > 0 ? password : null, 
                        username.Length > 0 ? username : null, 
                        0);


                    // Both codes count as success; result is set to NO_ERROR below, so callers
                    // only see zero.
                    if (result == NO_ERROR || result == ERROR_SESSION_CREDENTIAL_CONFLICT)
                    {
                        LANDETROLog.LogInfo("Connection opened to {0}, return code {1}", remoteName, result);
                        //enable LANguard logging on the machine, to enable real time collection
                        EnableLANguardLogging(_machine);

                        

                        // A reused entry keeps its count, already raised by one for this caller,
                        // and a new entry starts at one.
                        ConnectionInfo info = fail ?? new ConnectionInfo(remoteName);

                        lock (connections)
                        {
                            // The table was unlocked during the network call, so another thread
                            // may have added the same path meanwhile.
                            if (!connections.ContainsKey(remoteName))
                            {
                                connections[remoteName] = info;
                            }
                            else
                            {
                                //this should never happen
                                LANDETROLog.LogInfo("Another thread already opened a connection to  {0}", remoteName);
                                // Another thread registered the same path first. This connection
                                // is cancelled, without force, and the retry reuses its entry.
                                WNetCancelConnection2(remoteName, 0, false);
                                return OpenConnection(_machine, _shareName, _computerGroup);
                            }
                        }

                        result = NO_ERROR;
                    }
                    else
                    {
                        // Win32Exception only turns the code into readable text here; it is not
                        // thrown.
                        Win32Exception ex = new Win32Exception(result);
                        LANDETROLog.LogError("ERROR: error opening connection to {0}, error {1}", 
                            remoteName, ex.Message);
                    }
                }
            }
            catch (System.Exception ex)
            {
                LANDETROLog.LogError("ERROR:unexpected error openning connection to {2}. error: {0}, {1}",
                    ex.Message, ex.InnerException != null ? ex.InnerException.Message : "", remoteName);
            }


            return result;
        }


        /// <summary>
        /// Builds the same key as OpenConnection, so the arguments must match the ones used to
        /// open. This length check sits outside any try, so a null share name throws to the caller.
        /// </summary>
        public int ReleaseConnection(string _machine, string _shareName, bool _closeIfNotUsedAnymore, bool _forceClosingConnection)
        {
            string remoteName = "\\\\" + _machine + "\\IPC$";

            if (_shareName.Length != 0)
            {
                remoteName = "\\\\" + _machine + "\\" + _shareName;
            }

            return ReleaseConnection(remoteName, _closeIfNotUsedAnymore, _forceClosingConnection);

        }


        /// <summary>
        /// Without force, drops one reference and, when _closeIfNotUsedAnymore is set and none
        /// remain, removes the entry and cancels the connection. With force, removes the entry and
        /// cancels whatever the count. An unknown path is still cancelled when forced, and
        /// otherwise only reports NO_ERROR.
        /// </summary>
        public int ReleaseConnection(string _fullShareName, bool _closeIfNotUsedAnymore, 
            bool _forceClosingConnection)
        {
            int result = E_FAIL;
            string remoteName = _fullShareName;

            try
            {
                bool close = _forceClosingConnection;
                ConnectionInfo info = null;

                lock (connections)
                {
                    //don't close the connection if we still have references to it, just decrease the
                    //reference count, but check the clean idle connections from time to time
                    if (connections.ContainsKey(remoteName))
                    {
                        if (_forceClosingConnection)
                        {
                            connections.Remove(remoteName);
                        }
                        else
                        {
                            info = (ConnectionInfo)connections[remoteName];
                            info.Release();

                            if (_closeIfNotUsedAnymore && !info.IsInUse())
                            {
                                close = true;
                                connections.Remove(remoteName);
                            }
                        }
                    }
                }

                // The network call runs outside the lock, after the entry has left the table, so
                // other threads are not held up by it.
                if (close)
                {
                    // The result is the Win32 code of the cancel and may be nonzero; the entry is
                    // already out of the table either way.
                    result = WNetCancelConnection2(remoteName, 0, true);

                    Win32Exception ex = new Win32Exception(result);

                    LANDETROLog.LogInfo("Closed connection to {0}, result {1}", remoteName, ex.Message);
                }
                else
                {
                    LANDETROLog.LogInfo("Released reference of connection to {0}", remoteName);

                    result = NO_ERROR;
                }
            }
            catch (System.Exception ex)
            {
                LANDETROLog.LogError("ERROR:unexpected error releasing connection to {2}. error: {0}, {1}",
                    ex.Message, ex.InnerException != null ? ex.InnerException.Message : "", _fullShareName);
            }

            return result;
        }



        /// <summary>
        /// Each entry idle for MINUTES_TO_IDLE or more gives up one reference and is closed only if
        /// that leaves none. An entry still held by callers stays open, and its time is refreshed
        /// by the release.
        /// </summary>
        public void CloseIdleConnections()
        {
            try
            {
                lock (connections)
                {
                    // Iterates a copy of the values because ReleaseConnection may remove entries,
                    // and changing a Hashtable while it is enumerated throws.
                    foreach (ConnectionInfo info in new ArrayList(connections.Values))
                    {
                        //if not used since MINUTES_TO_IDLE mins, close the connection
                        if ((DateTime.Now - info.lastReferenceTime).TotalMinutes >= MINUTES_TO_IDLE)
                        {
                            LANDETROLog.LogInfo("Connection to {0} possible idled", info.RemoteName);
                            ReleaseConnection(info.RemoteName, true, false);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                LANDETROLog.LogError("ERROR:unexpected error closing idle connections. error: {0}, {1}",
                    ex.Message, ex.InnerException != null ? ex.InnerException.Message : "");
            }
        }

        
        /// <summary>
        /// Opens the remote registry and sets EventLog=1 under the first LANDETRO subkey whose name
        /// contains "LNSS". A missing or unreachable key does nothing.
        /// </summary>
        protected void EnableLANguardLogging(string machine)
        {
            RegistryKey hklm = null;
            RegistryKey lnssCfg = null;
            RegistryKey landetro = null;

            try
            {
                // Failures to reach the remote registry end in the catch below, and the keys
                // opened so far are closed after it.
                hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machine);

                if (hklm == null) 
                {
                    //check if LNSS installed
                    LANDETROLog.LogError("ERROR opening remote registry on machine {0} to check for LNSS",
                        machine);

                    return;
                }


                //check if LANDETRO key exists
                try
                {
                    landetro = hklm.OpenSubKey("SOFTWARE\\LANDETRO");
                }
                catch (Exception ex)
                {
                    LANDETROLog.LogInfo("LANDETRO reg key not accessible on machine {0}, err {1}",
                        machine, ex.Message);
                    // An exception with an empty message leaves the try once the reason has been
                    // logged. The catch logs only exceptions that carry text.
                    throw new Exception("", null);
                }

                if (landetro == null)
                {
                    LANDETROLog.LogInfo("LANDETRO reg key not present on machine {0}", machine);
                    throw new Exception("", null);
                }

                //find key that has LNSS

                string[] nameList = landetro.GetSubKeyNames();

                string found = "";

                // Takes the first subkey name containing "LNSS" in the order the registry returns
                // them; Contains matches case-sensitively.
                foreach (string name in nameList)
                {
                    if (name.Contains("LNSS"))
                    {
                        found = name;
                        break;
                    }
                }

                if (found.Length == 0)
                {
                    LANDETROLog.LogInfo("LNSS reg key not present on machine {0}", machine);
                    throw new Exception("", null);
                }


                LANDETROLog.LogInfo("Found LNSS reg key {1} on machine {0}", machine,
                    @"SOFTWARE\LANDETRO\" + found + @"\Config");
                // Opened writable because SetValue needs write access; null means the Config
                // subkey is missing.
                lnssCfg = hklm.OpenSubKey(@"SOFTWARE\LANDETRO\" + found + @"\Config", true);

                // The int 1 is written as a DWORD value.
                if (lnssCfg != null)
                {
                    //set the key to log event log messages
                    lnssCfg.SetValue("EventLog", 1);
                    LANDETROLog.LogInfo("LNSS logging enabled on machine {0}", machine);
                }
                else
                {
                    LANDETROLog.LogWarning("Could not open the LNSS key on machine {0}", machine);
                }

            }
            catch (Exception ex)
            {
                if (ex.Message.Length != 0)
                {
                    LANDETROLog.LogError("ERROR: unexpected error opening remote registry on {2} to check if LNSS is present, {0}, {1}",
                        ex.Message, ex.InnerException != null ? ex.InnerException.Message : "",
                        machine);
                }
            }


            // Keys are closed after the try, so the early exits and the errors both release their
            // handles.
            if (landetro != null)
            {
                landetro.Close();
            }

            if (lnssCfg != null)
            {
                lnssCfg.Close();
            }

            if (hklm != null)
            {
                hklm.Close();
            }
             
        }

    }

}
