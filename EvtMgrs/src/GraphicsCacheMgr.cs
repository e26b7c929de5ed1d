/*
 * Collects dashboard events of four kinds (critical events, logons, network filtering and service
 * changes) into in-memory buffers, then periodically writes them, grouped and counted, to cache
 * repositories. Callers push events through the Add methods, which normalize the fields, cut the
 * time to the hour and append to a buffer under that buffer's own lock. The constructor wires one
 * BackgroundWorker and one 5-second timer per buffer, and each tick runs the matching Maintain
 * method. That method first purges rows older than seven days once 168 hours have passed since its
 * last purge, then collapses the buffer into one row per set of identical fields, upserts it and
 * swaps in an empty List. A separate background thread purges the monitoring repository on its own
 * 30-second loop, and computer groups are memoized in a synchronized table that is re-fetched
 * every 60 seconds.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.Collections;
using System.Threading;
using System.Net;
using selmcrmi;
using Encryption;
using System.ComponentModel;
using System.Collections.Generic;
using SqliteCacheRepositories;
using SqliteCacheRepositories.Model;
using SqliteCacheRepositories.Data;
using System.Linq;
using System.Timers;
using System.IO;
using selmcrmi.ComputersSettings;
using Timer = System.Timers.Timer;

namespace EvtMgrs
{
    public class GraphicsCacheMgr
    {
        /// <summary>
        /// Minimum age in seconds of lastCRMICheck before GetComputerGroupForComputer re-fetches
        /// the group of every cached computer.
        /// </summary>
        protected const int CRMI_CACHE_REFRESH_INTERVAL = 60; // seconds
        /// <summary>
        /// Purge gate: a Maintain method deletes expired rows only when at least this many hours
        /// have passed since its last purge; with the 1980 start values the first tick purges.
        /// </summary>
        protected const int MAINTENANCE_INTERVAL = 168; // hours, 1 week
        /// <summary>
        /// Rows dated before now minus this many days are deleted; e.g. a purge at noon on day 10
        /// drops anything before noon on day 3.
        /// </summary>
        protected const int MAINTENANCE_TIMEFRAME = 7; // days
        /// <summary>
        /// Status codes that AddServiceEvent writes to TopService.Flag; an event ID that matches no
        /// status case leaves the flag at 0.
        /// </summary>
        protected const int SERVICE_FAILED_TO_START = 2;
        protected const int SERVICE_HUNG_ON_START = 5;
        protected const int SERVICE_STARTED = 1;
        protected const int SERVICE_STOPPED = 3;
        protected const int SERVICE_STOPPED_UNEXPECTEDLY = 4;
        protected const string SQL_MAINTENANCE = "DELETE FROM {0} WHERE EVENT_DATE < CONVERT(datetime, '{1}', 120)";

        

        /// <summary>
        /// Static, so the refresh clock is shared by every instance; the 1980 start makes the first
        /// lookup take the refresh branch, which then finds the table empty and falls through to a
        /// single fetch.
        /// </summary>
        protected static DateTime lastCRMICheck = new DateTime(1980, 1, 1);

        /// <summary>
        /// Keys are computer names upper-cased with ToUpperInvariant, values are group names from
        /// the computer manager; an empty lookup result is never stored.
        /// </summary>
        protected Hashtable cacheComputerGroupInfo; // used to map CRMI info (computer-group) and for a reset interval
        protected Hashtable cacheObjects;
        /// <summary>
        /// Per-buffer time of the last purge, read and written only by the matching Maintain
        /// method; it is set after the delete, so a purge that throws leaves it unchanged and the
        /// next tick tries again.
        /// </summary>
        protected DateTime lastMaintenanceTimeCriticalEvents = new DateTime(1980, 1, 1);
        protected DateTime lastMaintenanceTimeLogons = new DateTime(1980, 1, 1);
        protected DateTime lastMaintenanceTimeNetFiltering = new DateTime(1980, 1, 1);
        protected DateTime lastMaintenanceTimeServices = new DateTime(1980, 1, 1);
        protected bool maintainCriticalEventsCache = true;
        

        protected Thread maintainCriticalEventsDashboardCache;

        protected bool maintainLogonsCache = true;
        protected Thread maintainLogonsDashboardCache;
        protected bool maintainNetFilteringCache = true;
        protected Thread maintainNetfilteringDashboardCache;
        /// <summary>
        /// Read under syncRoot by the NSM loop after each pass; once it reads false the loop ends
        /// without sleeping.
        /// </summary>
        protected bool maintainNSMCache = true;
        protected Thread maintainNSMDashboardCache;
        protected bool maintainServicesCache = true;
        protected Thread maintainServicesDashboardCache;
        /// <summary>
        /// One worker per buffer; the timer handlers check IsBusy, so a tick that finds the
        /// previous flush still running skips instead of starting another.
        /// </summary>
        private BackgroundWorker maintainCriticalEventsWorker;
        private BackgroundWorker maintainLogonsWorker;
        private BackgroundWorker maintainNetFilteringsWorker;
        private BackgroundWorker maintainTopServicesWorker;
        /// <summary>
        /// Typed as IEnumerable but assigned a List at every assignment, which the Add methods cast
        /// back in order to append; guarded by lockerCriticalEvent.
        /// </summary>
        private IEnumerable<CriticalEvent> bufferCriticalEvents = new List<CriticalEvent>();
        private IEnumerable<Logon> bufferLogons = new List<Logon>();
        private IEnumerable<NetFiltering> bufferNetFilterings = new List<NetFiltering>();
        private IEnumerable<TopService> bufferTopServices = new List<TopService>();
        /// <summary>
        /// Source of computer and group records for GetComputerInfoFromCRMI.
        /// </summary>
        private ComputersManager computerMgr = new ComputersManager();
        /// <summary>
        /// Separate lock objects are used rather than the buffer fields, because each flush assigns
        /// a new List to the field and a lock on the old instance would not exclude writers to the
        /// new one.
        /// </summary>
        private object lockerLogon = new object();
        private object lockerNetFiltering = new object();
        private object lockerTopService = new object();
        private object lockerCriticalEvent = new object();
        /// <summary>
        /// Guards reads and writes of maintainNSMCache between the NSM thread and any other thread.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// All background work starts here, so an instance begins flushing and purging as soon as
        /// it is constructed; the NSM thread starts only if CreateNSMeventsConnection returns an
        /// open connection.
        /// </summary>
        public GraphicsCacheMgr()
        {
            LANDETROLog.LogInfo("GraphicsCacheMgr ctor.");

            // The synchronized wrappers make single reads and writes thread-safe; the explicit
            // lock blocks in GetComputerGroupForComputer also keep the refresh loop and new
            // inserts from interleaving.
            cacheObjects = Hashtable.Synchronized(new Hashtable());
            cacheComputerGroupInfo = Hashtable.Synchronized(new Hashtable());

            // StartMaintainCriticalEvents wires the logons worker and StartMaintainLongonsEvents
            // the critical-events worker, so between them all four buffers still get a worker and
            // a timer.
            StartMaintainCriticalEvents();
            StartMaintainLongonsEvents();
            StartMaintainServicesEvents();
            StartMaintainNetFilteringEvents();
            StartMaintainNSMEvents(CreateNSMeventsConnection());
        }

        /// <summary>
        /// Normalizes a critical event and appends it to bufferCriticalEvents for the next flush;
        /// nothing reaches storage here. The computer name loses everything from its first dot
        /// unless it parses as an IP address, the group is resolved from the name as passed in, and
        /// the time is cut to the hour. Any exception, including one from a null computer, is
        /// logged and swallowed.
        /// </summary>
        public bool AddImportantEvent(int eventID, DateTime eventTime, string computer, string ruleName, string tableSource, int securityLevel)
        {
            LANDETROLog.LogInfo("New Row - AddImportantEvent");

            // If anonymize data option is set = 1 ,do not cache it
            if (EncryptionSettings.AnonymizeData)
                return false;

            // Every return path yields false, so callers cannot use the result to tell whether the
            // event was buffered.
            bool retVal = false;     // Since server cache is disabled for now, function should return false


            try
            {
                LANDETROLog.LogInfo("Processing critical event {0}", eventID);

                CriticalEvent logEntry = new CriticalEvent();
                logEntry.AlertLevel = securityLevel;

                int slashIndex = computer.IndexOf('.');
                if (slashIndex < 0)
                {
                    logEntry.Computer = computer;
                }
                else
                {
                    //Check if it is IP address
                    IPAddress address;
                    if (!(IPAddress.TryParse(computer, out address)))
                        logEntry.Computer = computer.Substring(0, slashIndex);
                    else
                        logEntry.Computer = computer;
                }

                logEntry.TableSource = tableSource;
                logEntry.RuleName = ruleName;
                logEntry.ComputerGroup = "N/A";

                // Overwrites the N/A default; the lookup can return an empty string, which is then
                // stored as the group.
                logEntry.ComputerGroup = GetComputerGroupForComputer(computer);

                // Cutting to the hour lets events from the same hour merge at flush; e.g. 14:37:22
                // becomes 14:00:00 on the same day.
                DateTime auxTime = new DateTime(eventTime.Year, eventTime.Month, eventTime.Day, eventTime.Hour, 0, 0);
                logEntry.EventDate = auxTime;

                bool lockTaken = false;
                try
                {
                    // Monitor.Enter with a lockTaken flag works like a lock statement; the flag
                    // makes Exit run only if the lock was really acquired.
                    Monitor.Enter(lockerCriticalEvent, ref lockTaken);

                    ((List<CriticalEvent>)bufferCriticalEvents).Add(logEntry);
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(lockerCriticalEvent);
                }

            }

            catch (Exception err)
            {
                LANDETROLog.LogError("ERROR: unexpected error adding important event to cache {0}, {1}", err.Message, (err.InnerException == null ? string.Empty : err.InnerException.Message));
            }


            return retVal;
        }

        /// <summary>
        /// Turns logon audit events into Logon rows. IDs 528 to 540, apart from 538, read user and
        /// domain from extTags[0] and [1]; 4624 and 4625 read them from extTags[5] and [6]; any
        /// other ID returns without buffering. Only 528, 540 and 4624 count as succeeded. A list
        /// too short for those indexes throws, and the error is caught and logged, so that event is
        /// lost.
        /// </summary>
        public bool AddLogonEvent(int eventID, DateTime eventTime, string computer, Boolean inWorkHours, List<string> extTags)
        {
            LANDETROLog.LogInfo("New Row - AddLogonEvent");

            // If anonymize data option is set = 1 ,do not cache it
            if (EncryptionSettings.AnonymizeData)
                return false;

            bool retVal = false;     // Since server cache is disabled for now, function should return false

            try
            {

                LANDETROLog.LogInfo("Processing logon event {0}", eventID);

                bool logonSucceeded = false;
                string userName = string.Empty;
                string domain = string.Empty;

                // 538 lies inside the 528 to 540 range, so it has to be rejected before the range
                // test.
                if (eventID == 538) return retVal;

                // e.g. 529 with extTags ["alice", "CORP"] gives user CORP\alice with Succeeded 0,
                // while 528 with the same tags gives Succeeded 1.
                if (eventID >= 528 && eventID <= 540)
                {
                    userName = extTags[0]; // userName
                    domain = extTags[1]; // domain
                    switch (eventID)
                    {
                        case 528:
                        case 540:
                            logonSucceeded = true;
                            break;
                        default:
                            break;
                    };

                }
                else if (eventID == 4624) //EventWinLogonSuccess = 4624                                   
                {
                    // WIN: Logon Success
                    userName = extTags[5]; // userName
                    domain = extTags[6]; // domain
                    logonSucceeded = true;

                }
                else if (eventID == 4625) //EventWinLogonFail = 4625 
                {
                    // WIN: Logon/Logoff failed                                   
                    userName = extTags[5]; // userName
                    domain = extTags[6]; // domain
                }
                else
                    return retVal;

                // e.g. domain "CORP" and user "alice" give "CORP\alice"; an empty domain keeps the
                // bare "alice".
                if (domain.Length > 0)
                    userName = domain + @"\" + userName;

                Logon logonEventInteractive = new Logon();
                logonEventInteractive.Computer = computer;
                // An empty user name becomes N/A, so every such logon on one computer in the same
                // hour merges into one row at flush.
                if (userName.Length > 0)
                    logonEventInteractive.Username = userName;
                else
                    logonEventInteractive.Username = "N/A";
                // Booleans are stored as 1 and 0, and these ints are part of the grouping key at
                // flush.
                logonEventInteractive.InWorkHours = inWorkHours ? 1 : 0;
                logonEventInteractive.Succeeded = logonSucceeded ? 1 : 0;

                // Same cut to the hour as the other Add methods; minutes and seconds are dropped.
                int hour = eventTime.Hour;
                int minute = 0;

                DateTime auxTime = new DateTime(eventTime.Year, eventTime.Month, eventTime.Day, hour, minute, 0);
                logonEventInteractive.EventDate = auxTime;


                bool lockTaken = false;
                try
                {
                    Monitor.Enter(lockerLogon, ref lockTaken);

                    ((List<Logon>)bufferLogons).Add(logonEventInteractive);
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(lockerLogon);
                }

            }
            catch (Exception err)
            {
                LANDETROLog.LogError("ERROR: unexpected error adding logon event to cache {0}, {1}", err.Message, (err.InnerException == null ? string.Empty : err.InnerException.Message));
            }

            return retVal;
        }

        /// <summary>
        /// Buffers only event 5156; every other ID returns before any parsing. Fields come from
        /// fixed positions in relExtTags: 1 application, 2 direction, 3 source address, 5 remote
        /// address, 6 port, 7 protocol. The processing message is logged only after the append
        /// succeeds.
        /// </summary>
        public bool AddNetworkEvent(int eventID, DateTime eventTime, string computer, string userName, List<string> relExtTags)
        {
            LANDETROLog.LogInfo("New Row - AddNetworkEvent");

            // If anonymize data option is set = 1 ,do not cache it
            if (EncryptionSettings.AnonymizeData)
                return false;

            bool retVal = false;     // Since server cache is disabled for now, function should return false

            if (eventID != 5156)
                return retVal;

            try
            {
                string sourceIP = relExtTags[3];
                string remoteIp = relExtTags[5];
                // Text starting with an upper-case "I" (e.g. "Inbound") gives 0, anything else
                // gives 1, including a lower-case "inbound".
                int direction = relExtTags[2].StartsWith("I") ? 0 : 1;
                int tmpVal = 0;
                // TryParse sets tmpVal to 0 on failure, so an unparsable port or protocol is
                // stored as 0 instead of dropping the event; e.g. "443" gives 443, "any" gives 0.
                int.TryParse(relExtTags[6], out tmpVal);
                int port = tmpVal;
                int.TryParse(relExtTags[7], out tmpVal);
                int protocol = tmpVal;
                string application = relExtTags[1];

                NetFiltering netFilteringEvent = new NetFiltering();
                netFilteringEvent.ApplicationName = application;
                netFilteringEvent.Computer = computer;
                netFilteringEvent.DestinationAddress = remoteIp;
                netFilteringEvent.SourceAddress = sourceIP;
                netFilteringEvent.Username = userName;
                netFilteringEvent.Direction = direction;
                netFilteringEvent.EventDate = new DateTime(eventTime.Year, eventTime.Month, eventTime.Day, eventTime.Hour, 0, 0);
                netFilteringEvent.Port = port;
                netFilteringEvent.Protocol = protocol;

                bool lockTaken = false;
                try
                {
                    Monitor.Enter(lockerNetFiltering, ref lockTaken);
                    ((List<NetFiltering>)bufferNetFilterings).Add(netFilteringEvent);
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(lockerNetFiltering);
                }

                LANDETROLog.LogInfo("Processing network event {0}", eventID);
            }
            catch (Exception err)
            {
                LANDETROLog.LogError("ERROR: unexpected error adding network event to cache {0}, {1}", err.Message, (err.InnerException == null ? string.Empty : err.InnerException.Message));
            }

            return retVal;
        }




        /// <summary>
        /// Maps service event IDs to a status flag and buffers one TopService row per event. The
        /// failure IDs, the termination IDs and 7022 take the service name from _relExtTags[0];
        /// 7036 also reads the new state from _relExtTags[1]. IDs that match no status case still
        /// produce a row with an empty service name and flag 0. Errors, such as a list that is too
        /// short, are logged and the event is dropped.
        /// </summary>
        public bool AddServiceEvent(int _eventID, DateTime _eventTime, string _computer, List<string> _relExtTags)
        {
            LANDETROLog.LogInfo("New Row - AddServiceEvent");

            // If anonymize data option is set = 1 ,do not cache it
            if (EncryptionSettings.AnonymizeData)
                return false;

            LANDETROLog.LogInfo("Processing service event {0}", _eventID);
            bool retVal = false;     // Since server cache is disabled for now, function should return false
            try
            {
                int status = 0;
                string serviceName = string.Empty;

                switch (_eventID)
                {
                    case 7000:
                    case 7001:
                    case 7002:
                    case 7003:
                    case 7019:
                    case 7020:
                    case 7038:
                    case 7039:
                    case 7041:
                        {
                            serviceName = _relExtTags[0];
                            status = SERVICE_FAILED_TO_START;
                            LANDETROLog.LogInfo("Service {0} failed to start", serviceName);    
                        }
                        break;

                    case 7023:
                    case 7024:
                    case 7031:
                    case 7034:
                        //Service was terminated
                        { 
                            serviceName = _relExtTags[0];
                            status = SERVICE_STOPPED_UNEXPECTEDLY;
                            LANDETROLog.LogInfo("Service {0} failed to start", serviceName);    
                        }
                        break;

                    case 7022:
                        {
                            serviceName = _relExtTags[0];
                            status = SERVICE_HUNG_ON_START;
                        }
                        break;

                    case 7036:
                        {
                            serviceName = _relExtTags[0];
                            // Upper-casing first makes "running" and "Running" both count as
                            // started; "Stopped" or "Paused" gives 3.
                            string newState = _relExtTags[1];
                            LANDETROLog.LogInfo("Got service name {0}, state {1} from {2}", serviceName, newState, _relExtTags[0]);
                            // A state text starting with "R" gives SERVICE_STARTED. Any other
                            // text gives SERVICE_STOPPED.
                            if (newState.ToUpperInvariant().StartsWith("R"))
                                status = SERVICE_STARTED;
                            else
                                status = SERVICE_STOPPED;
                        }
                        break;
                    // These IDs share the default branch: status stays 0, serviceName stays empty,
                    // and the row below is still buffered.
                    case 7021:
                    case 7032:
                    case 7033:
                    case 7035:
                    case 7037:
                    case 7040:
                    default:
                        break;
                }
                
                

                // Built for every ID that gets past the switch, including unmatched ones.
                TopService entry = new TopService();
                entry.Computer = _computer;
                entry.ServiceName = serviceName;
                entry.Flag = status;
                entry.EventDate = new DateTime(_eventTime.Year, _eventTime.Month, _eventTime.Day, _eventTime.Hour, 0, 0);

                #region "Thread Safe Bk"

                bool lockTaken = false;
                try
                {
                    Monitor.Enter(lockerTopService, ref lockTaken);
                    ((List<TopService>)bufferTopServices).Add(entry);
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(lockerTopService);
                }
                #endregion
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error adding service event to cache {0}, {1}", e.Message, (e.InnerException == null ? string.Empty : e.InnerException.Message));
            }

            return retVal;
        }

        /// <summary>
        /// Returns the group name for a computer from cacheComputerGroupInfo, keyed by the
        /// upper-cased name. Between refreshes a cached key is returned directly, and an uncached
        /// one is fetched and stored only if non-empty. Once more than 60 seconds have passed since
        /// lastCRMICheck, every cached key is fetched again: a non-empty answer replaces the stored
        /// group, an empty answer keeps the old one. Returns an empty string when nothing is found
        /// or on error.
        /// </summary>
        protected string GetComputerGroupForComputer(string _computer)
        {
            string result = string.Empty;

            try
            {
                //Update CRMI information whether it is needed
                if ((DateTime.Now - lastCRMICheck).TotalSeconds > CRMI_CACHE_REFRESH_INTERVAL)
                {
                    string crmiChecker = string.Empty;
                    // Stamped before the refresh, so the recursive call further down sees less
                    // than 60 seconds elapsed and takes the else branch instead of refreshing
                    // again.
                    lastCRMICheck = DateTime.Now;
                    lock (cacheComputerGroupInfo)
                    {
                        // The keys are copied, as each fresh group is written back.
                        foreach (string key in new ArrayList(cacheComputerGroupInfo.Keys))
                        {
                            crmiChecker = GetComputerInfoFromCRMI(key);
                            // Keys are upper-case, so the caller's name is upper-cased to match;
                            // for that key the result comes from this pass, falling back to the
                            // stored value when the fetch returned empty.
                            if (key == _computer.ToUpperInvariant())
                            {
                                result = crmiChecker;
                                if (string.IsNullOrEmpty(crmiChecker))
                                    result = (string)cacheComputerGroupInfo[key];
                            }
                            if (!string.IsNullOrEmpty(crmiChecker))
                                cacheComputerGroupInfo[key] = crmiChecker;
                        }
                    }
                    // A computer not cached yet is looked up as between refreshes.
                    if (!cacheComputerGroupInfo.ContainsKey(_computer.ToUpperInvariant()))
                        result = GetComputerGroupForComputer(_computer);
                }
                else
                {
                    // The fetch below passes the name in the caller's casing while the stored key
                    // is upper-cased, so "pc01" and "PC01" share one entry.
                    if (cacheComputerGroupInfo.ContainsKey(_computer.ToUpperInvariant()))
                        return (string)cacheComputerGroupInfo[_computer.ToUpperInvariant()];
                    else
                    {
                        result = GetComputerInfoFromCRMI(_computer);
                        if (!string.IsNullOrEmpty(result))
                        {
                            lock (cacheComputerGroupInfo)
                            {
                                cacheComputerGroupInfo[_computer.ToUpperInvariant()] = result;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// Resolves a name to its group in two calls: the computer by name, then the group by that
        /// computer's GroupId. Returns empty when either result is null or a call throws; the
        /// exception is logged and not rethrown, so callers cannot tell a failure from an unknown
        /// computer.
        /// </summary>
        protected string GetComputerInfoFromCRMI(string computer)
        {
            string result = string.Empty;
            
            try
            {
                ComputerInfo computerInfo = computerMgr.GetComputerByName(computer);
                if (computerInfo != null)
                {
                    ComputerGroupInfo compGroupInfo = computerMgr.GetGroup(computerInfo.GroupId);
                    if (compGroupInfo != null)
                    {
                        return compGroupInfo.Name;
                    }
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogException(e);
            }

            return result;
        }

        /// <summary>
        /// Runs on the critical-events worker at each timer tick. The purge runs outside the lock,
        /// so Add calls are not held up by the delete; then, under lockerCriticalEvent, the buffer
        /// is collapsed and upserted. Exceptions are not caught here: they end the run, reach
        /// maintainWorker_RunWorkerCompleted, and leave the buffer for the next tick.
        /// </summary>
        protected void MaintainCriticalEventsCaches()
        {
            // We'll delete records obsolete (than 1 week obsolete)
            TimeSpan ts = TimeSpan.FromTicks(DateTime.Now.Ticks - lastMaintenanceTimeCriticalEvents.Ticks);
            // e.g. with the last purge at day 0 08:00, a tick at day 7 07:59 is about 167.98 hours
            // later and skips, while one at day 7 08:00 purges.
            if (ts.TotalHours >= MAINTENANCE_INTERVAL)
            {
                LANDETROLog.LogInfo("MaintainCriticalEventsCaches - delete data");

                LANDETROLog.LogInfo("Performing maintenance - last time was on {0}", lastMaintenanceTimeCriticalEvents);

                ICriticalEventRepository criticalEventRepo = new CriticalEventRepository();
                // The cutoff is counted back from now, not from the last purge.
                DateTime maxTime = DateTime.Now.AddDays(-MAINTENANCE_TIMEFRAME);
                criticalEventRepo.DeleteExpiredEvents(maxTime);

                lastMaintenanceTimeCriticalEvents = DateTime.Now;
            }

            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockerCriticalEvent, ref lockTaken);
                // With an empty buffer no repository is created and nothing is written.
                if (bufferCriticalEvents.Any())
                {
                    // Events sharing all six fields become one row whose Records is the count;
                    // e.g. three alerts from PC01 with the same rule, table, level and group in
                    // the 14:00 hour become one row with Records 3. The query is deferred and
                    // reads the buffer only when enumerated, so it is built and passed to the
                    // repository while the lock is still held.
                    IEnumerable<CriticalEvent> groupedCriticalEvents = bufferCriticalEvents.GroupBy(l => new
                    {
                      l.EventDate,
                      l.ComputerGroup,
                      l.AlertLevel,
                      l.RuleName,
                      l.TableSource,
                      l.Computer
                    }).Select(log => new CriticalEvent()
                    {
                        EventDate = log.Key.EventDate,
                        ComputerGroup = log.Key.ComputerGroup,
                        AlertLevel = log.Key.AlertLevel,
                        RuleName = log.Key.RuleName,
                        Computer = log.Key.Computer,
                        TableSource = log.Key.TableSource,
                        Records = log.Count()
                    });

                    ICriticalEventRepository criticalEventRepo = new CriticalEventRepository();
                    criticalEventRepo.UpdateOrInsertMultipleCriticalEvents(groupedCriticalEvents);

                    // Reset to a List so that the casts in AddImportantEvent keep working. A write
                    // that throws leaves the buffer as it was, for the next flush.
                    bufferCriticalEvents = new List<CriticalEvent>();
                }

            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lockerCriticalEvent);
            }
        }

        /// <summary>
        /// Same purge-then-flush sequence as the critical-events flush, for logons under
        /// lockerLogon; the grouping key is hour, work-hours flag, success flag, user name and
        /// computer.
        /// </summary>
        protected void MaintainLogonsCaches()
        {
            // We'll delete records obsolete (than 1 week obsolete)
            TimeSpan ts = TimeSpan.FromTicks(DateTime.Now.Ticks - lastMaintenanceTimeLogons.Ticks);
            if (ts.TotalHours >= MAINTENANCE_INTERVAL)
            {
                LANDETROLog.LogInfo("MaintainLogonsCaches - delete data");

                LANDETROLog.LogInfo("Performing maintenance - last time was on {0}", lastMaintenanceTimeLogons);

                ILogonsRepository logonsRepo = new LogonsRepository();
                DateTime maxTime = DateTime.Now.AddDays(-MAINTENANCE_TIMEFRAME);
                logonsRepo.DeleteExpiredEvents(maxTime);

                lastMaintenanceTimeLogons = DateTime.Now;
            }

            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockerLogon, ref lockTaken);
                if (bufferLogons.Any())
                {
                    // e.g. two failed CORP\alice logons on PC01 at 09:00 outside work hours plus
                    // one successful one become two rows, with Records 2 and 1.
                    IEnumerable<Logon> groupedLogons = bufferLogons.GroupBy(l => new
                    {
                      l.EventDate,
                      l.InWorkHours,
                      l.Succeeded,
                      l.Username,
                      l.Computer
                    }).Select(log => new Logon()
                    {
                        EventDate = log.Key.EventDate,
                        InWorkHours = log.Key.InWorkHours,
                        Succeeded = log.Key.Succeeded,
                        Username = log.Key.Username,
                        Computer = log.Key.Computer,
                        Records = log.Count()
                    });

                    ILogonsRepository logonsRepo = new LogonsRepository();
                    logonsRepo.UpdateOrInsertMultipleLogons(groupedLogons);

                    // Reset to a List because AddLogonEvent casts the field to List when
                    // appending.
                    bufferLogons = new List<Logon>();
                }

            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lockerLogon);
            }
        }

        /// <summary>
        /// Same purge-then-flush sequence for network filtering rows under lockerNetFiltering, with
        /// exceptions passed on to the worker's completion handler.
        /// </summary>
        protected void MaintainNetFilteringCaches()
        {
            LANDETROLog.LogInfo("MaintainNetFilteringCaches - ENTER");

            // We'll delete records obsolete (than 1 week obsolete)
            TimeSpan ts = TimeSpan.FromTicks(DateTime.Now.Ticks - lastMaintenanceTimeNetFiltering.Ticks);
            if (ts.TotalHours >= MAINTENANCE_INTERVAL)
            {
                LANDETROLog.LogInfo("MaintainNetFilteringCaches - delete data");

                LANDETROLog.LogInfo("Performing maintenance - last time was on {0}", lastMaintenanceTimeNetFiltering);

                INetFilteringRepository netfilteringRepo = new NetFilteringRepository();
                DateTime maxTime = DateTime.Now.AddDays(-MAINTENANCE_TIMEFRAME);
                netfilteringRepo.DeleteExpiredEvents(maxTime);

                lastMaintenanceTimeNetFiltering = DateTime.Now;
            }

            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockerNetFiltering, ref lockTaken);
                if (bufferNetFilterings.Any())
                {
                    // Every connection field is part of the key, so events that differ only in
                    // port or source address stay separate rows; identical connections in one hour
                    // merge with their count in Records.
                    IEnumerable<NetFiltering> groupedNetFilterings = bufferNetFilterings.GroupBy(l => new
                    {
                      l.EventDate,
                      l.ApplicationName,
                      l.Computer,
                      l.Username,
                      l.DestinationAddress,
                      l.Direction,
                      l.Port,
                      l.Protocol,
                      l.SourceAddress
                    }).Select(log => new NetFiltering()
                    {
                        EventDate = log.Key.EventDate,
                        ApplicationName = log.Key.ApplicationName,
                        DestinationAddress = log.Key.DestinationAddress,
                        Username = log.Key.Username,
                        Computer = log.Key.Computer,
                        Direction = log.Key.Direction,
                        Port = log.Key.Port,
                        Protocol = log.Key.Protocol,
                        SourceAddress = log.Key.SourceAddress,
                        Records = log.Count()
                    });

                    INetFilteringRepository netfilteringRepo = new NetFilteringRepository();
                    netfilteringRepo.UpdateOrInsertMultipleNetFilterings(groupedNetFilterings);

                    // Reset to a List because AddNetworkEvent casts the field to List when
                    // appending.
                    bufferNetFilterings = new List<NetFiltering>();
                }

            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lockerNetFiltering);
            }


        }

        /// <summary>
        /// Body of the dedicated NSM thread. It loops until maintainNSMCache reads false, purges
        /// the monitoring repository through its static DeleteExpiredEvents once 168 hours have
        /// passed, and sleeps 30 seconds between checks. Unlike the worker-driven flushes, it
        /// catches and logs its own errors, so a failed purge does not end the thread.
        /// </summary>
        protected void MaintainNSMCaches()
        {
            LANDETROLog.LogInfo("MaintainNSMCaches - ENTER");

            // We'll delete records obsolete (than 1 week obsolete)
            bool shouldContinue = true;
            // Local and starting at MinValue, so each run of this method begins with a purge,
            // whatever happened in earlier runs.
            DateTime lastMaintenancePerformed = DateTime.MinValue;

            while (shouldContinue)
            {
                try
                {
                    if ((DateTime.Now - lastMaintenancePerformed).TotalHours >= MAINTENANCE_INTERVAL)
                    {
                        DateTime maxTime = DateTime.Now.AddDays(-MAINTENANCE_TIMEFRAME);

                        MonitoringRepository.DeleteExpiredEvents(maxTime);

                        lastMaintenancePerformed = DateTime.Now;
                    }
                }
                catch (ThreadAbortException) { } // do nothing
                catch (ThreadInterruptedException) { } // do nothing
                catch (Exception e)
                {
                    LANDETROLog.LogError("ERROR: unexpected maintaining nsm cache, error: {0}", e.ToString());
                }
                finally
                {
                    // The flag is read in finally, so it is checked after every pass, including
                    // one that threw.
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(syncRoot, ref lockTaken);
                        shouldContinue = maintainNSMCache;
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(syncRoot);
                    }

                    // The thread sleeps only when continuing, so it ends right after it finds the
                    // flag false.
                    if (shouldContinue)
                        Thread.Sleep(30000);
                }
            }
            LANDETROLog.LogInfo("MaintainNSMCaches thread finished");
        }

        /// <summary>
        /// Same purge-then-flush sequence for service rows under lockerTopService, grouping by
        /// hour, flag, service name and computer.
        /// </summary>
        protected void MaintainServicesCaches()
        {
            // We'll delete records obsolete (than 1 week obsolete)
            TimeSpan ts = TimeSpan.FromTicks(DateTime.Now.Ticks - lastMaintenanceTimeServices.Ticks);
            if (ts.TotalHours >= MAINTENANCE_INTERVAL)
            {
                LANDETROLog.LogInfo("MaintainNetFilteringCaches - delete data");

                LANDETROLog.LogInfo("Performing maintenance - last time was on {0}", lastMaintenanceTimeServices);

                ITopServicesRepository topserviceRepo = new TopServicesRepository();
                DateTime maxTime = DateTime.Now.AddDays(-MAINTENANCE_TIMEFRAME);
                topserviceRepo.DeleteExpiredEvents(maxTime);

                lastMaintenanceTimeServices = DateTime.Now;
            }


            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockerTopService, ref lockTaken);
                if (bufferTopServices.Any())
                {
                    // e.g. two 7036 "Running" events for svcA on PC01 in the 10:00 hour become one
                    // row with Flag 1 and Records 2.
                    IEnumerable<TopService> groupedTopServices = bufferTopServices.GroupBy(l => new
                    {
                        l.EventDate,
                        l.Flag,
                        l.ServiceName,
                        l.Computer
                    }).Select(log => new TopService()
                    {
                        EventDate = log.Key.EventDate,
                        Flag = log.Key.Flag,
                        ServiceName = log.Key.ServiceName,
                        Computer = log.Key.Computer,
                        Records = log.Count()
                    });

                    ITopServicesRepository topserviceRepo = new TopServicesRepository();
                    topserviceRepo.UpdateOrInsertMultipleTopServices(groupedTopServices);

                    // Reset to a List because AddServiceEvent casts the field to List when
                    // appending.
                    bufferTopServices = new List<TopService>();
                }

            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lockerTopService);
            }


        }

        /// <summary>
        /// Opens the NSM cache database. If opening throws, it deletes the database file, copies
        /// the blank database file in its place and tries once more. Returns the open connection,
        /// or null when the first open succeeds without reaching the Open state or when the retry
        /// throws. The recovery discards whatever the old file held.
        /// </summary>
        private SqlCeConnection CreateNSMeventsConnection()
        {
            SqlCeConnection nsmConnection = null;

            try
            {
                nsmConnection = new SqlCeConnection(Config.DashboardCacheNSMConnectionString);
                nsmConnection.Open();
                if (nsmConnection.State != ConnectionState.Open)
                    nsmConnection = null;
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("Error establishing database connection {0}, {1}. Connection string: {2}", e.Message, (e.InnerException == null ? string.Empty : e.InnerException.Message), Config.DashboardCacheNSMConnectionString);
                LANDETROLog.LogInfo("Attempting recovery");

                try
                {
                    // The path is the operational dashboard folder plus the file name; the old
                    // file is removed first because File.Copy without overwrite throws when the
                    // destination exists.
                    if (File.Exists(Config.DataFolder_OperationalDashboard + @"\" + Config.DashboardNSMDbName))
                        File.Delete(Config.DataFolder_OperationalDashboard + @"\" + Config.DashboardNSMDbName);

                    File.Copy(Config.DataFolder_OperationalDashboard + @"\" + Config.DashboardBlankNSMDbName, Config.DataFolder_OperationalDashboard + @"\" + Config.DashboardNSMDbName);

                    nsmConnection = new SqlCeConnection(Config.DashboardCacheNSMConnectionString);
                    nsmConnection.Open();
                }
                catch (Exception ex)
                {
                    LANDETROLog.LogError("Error opening cache database: {0}", ex.ToString());
                    nsmConnection = null;
                }
            }

            return nsmConnection;
        }

        /// <summary>
        /// Stops the timer while deciding, starts the worker only if the previous flush has
        /// finished, then restarts the timer. The flush runs on the worker's own thread, so the
        /// timer restarts without waiting for it, and a busy worker just means this tick is
        /// skipped.
        /// </summary>
        private void maintainCriticalEventsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ((Timer)sender).Stop();
            if (!maintainCriticalEventsWorker.IsBusy)
                maintainCriticalEventsWorker.RunWorkerAsync();


            ((Timer)sender).Start();
        }

        private void maintainCriticalEventsWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            MaintainCriticalEventsCaches();
        }

        /// <summary>
        /// Logs what a flush or purge on a worker threw.
        /// </summary>
        private void maintainWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception thrown in DoWork arrives only in e.Error, so without this logging a
            // failed flush or purge would leave no trace.
            if (e.Error != null)
                LANDETROLog.LogException(e.Error);
        }

        /// <summary>
        /// Same stop, check, run, restart pattern as the critical-events timer, for the logons
        /// worker.
        /// </summary>
        private void maintainLogonsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ((Timer)sender).Stop();
            if (!maintainLogonsWorker.IsBusy)
                maintainLogonsWorker.RunWorkerAsync();


            ((Timer)sender).Start();
        }

        private void maintainLogonsWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            MaintainLogonsCaches();
        }

        /// <summary>
        /// Same pattern for the network filtering worker.
        /// </summary>
        private void maintainNetFilteringsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ((Timer)sender).Stop();
            if (!maintainNetFilteringsWorker.IsBusy)
                maintainNetFilteringsWorker.RunWorkerAsync();


            ((Timer)sender).Start();
        }

        private void maintainNetFilteringsWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            MaintainNetFilteringCaches();
        }

        /// <summary>
        /// Same pattern for the service worker.
        /// </summary>
        private void maintainTopServicesTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ((Timer)sender).Stop();
            if (!maintainTopServicesWorker.IsBusy)
                maintainTopServicesWorker.RunWorkerAsync();


            ((Timer)sender).Start();
        }

        private void maintainTopServicesWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            MaintainServicesCaches();
        }

        /// <summary>
        /// Creates the logons worker, not the critical-events one, with its completion logging and
        /// a timer that drives it.
        /// </summary>
        private void StartMaintainCriticalEvents()
        {
            maintainLogonsWorker = new BackgroundWorker();
            maintainLogonsWorker.DoWork += new DoWorkEventHandler(maintainLogonsWorker_DoWork);
            maintainLogonsWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(maintainWorker_RunWorkerCompleted);

            // Fires every 5000 ms; AutoReset is true by default, so it repeats, and the Elapsed
            // handler stops and restarts it around each dispatch.
            Timer maintainLogonsTimer = new Timer(5000);
            maintainLogonsTimer.Elapsed += new System.Timers.ElapsedEventHandler(maintainLogonsTimer_Elapsed);
            maintainLogonsTimer.Start();
        }

        /// <summary>
        /// Creates the critical-events worker with its completion logging and its 5000 ms timer.
        /// </summary>
        private void StartMaintainLongonsEvents()
        {
            maintainCriticalEventsWorker = new BackgroundWorker();
            maintainCriticalEventsWorker.DoWork += new DoWorkEventHandler(maintainCriticalEventsWorker_DoWork);
            maintainCriticalEventsWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(maintainWorker_RunWorkerCompleted);

            Timer maintainCriticalEventsTimer = new Timer(5000);
            maintainCriticalEventsTimer.Elapsed += new ElapsedEventHandler(maintainCriticalEventsTimer_Elapsed);
            maintainCriticalEventsTimer.Start();
        }

        /// <summary>
        /// Creates the network filtering worker and its 5000 ms timer in the same way.
        /// </summary>
        private void StartMaintainNetFilteringEvents()
        {
            maintainNetFilteringsWorker = new BackgroundWorker();
            maintainNetFilteringsWorker.DoWork += new DoWorkEventHandler(maintainNetFilteringsWorker_DoWork);
            maintainNetFilteringsWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(maintainWorker_RunWorkerCompleted);

            Timer maintainNetFilteringsTimer = new Timer(5000);
            maintainNetFilteringsTimer.Elapsed += new ElapsedEventHandler(maintainNetFilteringsTimer_Elapsed);
            maintainNetFilteringsTimer.Start();
        }

        /// <summary>
        /// Starts the NSM purge thread only when a connection was opened. IsBackground lets the
        /// process exit without waiting for the loop to see its flag.
        /// </summary>
        private void StartMaintainNSMEvents(SqlCeConnection nsmConnection)
        {
            if (nsmConnection != null)
            {
                maintainNSMDashboardCache = new Thread(new ThreadStart(MaintainNSMCaches));
                maintainNSMDashboardCache.Name = "Maintain Dashboard NSM Cache";
                maintainNSMDashboardCache.IsBackground = true;
                maintainNSMDashboardCache.Start();

                LANDETROLog.LogInfo("GraphicsCacheMgr ctor NSM- Maintenance thread created. Initialization done.");
            }
        }

        /// <summary>
        /// Creates the service worker and its 5000 ms timer in the same way.
        /// </summary>
        private void StartMaintainServicesEvents()
        {
            maintainTopServicesWorker = new BackgroundWorker();
            maintainTopServicesWorker.DoWork += new DoWorkEventHandler(maintainTopServicesWorker_DoWork);
            maintainTopServicesWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(maintainWorker_RunWorkerCompleted);

            Timer maintainTopServicesTimer = new Timer(5000);
            maintainTopServicesTimer.Elapsed += new ElapsedEventHandler(maintainTopServicesTimer_Elapsed);
            maintainTopServicesTimer.Start();
        }
    }
}
