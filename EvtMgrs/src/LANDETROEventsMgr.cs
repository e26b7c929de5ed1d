using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvtMgrs
{
    /// <summary>
    /// Routes third-party event sources to a parser; only the LANguard source is handled and every
    /// other source gets empty results.
    /// </summary>
    public class LANDETROEventsMgr
    {
        protected const string LANGUARD_SOURCE_NAME = "LANDETRO LANguard";
        protected const string ESM_AUDIT_SOURCE_NAME = "LANDETRO EventsManager";

        protected const string ID_START_SEPARATOR = "%@";
        protected const string ID_END_SEPARATOR = "@";

        protected const string TAG_START_SEPARATOR = "~";
        protected const string TAG_END_SEPARATOR = "~%";

        protected LANguardMgr languardEventMgr = null;

        protected bool isIinitialized = false;

        public LANDETROEventsMgr()
        {
            languardEventMgr = new LANguardMgr();
        }

        public void Initialize()
        {
            if (!isIinitialized)
            {
                isIinitialized = true;
            }
        }


        public string GetComputer(string _source, string _eventDescription)
        {
            if (_source == LANGUARD_SOURCE_NAME)
            {
                return languardEventMgr.GetComputer(_eventDescription);
            }

            return "";
        }


        public string GetDescription(int _eventID, string _source, int _categoryNumber)
        {
            if (_source == LANGUARD_SOURCE_NAME)
                return languardEventMgr.GetDescription(_eventID, _categoryNumber);

            return "";
        }

        /// <summary>
        /// For the extended tags we place a flag, first is null in which you find the nothing
        /// just <%01~ELEvt_NodeName~, at 02 we place SourceProcessPid, 03-ELEvt_ObjectName, 04-ELEvt_HandleID, 05-ELEvt_ObjectFlags, 06-ELEvt_ObjectAccessGranted
        /// 07-ELEvt_ProcessID, 08-ELEvt_LogonGUID , 09-ELEvt_LogonID, 10-ELEvt_AccessMask, 11-ELEvt_PrivilegeList, 12-ELEvt_ImageName, 13-ELEvt_ProtocolName
        /// 14-ELEvt_Domain, 15 - ELEvt_IPAddress, 16-ELEvt_IPPort, 17-ELEvt_TransactionID, 18-ELEvt_ContextGUID, 19-ELEvt_IPLocal, 20-ELEvt_IPPort
        /// 21-IPRemote
        /// e.g {EventID, SourceProcessID, ObjectName, HandleId, ObjectFlags, isObjectGranted, ProcessID, LogonGUID, LogonID,
        /// * AccessMask, PrivilegeList, ProcessName, ProtocolName, ClientDomain, IPAddress, IPPort, TransactionID, ContextGUID, IPLocal, LocalPort, IPRemote}
        /// 
        /// We need to check if the event is retrieved from LANGuard. The reason is the returned strings don't have the same number of entries.
        /// In this case we need to work around in the calling code
        /// 
        /// </summary>
        /// <param name="_eventID"></param>
        /// <param name="_eventDescription"></param>
        /// <returns></returns>
        public List<string> GetExtendedTags(int _eventID, string _source, string _eventDescription, ref string _importantField)
        {
            if (_source == LANGUARD_SOURCE_NAME)
                return languardEventMgr.GetExtendedTags(_eventID, _eventDescription, ref _importantField);

            return new List<string>();
        }

        public string GetCategory(int _eventID, string _source, int _categoryNumber)
        {
            if (_source == LANGUARD_SOURCE_NAME)
            {
                return languardEventMgr.GetCategory(_eventID, _categoryNumber);
            }
            return "";
        }

        /// <summary>
        /// Actual replacement string are stored in a different container (a hash table with string id, string value pair), and the full line format is index-tag.
        /// This method helper handles adding items to the tag repository
        /// </summary>
        /// <param name="_tagsRepository"></param>
        /// <param name="_replacementStringToAdd"></param>
        /// <param name="_tagID"></param>
        public static void AddReplacementString(StringBuilder _tagsRepository, string _replacementStringToAdd, string _tagID)
        {
            // Writes the tag in the same "%@id@value~id~%" form that ObjectMgr reads back, e.g. id
            // "04" and "x" give "%@04@x~04~%".
            _tagsRepository.AppendFormat("{0}{1}{2}{3}{4}{5}{6}", ID_START_SEPARATOR, _tagID, ID_END_SEPARATOR, _replacementStringToAdd, TAG_START_SEPARATOR, _tagID, TAG_END_SEPARATOR);
        }

    }
}
