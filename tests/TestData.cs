/*
 * Gives each test its own copy of the shipped data folder and points the process-wide EVTMGRS_DATA
 * variable at it. It then reads back the log, edits settings.ini and queries the dashboard
 * database in that folder. The variable is shared by the whole process, so test parallelization is
 * turned off for the assembly; otherwise one test could redirect another's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A scratch copy of the shipped data folder, made the data folder (EVTMGRS_DATA) of the test that asks for it.</summary>
    internal static class TestData
    {
        public static string NewFolder()
        {
            string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            // A GUID in "N" form, 32 hex digits, keeps the folders of separate tests apart.
            string folder = Path.Combine(Path.GetTempPath(), "evtmgrs-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Only files directly in the shipped folder are copied, not subfolders.
            foreach (string file in Directory.GetFiles(shipped))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // Set only after the copy, so the folder is complete before a manager created later
            // reads it.
            Environment.SetEnvironmentVariable("EVTMGRS_DATA", folder);
            return folder;
        }

        public static string Log(string folder)
        {
            // Throws if nothing has written the log yet.
            return File.ReadAllText(Path.Combine(folder, "evtmgrs.log"));
        }

        public static void SetSetting(string folder, string name, string value)
        {
            string file = Path.Combine(folder, "settings.ini");
            // Drops every line that starts with the name followed by =, then appends the new pair
            // at the end; for the name "Port", a line "PortMax=1" is kept. settings.ini must
            // already exist.
            File.WriteAllLines(file, File.ReadAllLines(file).Where(l => !l.StartsWith(name + "=")).Concat(new[] { name + "=" + value }));
        }

        /// <summary>The rows of a query on the dashboard database, each as its columns' text joined with '|'.</summary>
        public static List<string> Dashboard(string folder, string sql, string file = "dashboard.db")
        {
            List<string> rows = new List<string>();
            string path = Path.Combine(folder, "OperationalDashboard", file);
            // If there is no database yet, this gives an empty list instead of an error.
            if (!File.Exists(path))
                return rows;
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                // Null columns become empty text through Convert.ToString.
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)))));
            }
            return rows;
        }
    }
}
