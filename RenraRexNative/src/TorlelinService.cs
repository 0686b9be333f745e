/*
 * The service's start and stop callbacks share one file as a flag: OnStart creates the data
 * folder, clears the marker, launches the helper and watches for its exit, and OnStop writes the
 * marker before waiting. The exit handler checks that marker to tell a requested stop from a crash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

public class TorlelinService : ServiceBase {
    private Process child;
    /// <summary>
    /// Folder under the all-users application data path, passed to the helper and holding the stop
    /// marker.
    /// </summary>
    private string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenraRex");
    public TorlelinService() {
        ServiceName = "RenraRexNative";
        CanStop = true;
        AutoLog = false;
    }
    protected override void OnStart(string[] args) {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        Directory.CreateDirectory(data);
        // A marker left by an earlier stop would make a later crash look requested.
        File.Delete(Path.Combine(data, "stop.request"));
        child = Process.Start(new ProcessStartInfo(Path.Combine(root, "python", "python.exe"), "\"" + Path.Combine(root, "native-host", "update_host.py") + "\" --data \"" + data + "\"") {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = root
        });
        // Without this, Exited never fires.
        child.EnableRaisingEvents = true;
        child.Exited += (s, e) => {
            if (!File.Exists(Path.Combine(data, "stop.request"))) {
                Environment.Exit(1);
            }
        };
    }
    protected override void OnStop() {
        // Written before waiting, so the Exited handler finds it and skips Exit(1).
        File.WriteAllText(Path.Combine(data, "stop.request"), "stop");
        // 90 seconds covers the 80-second wait plus taskkill.
        RequestAdditionalTime(90000);
        if (child != null && !child.WaitForExit(80000)) {
            // /T also ends the helper's child processes; /F forces them.
            using (var tree = Process.Start(new ProcessStartInfo("taskkill.exe", "/PID " + child.Id + " /T /F") {
                UseShellExecute = false,
                CreateNoWindow = true
            })) tree.WaitForExit();
        }
    }
    public static void Main() { ServiceBase.Run(new TorlelinService()); }
}
