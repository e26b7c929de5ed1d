// Stand-in for the Windows account and group lookup that decides who is an administrator: the
// administrators of each machine come from admins.dat in the data folder ("MACHINE|DOMAIN\USER"
// a line); 4732/4733 events (member added to / removed from a group) change what it knows of a
// machine until FinishCheckingSessionOnMachine forgets it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace CheckAdmin
{
    public class AdminChecker
    {
        // machine -> (account -> is admin), learnt from events
        private readonly Dictionary<string, Dictionary<string, bool>> learnt = new Dictionary<string, Dictionary<string, bool>>();

        public bool IsAdmin(string account, string machine, DateTime when)
        {
            string key = machine.ToUpperInvariant();
            bool isAdmin;
            lock (learnt)
            {
                if (learnt.ContainsKey(key) && learnt[key].TryGetValue(account.ToUpperInvariant(), out isAdmin))
                    return isAdmin;
            }
            foreach (string line in File.ReadAllLines(Path.Combine(selmcrmi.Config.DataFolder, "admins.dat")))
            {
                string[] f = line.Split('|');
                if (f.Length == 2 && f[0].ToUpperInvariant() == key && f[1].ToUpperInvariant() == account.ToUpperInvariant())
                    return true;
            }
            return false;
        }

        /// <summary>4732/4733: tag 00 is the member, tag 02 the group.</summary>
        public bool ProcessEvent(uint eventId, string machine, string relExtTags, DateTime when)
        {
            if (eventId != 4732 && eventId != 4733)
                return true;
            Dictionary<string, string> tags = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(relExtTags, "%@(\\d\\d)@(.*?)~\\1~%"))
                tags[m.Groups[1].Value] = m.Groups[2].Value;
            if (!tags.ContainsKey("00") || !tags.ContainsKey("02") || !string.Equals(tags["02"], "Administrators", StringComparison.OrdinalIgnoreCase))
                return false;
            lock (learnt)
            {
                string key = machine.ToUpperInvariant();
                if (!learnt.ContainsKey(key))
                    learnt[key] = new Dictionary<string, bool>();
                learnt[key][tags["00"].ToUpperInvariant()] = eventId == 4732;
            }
            return true;
        }

        public void FinishCheckingSessionOnMachine(string machine)
        {
            lock (learnt)
            {
                learnt.Remove(machine.ToUpperInvariant());
            }
        }
    }
}
