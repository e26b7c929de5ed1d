/*
 * Recovers the message of one stored record from a local or remote Windows event log and turns it
 * into a reusable description whose variable parts are %n markers, plus an XML template of its
 * EventData. GetDescriptionFromMachine opens the session, reads the record by its record ID and,
 * when the event has properties, passes two renderings of the same message (real values and blank
 * values) to AddPlaceHoldersToDescription and the record to GetTemplate. RemoveDomainName only
 * shapes the user name for a remote session.
 */
using System.Text;
using System.Diagnostics.Eventing.Reader;
using System.Security;
using System;
using DLibCommon;
using System.Collections.Generic;

namespace EvtMgrs
{
    public static class DescriptionsUtils
    {
        /// <summary>
        /// Returns true once a record matching recordId yields a non-empty description. Both ref
        /// strings are reset to empty first, but on false they may still hold text set before a
        /// failing step. category is used as the log name, and template is only filled for events
        /// that have properties.
        /// </summary>
        public static bool GetDescriptionFromMachine(ref string descriptionWithPlaceHolders, ref string template, long recordId, string category, bool isLocalHost, string serverName, string domainName, string userName, string password)
        {
            descriptionWithPlaceHolders = string.Empty;
            template = string.Empty;
            EventLogSession session = null;
            string descWithoutPlaceholders = string.Empty;
            string fullDescription = string.Empty;
            bool found = false;
            LANDETROLog.LogInfo("Parameters for GetDescriptionFromMachine: serverName {0}, domainName {1}, userName {2}, recordId {3}, category {4}, is local host {5}.",
                                      serverName == null ? string.Empty : serverName, domainName == null ? string.Empty : domainName,
                                      userName == null ? string.Empty : userName, recordId, category == null ? string.Empty : category, isLocalHost.ToString());

            // Three session kinds: the local machine, a remote server under the caller's own
            // credentials when no user name is given, or a remote server with explicit
            // credentials.
            if (isLocalHost)
            {
                session = new EventLogSession();
            }
            else
            {
                if (string.IsNullOrEmpty(userName))
                {
                    session = new EventLogSession(serverName);
                }
                else
                {
                    // EventLogSession takes the password only as a SecureString, so it is copied
                    // in character by character.
                    SecureString secPassword = new SecureString();
                    foreach (var c in password)
                    {
                        secPassword.AppendChar(c);
                    }
                    userName = RemoveDomainName(domainName, userName);


                    session = new EventLogSession(serverName, domainName, userName, secPassword, SessionAuthentication.Default);
                    secPassword.Dispose();
                }
            }

            //Query the Application event log. 
            string queryText = "*[System/EventRecordID = " + recordId.ToString() + "]";

            // The XPath filter selects by EventRecordID inside the log named by category; the loop
            // below still copes with several matches and stops at the first usable one.
            var query = new EventLogQuery(category, PathType.LogName, queryText);
            query.Session = session;

            try
            {
                using EventLogReader reader = new EventLogReader(query);
                EventRecord currentRecord = reader.ReadEvent();

                while (currentRecord != null)
                {
                    try
                    {
                        if (currentRecord.Properties.Count > 0)
                        {
                            // One empty string per property makes FormatDescription render the
                            // message with every insert blank; comparing that with the real
                            // rendering is how AddPlaceHoldersToDescription finds where each value
                            // sits.
                            List<string> properties = new List<string>();
                            for (int i = 0; i < currentRecord.Properties.Count; i++)
                            {
                                properties.Add("");
                            }
                            descWithoutPlaceholders = currentRecord.FormatDescription(properties);
                            fullDescription = currentRecord.FormatDescription();
                            // Both renderings must be non-empty, otherwise this record is skipped
                            // and the next one is read.
                            found = !string.IsNullOrEmpty(fullDescription) && !string.IsNullOrEmpty(descWithoutPlaceholders);
                            if (found)
                            {
                                descriptionWithPlaceHolders = AddPlaceHoldersToDescription(descWithoutPlaceholders, fullDescription,
                                                                                                           currentRecord.Properties);
                                template = GetTemplate(currentRecord);
                            }
                        }
                        else
                        {
                            // Without properties the message has no variable parts, so the
                            // rendered text is stored as is and the template stays empty.
                            descriptionWithPlaceHolders = currentRecord.FormatDescription();
                            found = !string.IsNullOrEmpty(descriptionWithPlaceHolders);
                        }

                        if (found)
                        {
                            break;
                        }
                    }
                    catch (Exception e1)
                    {
                        // A failure here only abandons this record; the loop goes on with the next
                        // one.
                        LANDETROLog.LogError("ERROR: Cannot get description with placeholders or template: description {0},description without place holders {1}, description with place holders {2}, template {3}, error message: {4}", fullDescription, descWithoutPlaceholders, descriptionWithPlaceHolders, template, e1.Message);
                        found = false;

                    }
                    finally
                    {
                        // Runs on break too, so every record read is disposed, including the one
                        // that was used.
                        currentRecord.Dispose();
                    }
                    currentRecord = reader.ReadEvent();
                }
            }
            catch (EventLogException e)
            {
                LANDETROLog.LogError("Could not query the remote computer! " + e.Message);
                found = false;
            }
            finally
            {
                // Runs whether the reader succeeded or threw, so the session is always released
                // once the query was attempted.
                session.Dispose();
            }

            return found;
        }

