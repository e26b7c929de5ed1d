
/*
 * Hands out one shared, lazily created instance of each event manager. Each getter locks on its
 * manager's type object, builds the instance on the first call and returns that same instance
 * afterwards. The descriptions manager is the only one that can be dropped. The static constructor
 * subscribes OnDatabaseChanged to the database-changed event, and that handler clears the cached
 * instance under the getter's lock, so the next GetDescriptionsMgr call builds a fresh one.
 * Machine load and unload calls go straight to the process manager.
 */
namespace EvtMgrs
{
	public static class EvtManagers
	{
		static private DescriptionsMgrEx descMgr = null;
        static private ExtTagsMgr tagsMgr = null;
        static private AdminUsersMgr adminsMgr = null;
        static private ProcessMgr processMgr = null;
        static private GraphicsCacheMgr graphicsMgr = null;
        static private LANDETROEventsMgr landetroEventsMgr = null;
        static private ConnectionsMgr connectionsMgr = null;
        static private EvtEncryptionMgr evtEncryptionMgr = null;

        static private ObjectMgr objectMgr = null;

		/// <summary>
		/// A static constructor runs before any static member is first used, so the subscription is
		/// in place before a descriptions manager can be cached.
		/// </summary>
		static EvtManagers()
		{
			DLibConnector.DLibAPI.DatabaseChanged += new DLibConnector.DLibAPI.DatabaseChangedHandler(OnDatabaseChanged);
		}

		/// <summary>
		/// Takes the same lock as GetDescriptionsMgr, so clearing cannot interleave with a rebuild.
		/// Callers already holding the old instance keep using it.
		/// </summary>
		public static void OnDatabaseChanged()
		{
			lock (typeof(DescriptionsMgrEx))
			{
				LANDETROLog.LogInfo("Main database changed, clearing description cache.");
				descMgr = null;
			}
		}

		public static DescriptionsMgrEx GetDescriptionsMgr()
		{
			lock (typeof(DescriptionsMgrEx))
			{
				if (descMgr == null)
				{
					descMgr = new DescriptionsMgrEx(null);
					LANDETROLog.LogInfo("Description cache initialized to main db id " + descMgr.DatabaseID);
				}
				return descMgr;
			}
		}

        public static ExtTagsMgr GetExtTagsMgr()
        {
            // The tags manager loads its XML file in its constructor, so this lock makes that load
            // happen once.
            lock (typeof(ExtTagsMgr))
            {
                if (tagsMgr == null)
                {
                    tagsMgr = new ExtTagsMgr();
                }
                return tagsMgr;
            }
        }

        public static AdminUsersMgr GetAdminUsersMgr()
        {
            lock (typeof(AdminUsersMgr))
            {
                if (adminsMgr == null)
                {
                    adminsMgr = new AdminUsersMgr();
                }
                return adminsMgr;
            }
        }

        public static ProcessMgr GetProcessMgr()
        {
            lock (typeof(ProcessMgr))
            {
                if (processMgr == null)
                {
                    processMgr = new ProcessMgr();
                }
                return processMgr;
            }
        }

        public static GraphicsCacheMgr GetGraphicsCacheMgr()
        {
            lock (typeof(GraphicsCacheMgr))
            {
                if (graphicsMgr == null)
                {
                    graphicsMgr = new GraphicsCacheMgr();
                }
                return graphicsMgr;
            }
        }

        public static LANDETROEventsMgr GetLANDETROEventsMgr()
        {
            lock (typeof(LANDETROEventsMgr))
            {
                if (landetroEventsMgr == null)
                {
                    // Initialize runs inside the lock before the instance is returned, so no
                    // caller receives an uninitialized manager.
                    landetroEventsMgr = new LANDETROEventsMgr();
                    landetroEventsMgr.Initialize();
                }

                return landetroEventsMgr;
            }
        }

        public static ConnectionsMgr GetConnectionsMgr()
        {
            lock (typeof(ConnectionsMgr))
            {
                if (connectionsMgr == null)
                {
                    connectionsMgr = new ConnectionsMgr();
                }
                return connectionsMgr;
            }
        }

        public static EvtEncryptionMgr GetEvtEncryptionMgr()
        {
            lock (typeof(EvtEncryptionMgr))
            {
                if (evtEncryptionMgr == null)
                {
                    // The constructor reads the field configuration file and calls GetExtTagsMgr,
                    // which takes a different lock, so the first call here can also build the tags
                    // manager.
                    evtEncryptionMgr = new EvtEncryptionMgr();
                }
                return evtEncryptionMgr;
            }
        }


        public static ObjectMgr GetObjectMgr()
        {
            lock (typeof(ObjectMgr))
            {
                if (objectMgr == null)
                {
                    objectMgr = new ObjectMgr();
                }
                return objectMgr;
            }
        }


        /// <summary>
        /// Both machine calls go through GetProcessMgr, so the process manager is created on first
        /// use if needed.
        /// </summary>
        public static void LoadDataForMachine(string machine)
        {
            GetProcessMgr().LoadDataForMachine(machine);
        }
        public static void UnloadDataForMachine(string machine)
        {
            GetProcessMgr().UnloadDatatForMachine(machine);
        }
	}
}
