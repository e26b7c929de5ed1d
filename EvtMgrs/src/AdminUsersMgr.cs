using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlServerCe;

using DLibCommon.DataSourceManagers;
using DLibCommon;
using CheckAdmin;

//check if the eventID needs special processing
//get list of tag positions and indexes for the specified event
//for each pair of name/domain, check if the user is admin

namespace EvtMgrs
{
    /// <summary>
    /// Decides whether the user named in an event is an administrator. Which events are checked,
    /// and at which tag positions, comes from a config file read once in the constructor.
    /// </summary>
    public class AdminUsersMgr
    {
        protected const string USER_IS_ADMIN_CONFIG_FILE = "toolcfg_customEvt.dat";

        //caches which computers belong to which domains
        protected Hashtable computerDomainList;
        /// <summary>
        /// Maps event id to a List&lt;int&gt; of tag positions, read in pairs: even index gives the
        /// username tag, odd index gives the domain tag.
        /// </summary>
        protected Hashtable customEventProcessingList;
        protected AdminChecker adminChecker;
        protected bool enableAdminChecks = true;



        public AdminUsersMgr()
        {
            // Both tables are synchronized wrappers. Multi-step updates still lock the table
            // itself, as ResetCache does.
            computerDomainList = Hashtable.Synchronized(new Hashtable());
            customEventProcessingList = Hashtable.Synchronized(new Hashtable());
            adminChecker = new AdminChecker();
            enableAdminChecks = CfgConnector.Nvps.WindowsCollector.EnableRefersAnAdmin;

            // When checks are disabled the config file is never read. Every public method then
            // returns its "disabled" value early.
            if (!enableAdminChecks)
            {
                LANDETROLog.LogInfo("Admin checks are disabled");
                return;
            }

            List<int> fieldPos = null;

            try
            {
                // The reader is closed when the try block is left, also when a line throws.
                using System.IO.StreamReader reader =
                    new System.IO.StreamReader(selmcrmi.Config.DataFolder + 
                        "\\" + USER_IS_ADMIN_CONFIG_FILE);
                
                string str = "";
                string[] tmp;
                char[] delimiter = new char[] { '/' };
                int eventID,fieldID;
                bool ok = true;
                LANDETROLog.LogInfo("Reading event entries from {0}", 
                    selmcrmi.Config.DataFolder + "\\" + USER_IS_ADMIN_CONFIG_FILE);

                // Each line has the form "eventID/pos/pos/...". Lines with no '/' or a non-numeric
                // event id are skipped silently.
                while (!reader.EndOfStream)
                {
                    ok = true;
                    str = reader.ReadLine();

                    tmp = str.Split(delimiter);

                    // A bare event id with no positions gives tmp.Length == 1, so it is ignored.
                    if (tmp.Length > 1 && int.TryParse(tmp[0], out eventID))
                    {
                        fieldPos = new List<int>();

                        for (int i = 1; i < tmp.Length; i++)
                        {
                            if (!int.TryParse(tmp[i], out fieldID))
                            {
                                ok = false;
                                break;
                            }

                            fieldPos.Add(fieldID);
                        }

                        // Positions must come in username/domain pairs. An odd count drops the
                        // whole line. For example, "4624/5/6" is kept, but "4624/5" is not.
                        if ((fieldPos.Count % 2) == 0)
                        {
                            if (ok)
                            {
                                // A later line for the same event id replaces the earlier one.
                                customEventProcessingList[eventID] = fieldPos;
                                LANDETROLog.LogInfo("Added {0} entries for event id {1}", fieldPos.Count, eventID);
                            }
                        }
                    }
                }

                reader.Close();
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: error reading the custom event file {0}, {1}", ex.Message,
                    ex.InnerException != null ? ex.InnerException.Message : "");
            }
        }


        /// <summary>
        /// Pass "*" to drop every cached domain. Null or empty does nothing. A domain not in the
        /// cache is ignored.
        /// </summary>
        public void ResetCache(string computerDomain)
        {
            if (computerDomain == null || computerDomain.Length == 0)
            {
                return;
            }

            if (computerDomain == "*")
            {
                lock (computerDomainList)
                {
                    // Each value is cleared before the outer table, so anyone holding a reference
                    // to an inner table also sees it emptied.
                    foreach (Hashtable table in computerDomainList.Values)
                    {
                        table.Clear();
                    }

                    computerDomainList.Clear();
                }

            }
            else if (computerDomainList.ContainsKey(computerDomain))
            {
                lock (computerDomainList)
                {
                    ((Hashtable)computerDomainList[computerDomain]).Clear();
                    computerDomainList.Remove(computerDomain);
                }
            }
        }


