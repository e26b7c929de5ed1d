/*
 * Identifies one event description by event id, publisher, OS version, language, event version and
 * flags, and carries the description text, template and source hash as payload. Equality and the
 * hash use only those six key fields, so an instance built with the short constructor equals a
 * full one with the same key and can act as a dictionary key for it.
 */
using System;
using System.Text;

namespace EvtMgrs
{
    internal class DescriptionEntryEx
    {
        public readonly int EventID;
        public readonly string PublisherName;
        public readonly string OSVersion;
        public readonly int LanguageID;
        public readonly byte EventVersion;
        public readonly int Flags;

        /// <summary>
        /// Computed once in the constructor, since the key fields are readonly and cannot change
        /// afterwards.
        /// </summary>
        private int cachedHash;

        //variable data
        public readonly int DescriptionID;
        public readonly string Description = string.Empty;
        public readonly string Template = string.Empty;
        public readonly string SourceHash = string.Empty;

        [System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "memcmp", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int memcmp(byte[] b1, byte[] b2, long count);

        /// <summary>
        /// Compares raw bytes through the C runtime memcmp; the length check comes first, so memcmp
        /// only runs on arrays of equal length.
        /// </summary>
        static bool ByteArrayCompare(byte[] b1, byte[] b2)
        {
            return b1.Length == b2.Length && memcmp(b1, b2, b1.Length) == 0;
        }

        public DescriptionEntryEx(
            int _eventID,
            string _publisherName,
            string _osVersion,
            int _languageID,
            byte evtVersion,
            int _flags)
        {
            this.EventID = _eventID;
            // Null becomes empty, so hashing and Equals can encode these strings with no null
            // check.
            this.PublisherName = string.IsNullOrEmpty(_publisherName) ? string.Empty : _publisherName;
            this.OSVersion = string.IsNullOrEmpty(_osVersion) ? string.Empty : _osVersion;
            this.LanguageID = _languageID;
            this.EventVersion = evtVersion;
            this.Flags = _flags;

            // Multiply-and-add hash over the key fields in int arithmetic, which wraps on overflow
            // in the default unchecked context. An empty publisher or OS version skips its step
            // and adds nothing.
            cachedHash = 0x3961;
            cachedHash += this.EventID;
            cachedHash *= 0x18D;
            if (this.PublisherName.Length > 0)
            {
                byte[] name = System.Text.Encoding.UTF8.GetBytes(this.PublisherName);
                int hash2 = 0;
                for (int t = 0; t < name.Length; t++)
                {
                    // Because ^ binds tighter than |, each byte is XORed into the right-shifted
                    // part, which is then ORed with the left-shifted part; >> on an int keeps the
                    // sign bit.
                    hash2 = (hash2 << 3) | (hash2 >> (29)) ^ name[t];
                }
                cachedHash += hash2;
                cachedHash *= 0x18D;
            }
            if (this.OSVersion.Length > 0)
            {
                byte[] name = System.Text.Encoding.UTF8.GetBytes(this.OSVersion);
                int hash2 = 0;
                for (int t = 0; t < name.Length; t++)
                {
                    hash2 = (hash2 << 3) | (hash2 >> (29)) ^ name[t];
                }
                cachedHash += hash2;
                cachedHash *= 0x18D;
            }
            cachedHash += this.LanguageID;
            cachedHash *= 0x18D;
            cachedHash += this.EventVersion;
            cachedHash *= 0x18D;
            cachedHash += this.Flags;
            cachedHash *= 0x18D;
        }

        public DescriptionEntryEx(
            int _eventID,
            string _publisherName,
            string _osVersion,
            int _languageID,
            byte evtVersion,
            int _flags,
            int _descriptionID,
            string _description,
            string _template,
            string _sourceHash) : this(_eventID, _publisherName, _osVersion, _languageID, evtVersion, _flags)
        {
            // Payload only; these values take no part in Equals or the hash.
            DescriptionID = _descriptionID;
            Description = _description;
            Template = _template;
            SourceHash = _sourceHash;
        }

        public override bool Equals(object obj)
        {
            DescriptionEntryEx other = obj as DescriptionEntryEx;
            if (other == null)
                return false;

            bool result = EventID == other.EventID;
            if (result)
            {
                // Strings compare by their UTF-8 bytes, which makes the match exact and
                // case-sensitive.
                result = ByteArrayCompare(System.Text.Encoding.UTF8.GetBytes(PublisherName), System.Text.Encoding.UTF8.GetBytes(other.PublisherName));
            }
            if (result)
            {
                result = ByteArrayCompare(System.Text.Encoding.UTF8.GetBytes(OSVersion), System.Text.Encoding.UTF8.GetBytes(other.OSVersion));
            }
            if (result)
            {
                result = LanguageID == other.LanguageID;
            }
            if (result)
            {
                result = EventVersion == other.EventVersion;
            }
            if (result)
            {
                result = Flags == other.Flags;
            }

            return result;
        }

        public override int GetHashCode()
        {
            return cachedHash;
        }

        internal string DisplayKeyInformation()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
            sb.AppendFormat("[event id] = {0}, [publisher name] = {1}, [os version] = {2}, [language id] = {3}, [version] = {4}, [flags] = {5}",
                EventID, PublisherName, OSVersion, LanguageID, EventVersion, Flags);
            return sb.ToString();
        }
    }
}
