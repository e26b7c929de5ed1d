// Stand-in for DLib, the product's own database engine: databases of typed tables kept in memory
// (a DataSet) and saved to one XML file per database in its folder, so another process reads what
// one saved. A new database takes its tables from dlib_schema.txt, shipped in the data folder:
// a line "[table]" opens a table, then a line "column=TypeCode" a column.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DLibCommon;
using DLibCommon.DataSourceManagers;
using DLibCommon.Interfaces;
using DLibCommon.Query;
using DLibCommon.Row;

namespace DLibCommon
{
    public class DConnectionInfo
    {
        public string Path { get; set; }
        public string Name { get; set; }
    }

    public class DColumnInfo
    {
        public string Name { get; internal set; }
        public TypeCode Type { get; internal set; }
    }

    public class DTableInfo
    {
        public List<DColumnInfo> Columns { get; internal set; }

        public bool HasCol(string name) { return Columns.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)); }
    }

    /// <summary>Cells are kept as bytes: Int32, Int64, Byte and DateTime in binary, strings as UTF-16.</summary>
    public static class ByteConverter
    {
        public static byte[] ToByteArray(int value) { return BitConverter.GetBytes(value); }
        public static byte[] ToByteArray(long value) { return BitConverter.GetBytes(value); }
        public static byte[] ToByteArray(byte value) { return new[] { value }; }
        public static byte[] ToByteArray(string value) { return Encoding.Unicode.GetBytes(value); }
        public static byte[] ToByteArray(DateTime value) { return BitConverter.GetBytes(value.ToBinary()); }

        public static int ToInt32(byte[] value) { return BitConverter.ToInt32(value, 0); }
        public static byte ToByte(byte[] value) { return value[0]; }

        /// <summary>An unset cell reads back as "".</summary>
        public static string ToString(byte[] value) { return value == null ? string.Empty : Encoding.Unicode.GetString(value); }

        internal static object FromBytes(byte[] value, Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Int32: return ToInt32(value);
                case TypeCode.Int64: return BitConverter.ToInt64(value, 0);
                case TypeCode.Byte: return ToByte(value);
                case TypeCode.DateTime: return DateTime.FromBinary(BitConverter.ToInt64(value, 0));
                default: return ToString(value);
            }
        }

        internal static byte[] ToBytes(object value)
        {
            if (value is int) return ToByteArray((int)value);
            if (value is long) return ToByteArray((long)value);
            if (value is byte) return ToByteArray((byte)value);
            if (value is DateTime) return ToByteArray((DateTime)value);
            return ToByteArray((string)value);
        }
    }
}

namespace DLibCommon.Query
{
    public enum EvaluationPolicy { None }

    public enum QueryCompileMode { None, Interpreted }
}

namespace DLibCommon.Interfaces
{
    public interface IDBase
    {
        string Id { get; }
        /// <summary>Null when the database has no such table.</summary>
        IDTable GetTable(string name);
    }

    public interface IDTable
    {
        DTableInfo Info { get; }
        void AddDynamicColumn(string name, TypeCode type, bool indexed);
        void RunQuery(string query, bool refresh);
        long QueryGetResultsCount(string query);
        void Insert(List<DRow> rows);
    }
}

namespace DLibCommon.Row
{
    public class DRow
    {
        internal readonly System.Data.DataRow Row;

        internal DRow(System.Data.DataRow row) { Row = row; }

        public void SetValue(string column, byte[] value) { Row[column] = ByteConverter.FromBytes(value, Row.Table.Columns[column].DataType); }

        /// <summary>Null for an unset cell.</summary>
        public byte[] GetValue(string column) { return HasValue(column) ? ByteConverter.ToBytes(Row[column]) : null; }

        public bool HasValue(string column) { return !Row.IsNull(column); }

        public DataRow ToDataRow() { return new DataRow(Row); }
    }

    /// <summary>The set cells of a row, by column name.</summary>
    public class DataRow
    {
        private readonly Dictionary<string, object> cells = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal DataRow(System.Data.DataRow row)
        {
            foreach (System.Data.DataColumn column in row.Table.Columns)
                if (!row.IsNull(column))
                    cells[column.ColumnName] = row[column];
        }

        public bool HasCol(string name) { return cells.ContainsKey(name); }

        public DataValue GetValue(string name)
        {
            object value;
            cells.TryGetValue(name, out value);
            return new DataValue(value);
        }
    }

    public class DataValue
    {
        private readonly object value;

        internal DataValue(object value) { this.value = value; }

        public bool IsString { get { return value is string; } }

        public bool IsInteger { get { return value is int || value is long || value is byte; } }

        public static explicit operator int(DataValue v) { return Convert.ToInt32(v.value); }

        public static explicit operator string(DataValue v) { return v.ToString(); }

        public override string ToString() { return value == null ? string.Empty : Convert.ToString(value); }
    }
}

namespace DLibCommon.DataSourceManagers
{
    /// <summary>One database: a DataSet saved with its schema to Folder\Name.xml.</summary>
    public class DataSetDBase : IDBase
    {
        internal readonly System.Data.DataSet DataSet = new System.Data.DataSet("dlib");
        private readonly Dictionary<string, DataSetTable> tables = new Dictionary<string, DataSetTable>();