        /// <summary>
        /// This function processes some events and tries to determine if the user involved in generating the event
        /// is an admin. This is done on events which we know that  we have special meaning (for example workstation unlock)
        /// or for which we know that the SID cannor be tokenized in the rules engine.
        /// All such events processed here should be added to the config file USER_IS_ADMIN_CONFIG_FILE, which explains the 
        /// format to be used
        /// </summary>
        /// <param name="_extTags">tags from this position on</param>
        /// <returns>
        /// true - the user is admin
        /// false - not (also false on errors)
        /// </returns>
        public bool IsUserAdmin(int _eventID, string _machineName, DateTime _when, string _extTags)
        {
            bool ret = false;

            if (!enableAdminChecks)
            {
                return ret;
            }

            string username = "";
            string domain = "";
            string fullusername = "";

            try
            {
                if (!customEventProcessingList.ContainsKey(_eventID))
                {
                    return ret;
                }

                List<int> positions = (List<int>)customEventProcessingList[_eventID];

                if (positions == null)
                {
                    LANDETROLog.LogError("ERROR: null tag position list for event {0}", _eventID);
                    return ret;
                }

                int i;

                // Each pair is checked in order, and the first pair that resolves to an admin ends
                // the loop. A trailing username with no domain partner is never checked, but the
                // config loader prevents that case.
                for (i = 0; i < positions.Count; i++)
                {
                    if (i % 2 == 0)
                    {
                        username = ProcessMgr.GetTagByIndex(_extTags, positions[i]);

                        //remove the NetBIOS if we got one of those
                        if (_eventID == 673 || _eventID == 674)
                        {
                            int nb = username.IndexOf('@');

                            if (nb > 0)
                            {
                                username = username.Substring(0, nb);
                            }
                            LANDETROLog.LogInfo(" 673 - tags {0}, username {1}", _extTags, username);
                        }
                    }
                    else
                    {
                        domain = ProcessMgr.GetTagByIndex(_extTags, positions[i]);

                        if (_eventID == 673 || _eventID == 674)
                        {
                            // Keeps the first dotted label of the domain, its short name. For
                            // example, "CORP.EXAMPLE" becomes "CORP", and "A.B.C" becomes "A".
                            int last = domain.IndexOf('.');

                            if (last > 0)
                            {
                                domain = domain.Substring(0, last);
                            }
                        }

                        // An empty domain tag leaves a bare username. The string overload then
                        // prefixes it with the machine name.
                        if (domain.Length > 0)
                        {
                            fullusername = domain.ToUpperInvariant() + "\\" + username.ToUpperInvariant();
                        }
                        else
                        {
                            fullusername = username.ToUpperInvariant();
                        }

                        // Calls the string overload, which also uppercases the name and falls back
                        // to the machine as the domain.
                        ret = IsUserAdmin(fullusername, _machineName, _when);
                        LANDETROLog.LogInfo("Eevent {0}, username {1}, is admin {2}", _eventID, fullusername, ret);

                        if (ret)
                        {
                            return ret;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error checking if user is admin for event {2}, error: {0}, {1}",
                        ex.Message, 
                        ex.InnerException != null ? ex.InnerException.Message : "", _eventID);
            }

            return ret;
        }



        /// <param name="username">
        /// it can be in a form of DOMAIN\\username
        /// </param>
        public bool IsUserAdmin(string username, string machineName, DateTime _when)
        {
            bool ret = false;

            if (!enableAdminChecks)
            {
                return ret;
            }

            string domain = "";
            string user = "";

            try
            {
                if (username == null || username.Length == 0)
                {
                    LANDETROLog.LogWarning("NULL params in u:{0}", username);
                    return ret;
                }

                if (machineName != null)
                {
                    // The machine name serves both as the default domain and as the domain passed
                    // to AdminChecker.
                    domain = machineName.ToUpperInvariant();
                }

                //make sure it has domain on the name
                int start = username.IndexOf("\\");
                string query = username.ToUpperInvariant();

                // With no backslash the query becomes "MACHINE\USER". Any '@' in that name is left
                // untouched.
                if (start == -1)
                {
                    query = String.Format("{0}\\{1}", domain, query);
                }
                else
                {
                    // Only reached when the name already has a backslash. An '@' after position 0
                    // triggers the rewrite below.
                    int nb = query.IndexOf('@');

                    if (nb > 0)
                    {
                        // The part after '@' is taken before query is cut there.
                        user = query.Substring(nb + 1);
                        query = query.Substring(0, nb);
                        query = String.Format("{0}\\{1}", user, query);
                    }
                }

                ret = adminChecker.IsAdmin(query, domain, _when);

                LANDETROLog.LogInfo("User {0}, domain {1} is {2} admin", query, domain, 
                    ret ? "IS" : "is NOT");

            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error checking if user is admin {0}, {1}",
                    ex.Message, ex.InnerException != null ? ex.InnerException.Message : "");
            }

            return ret;
        }


        /// <summary>
        /// Process events that can tell us whether a local admin got created, or some other special
        /// event occured
        /// </summary>
        public bool ProcessEvent(uint _eventID, string _machine, string _relExtTags,
            DateTime _when)
        {
            // Disabled checks report success so callers carry on as normal.
            if (!enableAdminChecks)
            {
                return true;
            }

            return adminChecker.ProcessEvent(_eventID, _machine, _relExtTags, _when);
        }


        //finish checking a session log on machine
        public bool FinishCheckingSessionOnMachine(string _machine)
        {
            if (!enableAdminChecks)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(_machine))
            {
                // AdminChecker is always given the machine name in upper case. An empty or null
                // name returns false without calling it.
                adminChecker.FinishCheckingSessionOnMachine(_machine.ToUpperInvariant());

                return true;
            }

            return false;
        }
    }
}
