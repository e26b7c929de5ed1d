/*
 * Runs each EvtMgrs manager once and prints what it returns, against a throwaway copy of the data
 * folder shipped beside the executable. The copy is made and EVTMGRS_DATA is pointed at it before
 * any manager is touched, so every stub that reads Config.DataFolder reads and writes the copy.
 * Some steps lean on earlier ones: the process owner queries follow the 4688 event that records
 * pid 0x1a4, and the 4660 delete follows the 4656 event that opens handle 0x10.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using DLibCommon.Row;
using EvtMgrs;

/// <summary>The caller's part: runs each EvtMgrs job once on a scratch copy of the shipped data.</summary>
internal static class Program
{
    /// <summary>
    /// Each value is tagged with its position as two digits, so Tags("a", "b") adds "a" as 00 and
    /// "b" as 01.
    /// </summary>
    private static string Tags(params string[] values)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < values.Length; i++)
            LANDETROEventsMgr.AddReplacementString(sb, values[i], i.ToString("00"));
        return sb.ToString();
    }

    private static void Main()
    {
        // The "N" format gives 32 hex digits without hyphens, so each run gets a new folder;
        // nothing deletes it afterwards.
        string folder = Path.Combine(Path.GetTempPath(), "evtmgrs-example-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // GetFiles is not recursive, so only the top-level files are copied.
        foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        Environment.SetEnvironmentVariable("EVTMGRS_DATA", folder);
        Console.WriteLine("data folder: " + folder);

        int id;
        DescriptionsMgrEx descriptions = EvtManagers.GetDescriptionsMgr();
        descriptions.AddDescription(4688, "Microsoft-Windows-Security-Auditing", "6.1", 1033, 0, 0,
            "A new process has been created by %2\\%3: %6 (pid %5).", "", "", out id);
        Console.WriteLine("description added: id {0}, saved: {1}", id, descriptions.SynchronizeDescriptions());
        int found;
        // A second instance checks that the saved description is found again; the && reads found
        // only after the call has set it, and True also needs the same id as AddDescription
        // returned.
        Console.WriteLine("found by a fresh cache: {0}", new DescriptionsMgrEx().DoesDescriptionExist(4688,
            "Microsoft-Windows-Security-Auditing", "6.1", 1033, 0, 0, out found) && found == id);
        // The new row is never inserted; it is only read back through ToDataRow, and each column
        // named below must exist in the events table.
        DRow row = DLibConnector.DLibAPI.MainDBaseCreateNRows("events", 1)[0];
        row.SetValue("event id", DLibCommon.ByteConverter.ToByteArray(4688));
        row.SetValue("name", DLibCommon.ByteConverter.ToByteArray("Microsoft-Windows-Security-Auditing"));
        row.SetValue("field 01", DLibCommon.ByteConverter.ToByteArray("jsmith"));
        row.SetValue("field 02", DLibCommon.ByteConverter.ToByteArray("CORP"));
        row.SetValue("field 05", DLibCommon.ByteConverter.ToByteArray(@"C:\Windows\notepad.exe"));
        row.SetValue("newprocessid str", DLibCommon.ByteConverter.ToByteArray("0x1a4"));
        Console.WriteLine("formatted: " + DescriptionsHelper.FormatDescription(
            "A new process has been created by %2\\%3: %6 (pid %5).", "6.1", row.ToDataRow()));

        string scan = "<LANguardEvent><highVulnerabilities>2</highVulnerabilities><missingPatches>4</missingPatches>" +
            "<computer>SRV01</computer><topTenVulnerabilities><string>CVE-1</string></topTenVulnerabilities></LANguardEvent>";
        string computer = "";
        LANDETROEventsMgr scanner = EvtManagers.GetLANDETROEventsMgr();
        // computer starts empty and is passed by ref; its value after the call is printed and
        // later given to LANguardMgr.AddImportantEvent.
        List<string> scanTags = scanner.GetExtendedTags(0, "LANDETRO LANguard", scan, ref computer);
        Console.WriteLine("scanner event: computer {0}, tags [{1}]", computer, string.Join(", ", scanTags));
        // Replacing the tab-led line breaks keeps the description on one printed line.
        Console.WriteLine("scanner description: " + scanner.GetDescription(0, "LANDETRO LANguard", 0).Replace("\r\n\t", " / "));

        Console.WriteLine("extended tag 5 of 4688: " + EvtManagers.GetExtTagsMgr().GetTagName(4688, 0, "6.1", "Microsoft-Windows-Security-Auditing", 5));

        ProcessMgr processes = EvtManagers.GetProcessMgr();
        // Tag 04 is 0x1a4, which is 420 in decimal: the same number passed to
        // GetUserNameForProcess and given as tag 00, "420", of the 5156 event.
        processes.ProcessEvent(4688, "SRV01", DateTime.Now, Tags("S-1-5-21-1", "jsmith", "CORP", "0x3e7", "0x1a4",
            @"C:\Windows\notepad.exe", "TokenElevationTypeFull (2)", "0x6e0"), "selm-1");
        string selm;
        Console.WriteLine("process 0x1a4 on SRV01: owner {0}; owner for a 5156 event: {1} ({2})",
            processes.GetUserNameForProcess("SRV01", 0x1a4),
            processes.GetProcessOwnerForEvent(5156, "SRV01", Tags("420", "notepad.exe"), out selm), selm);

        ObjectMgr objects = EvtManagers.GetObjectMgr();
        // Here tag 07 is the object name, tag 08 the handle 0x10 and tag 14 the pid; the 4660
        // event below carries 0x10 as tag 06.
        objects.ProcessEvent(4656, "SRV01", Tags("", "CORP\\jsmith", "", "", "", "", "", @"C:\secret.txt", "0x10", "", "", "", "", "", "0x1a4"), "6.1");
        ObjectInfo deleted = objects.ProcessEvent(4660, "SRV01", Tags("", "", "", "", "", "", "0x10"), "6.1");
        Console.WriteLine("object deleted: {0} by pid {1} ({2})", deleted.objectName, deleted.processID, deleted.clientUserName);

        Console.WriteLine("CORP\\jsmith is admin on SRV01: " + EvtManagers.GetAdminUsersMgr().IsUserAdmin("CORP\\jsmith", "SRV01", DateTime.Now));

        GraphicsCacheMgr dashboard = EvtManagers.GetGraphicsCacheMgr();
        dashboard.AddImportantEvent(0, DateTime.Now, "SRV01", "Scan rule", "events", 2);
        dashboard.AddServiceEvent(7036, DateTime.Now, "SRV01", new List<string> { "Spooler", "running" });
        Console.WriteLine("scanner findings to the dashboard: " + LANguardMgr.AddImportantEvent(0, DateTime.Now, computer, "Scan rule", "events",
            "%@01@2~01~%%@02@CVE-1~02~%%@03@0~03~%%@04@4~04~%%@05@0~05~%%@06@0~06~%%@07@1~07~%%@08@1~08~%", 2));
        Console.WriteLine("dashboard entries added; waiting for the 5-second flush ...");
        // 7000 ms leaves two seconds beyond the 5-second flush; if dashboard.db has not been
        // written by then, FileInfo.Length throws.
        Thread.Sleep(7000);
        Console.WriteLine("dashboard cache: " + new FileInfo(Path.Combine(selmcrmi.Config.DataFolder_OperationalDashboard, "dashboard.db")).Length + " bytes");

        ConnectionsMgr connections = EvtManagers.GetConnectionsMgr();
        // Arguments are evaluated left to right, so the connection is opened before it is
        // released.
        Console.WriteLine("connection to \\\\SRV01\\IPC$ opened: {0}, released: {1}", connections.OpenConnection("SRV01", "", null),
            connections.ReleaseConnection("SRV01", "", true, false));

        EvtEncryptionMgr anonymisation = EvtManagers.GetEvtEncryptionMgr();
        long flags = anonymisation.GetAnonimyzationFlagsForOS("6.1");
        Console.WriteLine("anonymisation flags of OS 6.1: {0}, back to OS {1}; enabled {2}", flags,
            anonymisation.GetOSFromAnonimyzationFlags(flags), anonymisation.AnonymizationIsEnabled);
    }
}
