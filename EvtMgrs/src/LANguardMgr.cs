/*
 * Turns LANguard scan events, which are handled only for event ID 0, into text and alert entries.
 * The event description is XML that GetExtendedTags and GetComputer both deserialize into a
 * LANguardEvent through CreateSafeReader. GetExtendedTags returns eight values in the order that
 * fills the %1 to %8 placeholders of the GetDescription template. AddImportantEvent works the
 * other way: it reads numbered values back out of an encoded tag string and posts one
 * graphics-cache entry per finding, or a single entry named after the rule when nothing is found.
 * Errors are logged and become empty or false results instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace EvtMgrs
{
  

    public class LANguardMgr
    {
        public LANguardMgr()
        {
        }
        /// <summary>
        /// Only the pair event 0, category 0 has a name; every other pair gives an empty string.
        /// </summary>
        public String GetCategory(int _eventID, int _categoryNumber)
        {
            if ((_eventID == 0)&&
                (_categoryNumber ==0))
                return "Scan results";
            return "";
        }

        /// <summary>
        /// DTDs in the input are skipped and no XML resolver is set, so reading a description never
        /// loads an external resource.
        /// </summary>
        protected static XmlReader CreateSafeReader(TextReader _reader)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            return XmlReader.Create(_reader, settings);
        }

        /// <summary>
        /// Sets _importantField to the scanned computer and returns, in this order: total
        /// vulnerabilities, the top-ten list joined with commas, dangerous ports, missing patches,
        /// missing service packs, unauthorized applications, antivirus applications and up-to-date
        /// antivirus applications. For any event other than 0, or when deserialization throws, the
        /// list comes back empty and _importantField is left as it was.
        /// </summary>
        public List<String> GetExtendedTags(int _eventID, String _eventDescription,ref string _importantField)
        {
            List<String> extTags = new List<String>();
            if (_eventID == 0)
            {
                try
                {
                    StringReader sReader = new StringReader(_eventDescription);
                    XmlSerializer xmlReader = new XmlSerializer(typeof(LANguardEvent));
                    LANguardEvent lanEvt = (LANguardEvent)xmlReader.Deserialize(CreateSafeReader(sReader));
                    sReader.Close();

                    _importantField = lanEvt.computer;

                    StringBuilder sb = new StringBuilder();
                    extTags.Add(lanEvt.GetNumberOfVulnerabilities().ToString());
                    // Commas go only between entries, so ["A","B"] becomes "A,B". An empty list
                    // still adds an empty string, which keeps the later values at their positions.
                    foreach (string _vuln in lanEvt.topTenVulnerabilities)
                    {
                        if (sb.Length != 0)
                            sb.Append(",");
                        sb.Append(_vuln);
                    }

                    extTags.Add(sb.ToString());

                    extTags.Add(lanEvt.GetNumberOfDangerousPorts().ToString());
                    extTags.Add(lanEvt.missingPatches.ToString());
                    extTags.Add(lanEvt.missingServicePacks.ToString());
                    extTags.Add(lanEvt.unauthorizedApplications.ToString());
                    extTags.Add(lanEvt.antivirusApplications.ToString());
                    extTags.Add(lanEvt.antivirusApplicationsUpToDate.ToString());
                }
                catch (Exception ex)
                {
                    LANDETROLog.LogError("ERROR: unexpected error getting extended tags from {0}. Error: {1}, {2}",
                        _eventDescription, ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "");
                }
            }
            return extTags;
        }
        /// <summary>
        /// Placeholder %n takes the n-th value from GetExtendedTags, so %2 is the comma-joined
        /// vulnerability list.
        /// </summary>
        public String GetDescription(int _eventID, int _categoryNumber)
        {
            if ((_eventID == 0)&&
                (_categoryNumber == 0))
                return "LANguard scan has found:\r\n\t%1 vulnerabilities (%2)\r\n\t%3 dangerous open ports\r\n\t%4 missing patches\r\n\t%5 missing service packs" +
                    "\r\n\t%6 unauthorized applications\r\n\t%7 antivirus applications (%8 up to date)";
            return "";
        }

        /// <summary>
        /// Returns the computer element of the XML description, "N/A" if that element is absent, or
        /// an empty string when parsing fails.
        /// </summary>
        public string GetComputer(string _eventDescription)
        {
            try
            {
                StringReader sReader = new StringReader(_eventDescription);
                XmlSerializer xmlReader = new XmlSerializer(typeof(LANguardEvent));
                LANguardEvent lanEvt = (LANguardEvent)xmlReader.Deserialize(CreateSafeReader(sReader));
                sReader.Close();
                return lanEvt.computer;
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected error getting computer from {0}. Error: {1}, {2}",
                    _eventDescription, ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "");

            }
            return "";              
        }

        /// <summary>
        /// Returns false for a nonzero event ID or a missing graphics cache. It returns true once
        /// the tag loop ends without an exception, even when the loop stopped early on a parse
        /// warning.
        /// </summary>
        public static Boolean AddImportantEvent(int _eventID, DateTime _eventTime, String _computer, String _ruleName, String _tableSource,String _extTags, int _securityLevel)
        {
            Boolean bRet = false;
            Boolean bChanged = false;
            GraphicsCacheMgr cacheMgr = EvtManagers.GetGraphicsCacheMgr();
            if (cacheMgr == null)
                return false;
            try
            {
                if (_eventID != 0)
                    return false;

                String sTags = _extTags;
                String sMsg;
                String sTmpValue;
                String sValue;
                int nTagIndex=0;
                 // Values 1 and 3 to 8 are read in order. Value 2, the vulnerability list, is
                 // consumed by the parse but posts nothing, because the switch has no case for it.
                 for (int i = 1; i <= 8; ++i)
                 {
                     sTmpValue = String.Format("~{0:D2}~%", i);
                     // The value is the text before the marker "~0i~%" with its first five
                     // characters dropped, and the search then continues after the marker. For
                     // "xxxxx7~01~%rest", sMsg is "xxxxx7", sValue is "7", and "~02~%" is next
                     // looked for in "rest".
                     nTagIndex = sTags.IndexOf(sTmpValue);
                     // A marker that is missing, or that sits at the very start of the remaining
                     // text, counts as a parse error and ends the loop; entries already posted
                     // stay.
                     if (nTagIndex > 0)
                     {
                         sMsg = sTags.Substring(0, nTagIndex);
                         sTags = sTags.Substring(nTagIndex + sTmpValue.Length);
                         sValue = sMsg.Substring(sTmpValue.Length);
                         // format ~xy~value
                         switch(i)
                         {
                             case 1: //  High vulnerabilities
                             if(sValue != "0")
                             {
                                 cacheMgr.AddImportantEvent(_eventID, _eventTime, _computer, 
                                     "Vulnerabilities found", _tableSource, _securityLevel);
                                 bChanged = true;
                             }
                                 break;

                             case 3: //Dangerous ports
                             if(sValue != "0")
                             {
                                 cacheMgr.AddImportantEvent(_eventID, _eventTime, _computer, 
                                     "Dangerous ports found", _tableSource, _securityLevel);
                                 bChanged = true;
                             }

                                 break;

                             case 4: //missing patches
                             if(sValue != "0")
                             {
                                 cacheMgr.AddImportantEvent(_eventID, _eventTime, _computer, 
                                     "Missing patches found", _tableSource, _securityLevel);
                                 bChanged = true;
                             }

                                 break;

                             case 5: //missing service packs
                             if(sValue != "0")
                             {
                                 cacheMgr.AddImportantEvent(_eventID, _eventTime, _computer,
                                     "Missing service packs found", _tableSource, _securityLevel);
                                 bChanged = true;
                             }
                                 break;
                             case 6: //unauthorized applications  
                             if(sValue != "0")
                             {
                                 cacheMgr.AddImportantEvent(_eventID, _eventTime, _computer,
                                     "Unauthorized applications found", _tableSource, _securityLevel);
                                 bChanged = true;
                             }

                                 break;

                             // The antivirus checks are reversed, so a count of "0" is the
                             // finding. Both can fire for one scan, since a machine with no
                             // antivirus also has zero up to date.
                             case 7: //antivirus applications
                             if(sValue == "0")
                             {
                                 cacheMgr.AddImportantEvent(_eventID, _eventTime, _computer, 
                                     "No antivirus found", _tableSource, _securityLevel);
                                 bChanged = true;
                             }

                                 break;

                             case 8: //antivirus definition out of date
                             if(sValue == "0")
                             {
                                 cacheMgr.AddImportantEvent(_eventID, _eventTime, _computer, 
                                     "Antivirus not up to date", _tableSource, _securityLevel);
                                 bChanged = true;
                             }
                                 break;
                         }

        
                     }
                     else
                     {
                         LANDETROLog.LogWarning("Error parsing ext tags {0}",_extTags);
                         break;
                     }

                 }// for i
                 // When there are no findings, one entry named after the rule is posted, so a scan
                 // with nothing to report still leaves a cache entry.
                 if(!bChanged)
                    cacheMgr.AddImportantEvent(_eventID, _eventTime, _computer, _ruleName, _tableSource, _securityLevel);

                 bRet = true;
        
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("ERROR: unexpected adding important LANguard event from {0}. Error: {1}, {2}",
                    _computer, ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "");
            }
            return bRet;
        }
    }
}
