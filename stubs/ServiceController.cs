/*
 * Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), compiled into
 * RenraRex-Configuration.exe and RenraRex.exe on a non-Windows build only. It drives Mono's
 * mono-service host on <application folder>/<service>.exe with one lock file in the temp folder:
 * the service is Running while that lock file names a live process, Stopped otherwise.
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

        public ServiceController(string name) { this.name = name; }

        /// <summary>
        /// Read from the lock file on each access, so Refresh has nothing to do.
        /// </summary>
        public ServiceControllerStatus Status { get { return Pid() > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; } }

        public void Refresh() { }

        public void Start()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            Run("mono-service", "-l:" + LockFile + " -n:" + name + " -d:" + root + " " + Path.Combine(root, name + ".exe"));
        }

        /// <summary>
        /// SIGTERM makes mono-service call OnStop and then remove the lock file.
        /// </summary>
        public void Stop() { var pid = Pid(); if (pid > 0) Run("kill", "-TERM " + pid); }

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
            try { return int.TryParse(File.ReadAllText(LockFile).Trim(), out pid) && Directory.Exists("/proc/" + pid) ? pid : 0; }
            catch (IOException) { return 0; }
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
