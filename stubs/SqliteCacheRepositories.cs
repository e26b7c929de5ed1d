// Stand-in for the product's dashboard cache repositories: real SQLite through Mono.Data.Sqlite.
// The four dashboard tables live in dashboard.db, the NSM monitoring table in the NSM database,
// both in Config.DataFolder_OperationalDashboard; tables are created when missing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using SqliteCacheRepositories.Model;

namespace SqliteCacheRepositories.Model
{
    public class CriticalEvent
    {
        public DateTime EventDate { get; set; }
        public string ComputerGroup { get; set; }
        public int AlertLevel { get; set; }
        public string RuleName { get; set; }
        public string TableSource { get; set; }
        public string Computer { get; set; }
        public int Records { get; set; }
    }

    public class Logon
    {
        public DateTime EventDate { get; set; }
        public int InWorkHours { get; set; }
        public int Succeeded { get; set; }
        public string Username { get; set; }
        public string Computer { get; set; }
        public int Records { get; set; }
    }

    public class NetFiltering
    {
        public DateTime EventDate { get; set; }
        public string ApplicationName { get; set; }
        public string Computer { get; set; }
        public string Username { get; set; }
        public string DestinationAddress { get; set; }
        public int Direction { get; set; }
        public int Port { get; set; }
        public int Protocol { get; set; }
        public string SourceAddress { get; set; }
        public int Records { get; set; }
    }

    public class TopService
    {
        public DateTime EventDate { get; set; }
        public int Flag { get; set; }
        public string ServiceName { get; set; }
        public string Computer { get; set; }
        public int Records { get; set; }
    }
}

namespace SqliteCacheRepositories
{
    public interface ICriticalEventRepository
    {
        void DeleteExpiredEvents(DateTime before);
        void UpdateOrInsertMultipleCriticalEvents(IEnumerable<CriticalEvent> events);
    }

    public interface ILogonsRepository
    {
        void DeleteExpiredEvents(DateTime before);
        void UpdateOrInsertMultipleLogons(IEnumerable<Logon> events);
    }

    public interface INetFilteringRepository
    {
        void DeleteExpiredEvents(DateTime before);
        void UpdateOrInsertMultipleNetFilterings(IEnumerable<NetFiltering> events);
    }

    public interface ITopServicesRepository
    {
        void DeleteExpiredEvents(DateTime before);
        void UpdateOrInsertMultipleTopServices(IEnumerable<TopService> events);
    }
}

namespace SqliteCacheRepositories.Data
{
    /// <summary>One table of rows keyed by all their columns but RECORDS, the count of events behind a row.</summary>
    public class SqliteTable
    {
        private static readonly object fileLock = new object();
        private readonly string file;
        private readonly string table;
        private readonly string[] columns;

        public SqliteTable(string file, string table, params string[] columns)
        {
            this.file = file;
            this.table = table;
            this.columns = columns;
        }

        internal static string DashboardFile { get { return Path.Combine(selmcrmi.Config.DataFolder_OperationalDashboard, "dashboard.db"); } }

        private void Run(Action<SqliteConnection> work)
        {
            lock (fileLock)
            {
                using (SqliteConnection connection = new SqliteConnection("Data Source=" + file))
                {
                    connection.Open();
                    using (SqliteCommand create = connection.CreateCommand())
                    {
                        create.CommandText = string.Format("CREATE TABLE IF NOT EXISTS {0} ({1})", table,
                            string.Join(", ", new[] { "EVENT_DATE DATETIME" }.Concat(columns).Concat(new[] { "RECORDS INTEGER" })));
                        create.ExecuteNonQuery();
                    }
                    work(connection);
                }
            }
        }

