/*
 * Holds the counts and strings of one LANguard scan result as XmlSerializer reads them back from
 * an event description. Two helpers total the vulnerability counts and the open-port counts.
 */
using System;
using System.Collections.Generic;

namespace EvtMgrs
{
    [Serializable]
    public class LANguardEvent
    {
        public int highVulnerabilities;
        public int mediumVulnerabilities;
        public int lowVulnerabilities;
        public int potentialVulnerabilities;
        public int missingServicePacks;
        public int missingPatches;
        public int openTCPDangerousPorts;
        public int openUDPDangerousPorts;
        public int passwordMinimunLength;
        public int passwordMinimumAge;
        public int passwordMaximumAge;
        public int installedApplications;
        public int unauthorizedApplications;
        public int antivirusApplications;
        public int antivirusApplicationsUpToDate;
        public int successAudit;
        public int failureAudit;

        /// <summary>
        /// Sums the four severity counts, so 2 high, 3 medium, 0 low and 1 potential give 6.
        /// </summary>
        public int GetNumberOfVulnerabilities()
        {
            return highVulnerabilities + mediumVulnerabilities + lowVulnerabilities + potentialVulnerabilities;
        }

        public int GetNumberOfDangerousPorts()
        {
            return openTCPDangerousPorts + openUDPDangerousPorts;
        }

        /// <summary>
        /// Stays "N/A" when the deserialized XML has no computer element, because the serializer
        /// keeps field initializers for absent elements.
        /// </summary>
        public string computer = "N/A";
        public string passwordForceLogoff = "never force";
        public string passwordHistory = "no history";
        public List<string> topTenVulnerabilities = new List<string>();

        public LANguardEvent()
        {
        }
    }
}
