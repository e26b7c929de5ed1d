// Stand-in for the product's logging library: appends one line per call (time, level, text)
// to evtmgrs.log in the data folder.
using System;
using System.IO;

public static class LANDETROLog
{
    private static readonly object fileLock = new object();

    public static void LogInfo(string format, params object[] args) { Write("INFO", format, args); }

    public static void LogWarning(string format, params object[] args) { Write("WARNING", format, args); }

    public static void LogError(string format, params object[] args) { Write("ERROR", format, args); }

    public static void LogException(Exception ex) { Write("EXCEPTION", ex.ToString(), null); }

    private static void Write(string level, string format, object[] args)
    {
        string text = args == null || args.Length == 0 ? format : string.Format(format, args);
        lock (fileLock)
        {
            Directory.CreateDirectory(selmcrmi.Config.DataFolder);
            File.AppendAllText(Path.Combine(selmcrmi.Config.DataFolder, "evtmgrs.log"),
                string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, text, Environment.NewLine));
        }
    }
}
