/*
 * Pairs an event id, -1 until parsed, with its list of field positions.
 */
using System.Collections.Generic;

namespace EvtMgrs
{
    public class EventFields
    {
        public int eventID;
        public List<int> fieldPositions = null;

        public EventFields()
        {
            fieldPositions = new List<int>();
            eventID = -1;
        }
    }
}
