// Stand-in for the product's configuration library (selmcrmi.Config, EncryptionSettings,
// CfgConnector): folders under the data folder and the settings kept in its settings.ini.
using System;
using System.IO;

namespace selmcrmi
{
    public static class Config
    {
        /// <summary>The folder named by EVTMGRS_DATA, else "data" beside the running program; read on each call.</summary>
        public static string DataFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("EVTMGRS_DATA");
                return string.IsNullOrEmpty(folder) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data") : folder;
            }
        }

        public static string DataFolder_OperationalEVTScanData { get { return SubFolder("OperationalEVTScanData"); } }

        public static string DataFolder_OperationalDashboard { get { return SubFolder("OperationalDashboard"); } }

        public static string DashboardNSMDbName { get { return "nsm.db"; } }

        public static string DashboardBlankNSMDbName { get { return "nsm_blank.db"; } }

        public static string DashboardCacheNSMConnectionString
        {
            get { return "Data Source=" + Path.Combine(DataFolder_OperationalDashboard, DashboardNSMDbName); }
        }

        private static string SubFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(DataFolder, name)).FullName;
        }

        /// <summary>A "name=value" line of settings.ini in the data folder, or null.</summary>
        internal static string Setting(string name)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(DataFolder, "settings.ini")))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && line.Substring(0, eq).Trim() == name)
                    return line.Substring(eq + 1).Trim();
            }
            return null;
        }
    }

    public static class EncryptionSettings
    {
        public static bool AnonymizeData { get { return Config.Setting("AnonymizeData") == "true"; } }
    }
}

namespace CfgConnector
{
    public static class Nvps
    {
        public static class WindowsCollector
        {
            public static bool EnableRefersAnAdmin { get { return selmcrmi.Config.Setting("EnableRefersAnAdmin") == "true"; } }
        }
    }
}