        public void DeleteExpiredEvents(DateTime before)
        {
            Run(connection =>
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "DELETE FROM " + table + " WHERE EVENT_DATE < @before";
                    command.Parameters.AddWithValue("@before", before);
                    command.ExecuteNonQuery();
                }
            });
        }

        /// <summary>Adds each item's records to the row with the same key (event date, then the columns), or inserts it.</summary>
        protected void UpdateOrInsertMultiple<T>(IEnumerable<T> items, Func<T, object[]> key, Func<T, int> records)
        {
            Run(connection =>
            {
                using (SqliteTransaction transaction = connection.BeginTransaction())
                {
                    foreach (T item in items)
                    {
                        object[] values = key(item);
                        using (SqliteCommand update = connection.CreateCommand())
                        {
                            update.CommandText = string.Format("UPDATE {0} SET RECORDS = RECORDS + @records WHERE EVENT_DATE = @p0{1}", table,
                                string.Concat(columns.Select((c, i) => string.Format(" AND {0} = @p{1}", c.Split(' ')[0], i + 1))));
                            AddParameters(update, values, records(item));
                            if (update.ExecuteNonQuery() > 0)
                                continue;
                        }
                        using (SqliteCommand insert = connection.CreateCommand())
                        {
                            insert.CommandText = string.Format("INSERT INTO {0} VALUES ({1}, @records)", table,
                                string.Join(", ", values.Select((v, i) => "@p" + i)));
                            AddParameters(insert, values, records(item));
                            insert.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            });
        }

        private static void AddParameters(SqliteCommand command, object[] values, int records)
        {
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            command.Parameters.AddWithValue("@records", records);
        }
    }

    public class CriticalEventRepository : SqliteTable, ICriticalEventRepository
    {
        public CriticalEventRepository() : base(DashboardFile, "CriticalEvents", "COMPUTER_GROUP TEXT", "ALERT_LEVEL INTEGER", "RULE_NAME TEXT", "TABLE_SOURCE TEXT", "COMPUTER TEXT") { }

        public void UpdateOrInsertMultipleCriticalEvents(IEnumerable<CriticalEvent> events)
        {
            UpdateOrInsertMultiple(events, e => new object[] { e.EventDate, e.ComputerGroup, e.AlertLevel, e.RuleName, e.TableSource, e.Computer }, e => e.Records);
        }
    }

    public class LogonsRepository : SqliteTable, ILogonsRepository
    {
        public LogonsRepository() : base(DashboardFile, "Logons", "IN_WORK_HOURS INTEGER", "SUCCEEDED INTEGER", "USERNAME TEXT", "COMPUTER TEXT") { }

        public void UpdateOrInsertMultipleLogons(IEnumerable<Logon> events)
        {
            UpdateOrInsertMultiple(events, e => new object[] { e.EventDate, e.InWorkHours, e.Succeeded, e.Username, e.Computer }, e => e.Records);
        }
    }

    public class NetFilteringRepository : SqliteTable, INetFilteringRepository
    {
        public NetFilteringRepository() : base(DashboardFile, "NetFilterings", "APPLICATION_NAME TEXT", "COMPUTER TEXT", "USERNAME TEXT",
            "DESTINATION_ADDRESS TEXT", "DIRECTION INTEGER", "PORT INTEGER", "PROTOCOL INTEGER", "SOURCE_ADDRESS TEXT") { }

        public void UpdateOrInsertMultipleNetFilterings(IEnumerable<NetFiltering> events)
        {
            UpdateOrInsertMultiple(events, e => new object[] { e.EventDate, e.ApplicationName, e.Computer, e.Username, e.DestinationAddress,
                e.Direction, e.Port, e.Protocol, e.SourceAddress }, e => e.Records);
        }
    }

    public class TopServicesRepository : SqliteTable, ITopServicesRepository
    {
        public TopServicesRepository() : base(DashboardFile, "TopServices", "FLAG INTEGER", "SERVICE_NAME TEXT", "COMPUTER TEXT") { }

        public void UpdateOrInsertMultipleTopServices(IEnumerable<TopService> events)
        {
            UpdateOrInsertMultiple(events, e => new object[] { e.EventDate, e.Flag, e.ServiceName, e.Computer }, e => e.Records);
        }
    }

    /// <summary>The NSM monitoring events, kept in the NSM database that the dashboard opens.</summary>
    public static class MonitoringRepository
    {
        public static void DeleteExpiredEvents(DateTime before)
        {
            new SqliteTable(Path.Combine(selmcrmi.Config.DataFolder_OperationalDashboard, selmcrmi.Config.DashboardNSMDbName), "MonitoringEvents")
                .DeleteExpiredEvents(before);
        }
    }
}
