// Stand-in for the product's computer and group settings store: read from computers.dat in the
// data folder, one entry a line:
//   group|id|name|user|password
//   computer|name|group id|inherits credentials (true/false)|user|password
using System;
using System.IO;

namespace selmcrmi.ComputersSettings
{
    public class ComputerInfo
    {
        public string Name;
        public int GroupId;
        public bool InheritCredentials;
        public string UserName;
        public string Password;
    }

    public class ComputerGroupInfo
    {
        public int Id;
        public string Name;
        public string UserName;
        public string Password;
    }

    public class ComputersManager
    {
        public ComputerInfo GetComputerByName(string name)
        {
            string[] f = Find("computer", 1, name);
            return f == null ? null : new ComputerInfo { Name = f[1], GroupId = int.Parse(f[2]), InheritCredentials = bool.Parse(f[3]), UserName = f[4], Password = f[5] };
        }

        public ComputerGroupInfo GetGroupByName(string name) { return Group(Find("group", 2, name)); }

        public ComputerGroupInfo GetGroup(int id) { return Group(Find("group", 1, id.ToString())); }

        private static ComputerGroupInfo Group(string[] f)
        {
            return f == null ? null : new ComputerGroupInfo { Id = int.Parse(f[1]), Name = f[2], UserName = f[3], Password = f[4] };
        }

        private static string[] Find(string kind, int field, string value)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(Config.DataFolder, "computers.dat")))
            {
                string[] f = line.Split('|');
                if (f[0] == kind && string.Equals(f[field], value, StringComparison.OrdinalIgnoreCase))
                    return f;
            }
            return null;
        }
    }
}