        public DataSetDBase(string folder, string name)
        {
            Id = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, name + ".xml"));
            if (File.Exists(Id))
            {
                DataSet.ReadXml(Id, System.Data.XmlReadMode.ReadSchema);
                return;
            }
            System.Data.DataTable table = null;
            foreach (string line in File.ReadAllLines(System.IO.Path.Combine(selmcrmi.Config.DataFolder, "dlib_schema.txt")))
            {
                if (line.StartsWith("["))
                    table = DataSet.Tables.Add(line.Trim('[', ']'));
                else if (line.Contains("="))
                    table.Columns.Add(line.Split('=')[0], Type.GetType("System." + line.Split('=')[1]));
            }
            Save();
        }

        public string Id { get; private set; }

        public IDTable GetTable(string name)
        {
            lock (DataSet)
            {
                if (!DataSet.Tables.Contains(name))
                    return null;
                if (!tables.ContainsKey(name))
                    tables[name] = new DataSetTable(this, DataSet.Tables[name]);
                return tables[name];
            }
        }

        internal void Save() { DataSet.WriteXml(Id, System.Data.XmlWriteMode.WriteSchema); }
    }

    public class DataSetTable : IDTable
    {
        private readonly DataSetDBase dBase;
        internal readonly System.Data.DataTable Table;
        private readonly Dictionary<string, string> filters = new Dictionary<string, string>();
        private readonly Dictionary<string, System.Data.DataRow[]> results = new Dictionary<string, System.Data.DataRow[]>();

        internal DataSetTable(DataSetDBase dBase, System.Data.DataTable table)
        {
            this.dBase = dBase;
            Table = table;
        }

        public DTableInfo Info
        {
            get
            {
                return new DTableInfo
                {
                    Columns = Table.Columns.Cast<System.Data.DataColumn>()
                        .Select(c => new DColumnInfo { Name = c.ColumnName, Type = Type.GetTypeCode(c.DataType) }).ToList()
                };
            }
        }

        public void AddDynamicColumn(string name, TypeCode type, bool indexed)
        {
            lock (dBase.DataSet)
            {
                Table.Columns.Add(name, Type.GetType("System." + type));
                dBase.Save();
            }
        }

        internal string AddQuery(string filter)
        {
            lock (dBase.DataSet)
            {
                string id = "query" + filters.Count;
                filters[id] = filter;
                return id;
            }
        }

        /// <summary>Takes a snapshot of the rows that the query's filter (a DataTable.Select expression) selects.</summary>
        public void RunQuery(string query, bool refresh)
        {
            lock (dBase.DataSet)
            {
                results[query] = filters[query] == null ? Table.Select() : Table.Select(filters[query]);
            }
        }

        public long QueryGetResultsCount(string query) { return results[query].Length; }

        internal List<DRow> GetRows(long first, long last, string query)
        {
            System.Data.DataRow[] rows = results[query];
            if (first < 0 || last >= rows.Length || first > last)
                throw new ArgumentOutOfRangeException("last", string.Format("rows {0} to {1} asked of {2}", first, last, rows.Length));
            return rows.Skip((int)first).Take((int)(last - first + 1)).Select(r => new DRow(r)).ToList();
        }

        /// <summary>A row made for the same table of another database is copied in by column name.</summary>
        public void Insert(List<DRow> rows)
        {
            lock (dBase.DataSet)
            {
                foreach (DRow row in rows)
                    Table.Rows.Add(row.Row.Table == Table ? row.Row : Copy(row.Row));
                dBase.Save();
            }
        }

        private System.Data.DataRow Copy(System.Data.DataRow row)
        {
            System.Data.DataRow copy = Table.NewRow();
            foreach (System.Data.DataColumn column in row.Table.Columns)
                if (Table.Columns.Contains(column.ColumnName))
                    copy[column.ColumnName] = row[column];
            return copy;
        }
    }
}

namespace DLibConnector
{
    public static class DLibAPI
    {
        public delegate void DatabaseChangedHandler();

        /// <summary>Raised when GetMainDBase opens another main database than the one it returned before.</summary>
        public static event DatabaseChangedHandler DatabaseChanged;

        public const string MainDBaseName = "main";

        private static DataSetDBase mainDBase;
        private static readonly object sync = new object();

        /// <summary>The main database lives in the data folder.</summary>
        public static IDBase GetMainDBase()
        {
            bool changed = false;
            DataSetDBase result;
            lock (sync)
            {
                string id = Path.GetFullPath(Path.Combine(selmcrmi.Config.DataFolder, MainDBaseName + ".xml"));
                if (mainDBase == null || mainDBase.Id != id)
                {
                    changed = mainDBase != null;
                    mainDBase = new DataSetDBase(selmcrmi.Config.DataFolder, MainDBaseName);
                }
                result = mainDBase;
            }
            if (changed && DatabaseChanged != null)
                DatabaseChanged();
            return result;
        }

        /// <summary>Opens, or creates, the database Name in the folder Path, read from its file; null when it cannot.</summary>
        public static IDBase DBaseOpen(DConnectionInfo info)
        {
            try
            {
                return new DataSetDBase(info.Path, info.Name);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogException(ex);
                return null;
            }
        }

        public static string TableAddQuery(IDTable table, string filter, string[] columns, out int filterCount, out string filterDescription,
            EvaluationPolicy policy, QueryCompileMode mode)
        {
            filterCount = filter == null ? 0 : 1;
            filterDescription = filter ?? string.Empty;
            return ((DataSetTable)table).AddQuery(filter);
        }

        /// <summary>Rows first to last (both included) of the query's last run.</summary>
        public static List<DRow> TableGetRows(IDTable table, long first, long last, string query)
        {
            return ((DataSetTable)table).GetRows(first, last, query);
        }

        public static List<DRow> MainDBaseCreateNRows(string tableName, int count)
        {
            System.Data.DataTable table = ((DataSetTable)GetMainDBase().GetTable(tableName)).Table;
            List<DRow> rows = new List<DRow>();
            for (int i = 0; i < count; i++)
                rows.Add(new DRow(table.NewRow()));
            return rows;
        }
    }
}
