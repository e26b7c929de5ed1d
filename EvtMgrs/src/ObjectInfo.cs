/*
 * Carries an object's ID, name, process ID and client user name.
 */
namespace EvtMgrs
{
    public class ObjectInfo
    {
        public int objectID;
        public int processID;
        public string objectName;
        public string clientUserName;
    }
}
