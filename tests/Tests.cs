/*
 * The test program: runs each test in turn under Mono and Xvfb, prints a line for each and a closing
 * "N passed, N failed" line, and exits non-zero when a test fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Each test is a method that throws through Check when an expectation fails, and Run records it in
/// the shared passed and failed counters before the next one starts. The tests drive
/// LaunchReadiness, LaunchWindow and NativeManager directly, swap their StartServer, Probe,
/// OpenApplication and NetworkAddresses delegates for fakes, and use Pump to run the Windows Forms
/// message loop while their async work finishes. EndToEnd works on the real instance folder and
/// connection.json, so it moves them aside first and puts them back in its finally block. It also
/// stops the RenraRexNative service before it starts and again at the end.
/// </summary>
internal static class Tests
{
    /// <summary>
    /// Only Run changes these counters, and Main reads them once every test has run.
    /// </summary>
    private static int passed, failed;

    /// <summary>
    /// The forms and controls in these tests are created on this thread, and the attribute marks it
    /// as a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main()
    {
        Run("launcher: readiness needs state ready, a fresh time and every check true", Readiness);
        Run("launcher: only a loopback http root is accepted", LocalAddress);
        Run("launcher: the application opens once the probe passes", OpensWhenReady);
        Run("wizard: company and account pages validate, then Install hands the values on", Install);
        Run("wizard: status page follows service-status.json and native.json", StatusPage);
        Run("end to end: the wizard installs, the service serves, the launcher opens it, the service stops", EndToEnd);
        Console.WriteLine(passed + " passed, " + failed + " failed");
        // A single failed test turns the exit code into 1.
        return failed == 0 ? 0 : 1;
    }

    private static void Run(string name, Action test)
    {
        // passed grows only if the test returns normally, and any exception is caught, so one
        // failure never stops the tests after it. The exception's full text, stack included, goes
        // on the FAIL line.
        try { test(); passed++; Console.WriteLine("ok   " + name); }
        catch (Exception exception) { failed++; Console.WriteLine("FAIL " + name + ": " + exception); }
    }

    private static void Check(bool condition, string what) { if (!condition) throw new Exception(what); }

    /// <summary>
    /// updated_at is given in Unix seconds, set age seconds in the past. web is pasted in as raw
    /// JSON, so a caller can pass "\"true\"" to make checks.web a string instead of a boolean.
    /// </summary>
    private static string Json(string state, double age, string web)
    {
        var now = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        // InvariantCulture keeps a dot as the decimal separator, because a culture that uses a
        // comma would make the JSON invalid.
        return "{\"state\":\"" + state + "\",\"updated_at\":" + (now - age).ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",\"checks\":{\"database\":true,\"redis\":true,\"backend\":true,\"worker\":true,\"automations\":true,\"recovery\":true,\"web\":" + web + "}}";
    }

    private static void Readiness()
    {
        Check(LaunchReadiness.IsReady(Json("ready", 1, "true"), DateTime.UtcNow), "fresh and ready");
        // A status written 40 seconds ago must be refused as stale, while one written 1 second ago
        // is accepted on the line above.
        Check(!LaunchReadiness.IsReady(Json("ready", 40, "true"), DateTime.UtcNow), "stale");
        Check(!LaunchReadiness.IsReady(Json("ready", 1, "\"true\""), DateTime.UtcNow), "a check as a string");
        Check(!LaunchReadiness.IsReady(Json("starting", 1, "true"), DateTime.UtcNow), "not ready");
        Check(!LaunchReadiness.IsReady("{", DateTime.UtcNow), "malformed");
    }

    private static void LocalAddress()
    {
        Check(LaunchReadiness.LocalAddress("http://localhost:8096").AbsoluteUri == "http://localhost:8096/", "loopback root");
        // Each address breaks one rule: the https scheme, a host that is not loopback, a path
        // other than the root, and user info in the address.
        foreach (var bad in new[] { "https://localhost:8096/", "http://example.com/", "http://localhost:8096/app", "http://u@localhost/" })
        {
            var thrown = false;
            try { LaunchReadiness.LocalAddress(bad); } catch (Exception) { thrown = true; }
            Check(thrown, "refused " + bad);
        }
    }

    /// <summary>
    /// Pump never throws when the time runs out; it just returns, and the Check after it reports
    /// the failure. DoEvents lets work posted to the UI thread run while this loop waits.
    /// </summary>
    private static void Pump(Func<bool> done, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < deadline) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
    }

    private static void OpensWhenReady()
    {
        using (var window = new LaunchWindow(Path.GetTempPath(), new Uri("http://localhost:8096/")))
        {
            var probes = 0; var opened = false;
            window.StartServer = () => Task.FromResult(0);
            // The first probe returns false and the second returns true, so the window must probe
            // again before it opens; the check expects exactly two probes.
            window.Probe = () => Task.FromResult(++probes >= 2);
            window.OpenApplication = () => opened = true;
            var opening = window.BeginOpening(); Pump(() => opening.IsCompleted, 10);
            Check(opened && probes == 2, "opened after the second probe");
        }
        using (var window = new LaunchWindow(Path.GetTempPath(), new Uri("http://localhost:8096/")))
        {
            // StartServer throws before it returns a task, and the window must still show its
            // failure message.
            window.StartServer = () => { throw new Exception("helper failed"); };
            var opening = window.BeginOpening(); Pump(() => opening.IsCompleted, 10);
            Check(Text(window).Contains("n’a pas pu démarrer"), "start failure message");
        }
    }

    private static string Text(Control parent)
    {
        // Collects the Text of every control below parent, at any depth, one per line.
        var text = ""; foreach (Control control in parent.Controls) text += control.Text + "\n" + Text(control); return text;
    }

    /// <summary>
    /// Find searches nested controls too. If no control has the name, indexing [0] throws and the
    /// test fails.
    /// </summary>
    private static T Get<T>(Control form, string name) where T : Control { return (T)form.Controls.Find(name, true)[0]; }

    private static string Folder()
    {
        // The GUID in "N" format gives a new empty folder for each call; these folders are not
        // deleted here.
        var folder = Path.Combine(Path.GetTempPath(), "renrarex-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder;
    }

    private static void Install()
    {
        var data = Folder(); Dictionary<string, object> handed = null;
        // The callback takes the place of the real installation: it keeps the values it is handed
        // and writes the native.json that the status page reads next.
        using (var wizard = new NativeManager(AppDomain.CurrentDomain.BaseDirectory, data, values => { handed = values; File.WriteAllText(Path.Combine(data, "native.json"), "{\"port\":8096,\"network_enabled\":true}"); }))
        {
            var error = Get<Label>(wizard, "ValidationError");
            Check(!wizard.GoNext() && error.Text.Contains("entreprise"), "empty company refused");
            // The surrounding spaces are there to check trimming, since the company must be handed
            // on as "Atelier".
            Get<TextBox>(wizard, "Company").Text = "  Atelier  ";
            Check(wizard.GoNext(), "company accepted");
            Get<TextBox>(wizard, "Username").Text = "admin";
            Get<TextBox>(wizard, "Email").Text = "   ";
            Get<TextBox>(wizard, "Password").Text = "motdepasse1";
            Get<TextBox>(wizard, "ConfirmPassword").Text = "motdepasse1";
            // Each attempt runs InstallAsync and pumps for up to 10 seconds; a refused attempt
            // must leave handed null.
            Action install = () => { var task = wizard.InstallAsync(); Pump(() => task.IsCompleted, 10); };
            install(); Check(handed == null && error.Text.Contains("e-mail"), "empty e-mail refused");
            Get<TextBox>(wizard, "Email").Text = "pas-une-adresse";
            install(); Check(handed == null && error.Text.Contains("e-mail"), "bad e-mail refused");
            Get<TextBox>(wizard, "Email").Text = "admin@atelier.ci";
            Get<TextBox>(wizard, "Password").Text = "court"; Get<TextBox>(wizard, "ConfirmPassword").Text = "court";
            install(); Check(handed == null && error.Text.Contains("10 caractères"), "short password refused");
            Get<TextBox>(wizard, "Password").Text = "motdepasse1"; Get<TextBox>(wizard, "ConfirmPassword").Text = "motdepasse2";
            install(); Check(handed == null && error.Text.Contains("correspondent"), "unmatched password refused");
            Get<TextBox>(wizard, "ConfirmPassword").Text = "motdepasse1";
            install();
            // The port is expected to be 8096 even though LocalPort is never set in this test.
            Check(handed != null && (string)handed["company"] == "Atelier" && (string)handed["country"] == "ci" && (int)handed["port"] == 8096 && (string)handed["password"] == "motdepasse1", "values handed on");
            // A Previous button that reads "Fermer" shows that the wizard has reached the status
            // page.
            Check(Get<Button>(wizard, "Previous").Text == "Fermer", "status page shown");
        }
    }

    private static void StatusPage()
    {
        var data = Folder();
        File.WriteAllText(Path.Combine(data, "native.json"), "{\"port\":8123,\"network_enabled\":true}");
        // progress 120 is out of range, and the page must show it clamped to 99 %.
        File.WriteAllText(Path.Combine(data, "service-status.json"), "{\"state\":\"error\",\"message\":\"Port occupé\",\"progress\":120}");
        using (var wizard = new NativeManager(AppDomain.CurrentDomain.BaseDirectory, data, null))
        {
            // A fixed address replaces the lookup of the real network interfaces, so the share
            // link can be predicted.
            wizard.NetworkAddresses = () => new[] { "192.0.2.10" };
            wizard.RefreshState();
            Check(Get<Button>(wizard, "Previous").Text == "Fermer", "a configured folder opens on the status page");
            Check(Get<Label>(wizard, "InstallationTitle").Text == "Une vérification est nécessaire", "error state");
            Check(Get<Label>(wizard, "ProgressText").Text.StartsWith("99 %"), "progress clamped");
            Check(Get<TextBox>(wizard, "ShareAddress").Text == "http://192.0.2.10:8123/", "share link");
            // JavaScriptSerializer throws ArgumentException on this text, which RefreshState
            // catches, so the title from the last valid status must stay on screen.
            File.WriteAllText(Path.Combine(data, "service-status.json"), "[not json");
            // With network_enabled false, ShareAddress returns an empty string and the share
            // button changes to the action that enables the network.
            File.WriteAllText(Path.Combine(data, "native.json"), "{\"port\":8123,\"network_enabled\":false}");
            wizard.RefreshState();
            Check(Get<Label>(wizard, "InstallationTitle").Text == "Une vérification est nécessaire", "malformed status keeps the last state");
            Check(Get<TextBox>(wizard, "ShareAddress").Text == "" && Get<Button>(wizard, "ShareAction").Text == "Activer le réseau", "network disabled");
        }
    }

    /// <summary>
    /// Runs the programs as they are joined: the wizard's own Configure (runtime.py, connection.json,
    /// the service under mono-service), the launcher's own start, probe and browser, then a stop. The
    /// instance folder and connection.json are set aside and put back.
    /// </summary>
    private static void EndToEnd()
    {
        var root = AppDomain.CurrentDomain.BaseDirectory; var bin = Folder();
        // This is the machine-wide instance folder, not a temporary one, which is why it is moved
        // aside and restored.
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenraRex");
        var connection = Path.Combine(root, "connection.json"); var kept = data + ".kept"; var keptConnection = connection + ".kept";
        // stop acts only when the service is not already Stopped, and then waits up to 30 seconds
        // for it to stop; on failure WaitForStatus throws TimeoutException.
        Action stop = () => { using (var service = new System.ServiceProcess.ServiceController("RenraRexNative")) if (service.Status != System.ServiceProcess.ServiceControllerStatus.Stopped) { service.Stop(); service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); } };
        stop();
        if (Directory.Exists(data)) Directory.Move(data, kept);
        if (File.Exists(connection)) File.Move(connection, keptConnection);
        try
        {
            using (var wizard = new NativeManager(root, data, null))
            {
                Get<TextBox>(wizard, "Company").Text = "Atelier"; wizard.GoNext();
                Get<TextBox>(wizard, "Username").Text = "admin"; Get<TextBox>(wizard, "Email").Text = "admin@atelier.ci";
                Get<TextBox>(wizard, "Password").Text = Get<TextBox>(wizard, "ConfirmPassword").Text = "motdepasse1";
                // This port is checked later, both in native.json and in the address that the
                // launcher opens.
                Get<NumericUpDown>(wizard, "LocalPort").Value = 18096;
                var task = wizard.InstallAsync(); Pump(() => task.IsCompleted, 60);
                // Each pass rereads the status files with RefreshState until the page says ready,
                // for up to 60 seconds.
                Pump(() => { wizard.RefreshState(); return Get<Label>(wizard, "InstallationTitle").Text == "Votre espace est prêt"; }, 60);
                // Adding ValidationError to the failure message shows why the installation did not
                // become ready.
                Check(Get<Label>(wizard, "InstallationTitle").Text == "Votre espace est prêt", "ready: " + Get<Label>(wizard, "ValidationError").Text);
            }
            var native = File.ReadAllText(Path.Combine(data, "native.json"));
            Check(native.Contains("18096") && !native.Contains("motdepasse1"), "native.json holds the port and no password");
            // The launcher's browser stand-in hands the address to xdg-open, here one that records it.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"" + bin + "/opened\"\n");
            System.Diagnostics.Process.Start("chmod", "+x " + bin + "/xdg-open").WaitForExit();
            // Putting bin first in PATH makes the recording xdg-open script run instead of the
            // system one.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            // connection.json is written by the wizard's Configure step, and its url is checked
            // through LocalAddress just as the launcher does.
            var url = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(connection))["url"];
            using (var window = new LaunchWindow(root, LaunchReadiness.LocalAddress(url)))
            {
                var opening = window.BeginOpening(); var opened = Path.Combine(bin, "opened");
                // The loop waits for both the opening task and the file the script writes, because
                // the script may finish after the task.
                Pump(() => opening.IsCompleted && File.Exists(opened), 60);
                Check(File.Exists(opened) && File.ReadAllText(opened).Trim() == "http://localhost:18096/", "browser opened on the address");
            }
            stop();
            var status = Path.Combine(data, "service-status.json");
            // Once stopped, the service must have written the stopped state into
            // service-status.json.
            Check(File.ReadAllText(status).Contains("\"stopped\""), "service stopped: " + File.ReadAllText(status));
            // Started again after that stop, the service must still end when its host crashes.
            using (var service = new System.ServiceProcess.ServiceController("RenraRexNative"))
            {
                // On a fresh controller, Start removes a lock file that names no live process
                // before it runs mono-service.
                service.Start(); Pump(() => File.ReadAllText(status).Contains("\"ready\""), 30);
                Check(File.ReadAllText(status).Contains("\"ready\""), "ready after a restart: " + File.ReadAllText(status));
                // SIGKILL gives update_host.py no chance to clean up. The wait then needs the
                // process named in the lock file to end, or to become a zombie, within 30 seconds.
                System.Diagnostics.Process.Start("pkill", "-KILL -f update_host.py").WaitForExit();
                service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }
        finally
        {
            // The service is stopped again whatever happened. The test's instance folder and
            // connection.json are deleted and the saved copies moved back.
            stop();
            if (Directory.Exists(data)) Directory.Delete(data, true);
            if (Directory.Exists(kept)) Directory.Move(kept, data);
            if (File.Exists(connection)) File.Delete(connection);
            if (File.Exists(keptConnection)) File.Move(keptConnection, connection);
        }
    }
}