        internal static string RemoveDomainName(string domainName, string userName)
        {
            ////remove the domain name
            string lookFor = domainName + "\\";
            int remove = userName.IndexOf(lookFor, 0, StringComparison.InvariantCultureIgnoreCase);
            if (remove > -1)
            {
                return userName.Substring(remove + lookFor.Length);
            }
            else
            {
                string lookFor2 = "@" + domainName;
                remove = userName.IndexOf(lookFor2);
                if (remove > -1)
                {
                    return userName.Substring(0, remove);
                }
            }
            return userName;
        }

        /// <summary>
        /// Rebuilds description with each property value replaced by %n, n being the property index
        /// plus one. descWithoutPlaceholders is the same message with blank inserts; wherever the
        /// two stop agreeing, a property value that continues the text is looked for and inserted
        /// into descWithoutPlaceholders so they line up again. Example: "User bob logged on"
        /// against "User  logged on" with property "bob": at i = 5 they differ, "User " + "bob"
        /// matches, "%1" is written, i jumps ahead, and the rest is copied, giving "User %1 logged
        /// on".
        /// </summary>
        internal static string AddPlaceHoldersToDescription(string descWithoutPlaceholders, string description, IList<EventProperty> properties)
        {
            //description without placeholders and with publisher specified placeholders
            string annotatedDescription = "";
            StringBuilder sbAnnotatedDescription = new StringBuilder();
            StringBuilder sbDescWithoutPlaceholders = new StringBuilder();
            Dictionary<int, string> placeholders = new Dictionary<int, string>();
            bool foundPlaceholder = false;
            // sbDescWithoutPlaceholders always equals description up to i, so every candidate test
            // is a plain prefix comparison.
            for (int i = 0; i < description.Length; i++)
            {
                if (i < descWithoutPlaceholders.Length)
                {
                    if (((description.Substring(0, i + 1)).Equals(descWithoutPlaceholders.Substring(0, i + 1))))
                    {
                        sbAnnotatedDescription.Append(description[i]);
                        sbDescWithoutPlaceholders.Append(description[i]);
                        continue;
                    }
                    // Properties whose value is not yet recorded are tried in index order, so when
                    // two could fit here the lower index wins.
                    for (int j = 0; j < properties.Count; j++)
                    {
                        foundPlaceholder = false;
                        if (!(placeholders.ContainsKey(j) && placeholders[j].Equals(properties[j].Value.ToString())))
                        {
                            if (i + properties[j].Value.ToString().Length <= description.Length)
                            {

                                string temp = description.Substring(0, i + properties[j].Value.ToString().Length);
                                if (((sbDescWithoutPlaceholders.ToString() + properties[j].Value.ToString()).Equals(temp)))
                                {
                                    descWithoutPlaceholders = descWithoutPlaceholders.Insert(i, properties[j].Value.ToString());
                                    sbDescWithoutPlaceholders.Append(properties[j].Value.ToString());
                                    sbAnnotatedDescription.Append("%" + (j + 1).ToString());
                                    placeholders.Add(j, properties[j].Value.ToString());
                                    // i moves to the value's last character and the loop increment
                                    // resumes just after it. A property with an empty value
                                    // matches at once and adds its %n without consuming text.
                                    i = i + properties[j].Value.ToString().Length - 1;
                                    foundPlaceholder = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Past the end of the blank rendering there is nothing left to compare, so
                    // only the property search runs; this happens when the message ends in an
                    // insert.
                    for (int j = 0; j < properties.Count; j++)
                    {
                        foundPlaceholder = false;
                        if (!(placeholders.ContainsKey(j) && placeholders[j].Equals(properties[j].Value.ToString())))
                        {
                            if (i + properties[j].Value.ToString().Length <= description.Length)
                            {

                                string temp = description.Substring(0, i + properties[j].Value.ToString().Length);
                                if (((sbDescWithoutPlaceholders.ToString() + properties[j].Value.ToString()).Equals(temp)))
                                {
                                    descWithoutPlaceholders = descWithoutPlaceholders.Insert(i, properties[j].Value.ToString());
                                    sbDescWithoutPlaceholders.Append(properties[j].Value.ToString());
                                    sbAnnotatedDescription.Append("%" + (j + 1).ToString());
                                    placeholders.Add(j, properties[j].Value.ToString());
                                    i = i + properties[j].Value.ToString().Length - 1;
                                    foundPlaceholder = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                // When no new property fits, an already used value is inserted again; this takes
                // the first entry whose value is the text at this spot.
                if (!foundPlaceholder)
                {
                    foreach (KeyValuePair<int, string> item in placeholders)
                    {
                        if (i + item.Value.Length <= description.Length &&
                            (sbDescWithoutPlaceholders.ToString() + item.Value).Equals(description.Substring(0, i + item.Value.Length)))
                        {
                            descWithoutPlaceholders = descWithoutPlaceholders.Insert(i, item.Value.ToString());
                            sbDescWithoutPlaceholders.Append(item.Value.ToString());
                            sbAnnotatedDescription.Append("%" + (item.Key + 1).ToString());
                            i = i + item.Value.Length - 1;
                            foundPlaceholder = true;
                            break;
                        }
                    }
                }
                // Text that no value explains is copied as it is, and kept in line in
                // descWithoutPlaceholders.
                if (!foundPlaceholder)
                {
                    descWithoutPlaceholders = descWithoutPlaceholders.Insert(i, description[i].ToString());
                    sbAnnotatedDescription.Append(description[i]);
                    sbDescWithoutPlaceholders.Append(description[i]);
                }
            }
            annotatedDescription = sbAnnotatedDescription.ToString();
            return annotatedDescription;
        }

        /// <summary>
        /// Returns the record XML from the first &lt;EventData&gt; through the first
        /// &lt;/EventData&gt;, or empty when either tag is missing, with element texts equal to a
        /// property value turned into %n. Example: &lt;Data Name='User'&gt;bob&lt;/Data&gt; for
        /// property 0 becomes &lt;Data Name='User'&gt;%1&lt;/Data&gt;.
        /// </summary>
        internal static string GetTemplate(EventRecord eventInstance)
        {
            string xmlData = eventInstance.ToXml();
            string templateXml = string.Empty;
            string searchString = "<EventData>";
            string endTagString = "</EventData>";
            if (!string.IsNullOrEmpty(xmlData) && xmlData.IndexOf(searchString) != -1)
            {
                int start = xmlData.IndexOf("<EventData>");
                if (xmlData.IndexOf(endTagString) != -1)
                {
                    int end = xmlData.IndexOf(endTagString);
                    templateXml = xmlData.Substring(start, end + endTagString.Length - start);
                }
            }
            for (int i = 0; i < eventInstance.Properties.Count; i++)
            {
                // Only whole element texts bounded by > and < are replaced, every occurrence at
                // once; with two equal values the lower index claims them all.
                if (templateXml.Contains(">" + eventInstance.Properties[i].Value.ToString() + "<"))
                {
                    templateXml = templateXml.Replace(">" + eventInstance.Properties[i].Value.ToString() + "<",
                                                                              ">%" + (i + 1).ToString() + "<");
                }
            }
            return templateXml;
        }
    }
}
