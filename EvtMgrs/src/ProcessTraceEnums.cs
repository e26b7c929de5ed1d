using System.Runtime.InteropServices;

namespace EvtMgrs
{
    enum ParseState
    {
        getTag,
        getHash,
        getValue
    }

    /// <summary>
    /// The token elevation types of a process start event, numbered as the event reports them.
    /// </summary>
    enum ProcessTraceElevationType
    {
        Default = 1,
        Elevated = 2,
        Limited = 3
    }


    /// <summary>
    /// Sequential Unicode layout with LPWStr strings, matching the native NETRESOURCE structure
    /// when passed to the Win32 API.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpLocalName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpRemoteName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpComment;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpProvider;
    }


}
