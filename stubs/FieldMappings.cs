// Stand-in for the product's field-mapping tables: tag names to column names, and the names of
// the events table's system-tag columns (one per Windows system property, in its order).
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace selmcrmi.DataStructure
{
    public static class FieldMappings
    {
        public static readonly List<string> SysTagsList = new List<string>();

        static FieldMappings()
        {
            for (int i = 0; i < 18; i++)
                SysTagsList.Add(SanitizeFieldName(string.Format("systag {0:00}", i)));
        }

        /// <summary>Lower case; each run of characters other than letters and digits becomes one space; trimmed.</summary>
        public static string SanitizeFieldName(string name)
        {
            return Regex.Replace(name.ToLowerInvariant(), "[^\\p{L}\\p{Nd}]+", " ").Trim();
        }
    }
}
