/*
 * Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), compiled into
 * RenraRex-Configuration.exe and RenraRex.exe on a non-Windows build only. It drives Mono's
 * mono-service host on <application folder>/<service>.exe with one lock file in the temp folder:
 * the service is Running while that lock file names a live process, or while a process it started
 * and Stop noted is still alive, Stopped otherwise; Start removes a lock file that names no live process.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, Running = 4 }

    public class ServiceController : IDisposable
    {
        private readonly string name;
        private string LockFile { get { return Path.Combine(Path.GetTempPath(), name + ".lock"); } }
        /// <summary>
        /// The service's child processes, noted by Stop. Under Mono, OnStop cannot wait for them
        /// (RequestAdditionalTime throws), so the service is Stopped only once they have ended too,
        /// as after OnStop's wait on Windows.
        /// </summary>
        private int[] hosts = new int[0];

        public ServiceController(string name) { this.name = name; }

        /// <summary>
        /// Read from the lock file on each access, so Refresh has nothing to do.
        /// </summary>
        public ServiceControllerStatus Status { get { return Pid() > 0 || Array.Exists(hosts, Alive) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; } }

        public void Refresh() { }

        /// <summary>
        /// mono-service refuses to start while its lock file exists, and removes it only when stopped
        /// by SIGTERM: the lock left by a service that ended otherwise (a host crash) goes first.
        /// </summary>
        public void Start()
        {
            if (Pid() == 0) File.Delete(LockFile);
            var root = AppDomain.CurrentDomain.BaseDirectory;
            Run("mono-service", "-l:" + LockFile + " -n:" + name + " -d:" + root + " " + Path.Combine(root, name + ".exe"));
        }

        /// <summary>
        /// SIGTERM makes mono-service call OnStop and then remove the lock file.
        /// </summary>
        public void Stop() { var pid = Pid(); if (pid > 0) { hosts = Children(pid); Run("kill", "-TERM " + pid); } }

        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desired)
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Le service " + name + " n’a pas atteint l’état " + desired + " à temps.");
                Thread.Sleep(250);
            }
        }

        public void Dispose() { }

        private int Pid()
        {
            int pid;
            try { return int.TryParse(File.ReadAllText(LockFile).Trim(), out pid) && Alive(pid) ? pid : 0; }
            catch (IOException) { return 0; }
        }

        /// <summary>
        /// The fields of /proc/&lt;pid&gt;/stat after the command name (state, parent, ...), or null once
        /// the process is gone.
        /// </summary>
        private static string[] Stat(string pid)
        {
            try { var stat = File.ReadAllText("/proc/" + pid + "/stat"); return stat.Substring(stat.LastIndexOf(')') + 2).Split(' '); }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// A zombie has ended: nobody may reap it here.
        /// </summary>
        private static bool Alive(int pid) { var stat = Stat(pid.ToString()); return stat != null && stat[0] != "Z"; }

        private static int[] Children(int parent)
        {
            var children = new System.Collections.Generic.List<int>(); int pid;
            foreach (var folder in Directory.GetDirectories("/proc"))
            {
                var entry = Path.GetFileName(folder); var stat = int.TryParse(entry, out pid) ? Stat(entry) : null;
                if (stat != null && stat[1] == parent.ToString()) children.Add(pid);
            }
            return children.ToArray();
        }

        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(file + " a échoué (code " + process.ExitCode + ").");
            }
        }
    }
}
