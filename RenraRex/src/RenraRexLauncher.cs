/*
 * Reads connection.json from the executable's folder, checks that its "url" is a bare loopback
 * http root, and shows a dialog that drives startup. The dialog runs an elevated helper when the
 * local service is neither running nor starting. It then polls the "installation-ready" endpoint
 * every 750 ms for up to six minutes. A poll passes only when the JSON reports state "ready", has
 * a fresh timestamp and shows seven component checks as true; the browser then opens and the
 * dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class LaunchWindow : Form
{
private readonly string root;
private readonly Uri url;
private readonly Label message = new Label();
private readonly ProgressBar progress = new ProgressBar();
private readonly Button retry = new Button();
private readonly Button configure = new Button();
/// <summary>
/// Set by FormClosing and checked after each await, so no control is touched once the form is going
/// away.
/// </summary>
private bool closing;
/// <summary>
/// Stops the Shown handler and a Retry click from running two polling loops at once; cleared in
/// finally.
/// </summary>
private bool busy;
/// <summary>
/// These default to the real implementations in the constructor but are fields, so they can be
/// replaced.
/// </summary>
internal Func<Task> StartServer;
internal Func<Task<bool>> Probe;
internal Action OpenApplication;

internal LaunchWindow(string applicationRoot, Uri address)
{
root = applicationRoot;
url = address;
Text = "RenraRex";
Font = new Font("Segoe UI", 10F);
ClientSize = new Size(490, 230);
BackColor = Color.FromArgb(246, 245, 247);
FormBorderStyle = FormBorderStyle.FixedDialog;
MaximizeBox = false;
StartPosition = FormStartPosition.CenterScreen;
string icon = Path.Combine(root, "renrarex-desktop.ico");
if (File.Exists(icon)) Icon = new Icon(icon);
var title = new Label
{
Text = "Ouverture de RenraRex",
Font = new Font("Segoe UI", 16F, FontStyle.Bold),
AutoSize = true,
Location = new Point(24, 22)
};
Controls.Add(title);
message.SetBounds(24, 66, 442, 56);
message.Text = "Vérification du serveur local et des fonctions…";
Controls.Add(message);
progress.SetBounds(24, 132, 442, 8);
progress.Style = ProgressBarStyle.Marquee;
Controls.Add(progress);
retry.Text = "Réessayer";
retry.SetBounds(24, 168, 110, 34);
retry.Click += async (s, e) => await BeginOpening();
Controls.Add(retry);
configure.Text = "Configurer";
configure.SetBounds(145, 168, 110, 34);
configure.Click += (s, e) => {
// The "runas" verb asks for elevation; declining the prompt throws, and the catch reports that as
// a cancellation.
try { Process.Start(new ProcessStartInfo(Path.Combine(root, "RenraRex-Configuration.exe")) { UseShellExecute = true, Verb = "runas" }); }
catch { message.Text = "L’ouverture de la configuration a été annulée."; }
};
Controls.Add(configure);
var close = new Button { Text = "Fermer", Bounds = new Rectangle(356, 168, 110, 34) };
close.Click += (s, e) => Close();
Controls.Add(close);
StartServer = () => Task.Run(() => EnsureService());
Probe = () => Task.Run(() => CheckReady());
OpenApplication = OpenBrowser;
Shown += async (s, e) => await BeginOpening();
FormClosing += (s, e) => closing = true;
}

internal async Task BeginOpening()
{
if (busy || closing) return;
busy = true;
retry.Enabled = false;
configure.Enabled = false;
progress.Visible = true;
message.Text = "Démarrage du serveur local et vérification des composants…";
try
{
await StartServer();
// The six minutes start after StartServer returns, so the helper's wait of up to 60 seconds is not
// counted.
var deadline = DateTime.UtcNow.AddMinutes(6);
while (!closing && DateTime.UtcNow < deadline)
{
if (await Probe())
{
// The user may close the dialog during the awaited probe; opening the browser then would be
// unwanted.
if (!closing)
{
OpenApplication();
Close();
}
return;
}
await Task.Delay(750);
}
if (!closing) message.Text = "RenraRex n’est pas encore prêt. Réessayez ou ouvrez la configuration pour consulter son état.";
}
catch (Exception)
{
// Reached when EnsureService throws, for example when the helper times out or exits non-zero;
// probe failures never get here because CheckReady returns false.
if (!closing) message.Text = "Le serveur local n’a pas pu démarrer. Ouvrez la configuration pour consulter son état et réessayer.";
}
finally
{
busy = false;
if (!closing)
{
retry.Enabled = true;
configure.Enabled = true;
progress.Visible = false;
}
}
}

private bool CheckReady()
{
try
{
var request = (HttpWebRequest)WebRequest.Create(new Uri(url, "installation-ready"));
request.Proxy = null;
request.Timeout = 3000;
request.ReadWriteTimeout = 3000;
request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
using (var response = (HttpWebResponse)request.GetResponse())
using (var reader = new StreamReader(response.GetResponseStream()))
{
// GetResponse normally throws on error statuses, so those fall into the catch and count as not
// ready.
return response.StatusCode == HttpStatusCode.OK && LaunchReadiness.IsReady(reader.ReadToEnd(), DateTime.UtcNow);
}
}
catch
{
return false;
}
}

private void EnsureService()
{
using (var service = new ServiceController("RenraRexNative"))
{
service.Refresh();
if (service.Status == ServiceControllerStatus.Running ||
service.Status == ServiceControllerStatus.StartPending) return;
}
var start = new ProcessStartInfo(Path.Combine(root, "RenraRex-Demarrer.exe")) {
UseShellExecute = true,
Verb = "runas",
WindowStyle = ProcessWindowStyle.Hidden
};
using (var process = Process.Start(start))
{
// A timeout or a non-zero exit code throws, which BeginOpening turns into the start-failure
// message.
if (!process.WaitForExit(60000) || process.ExitCode != 0) throw new Exception("Le service ne démarre pas.");
}
}

private void OpenBrowser()
{
string edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe");
// Without Edge at this path, the default handler opens the address; otherwise "--app" opens it in
// a window without browser chrome.
if (!File.Exists(edge)) { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); return; }
Process.Start(new ProcessStartInfo(edge, "--app=\"" + url.AbsoluteUri + "\"") { UseShellExecute = true });
}
}

internal class LaunchReadiness
{
internal static bool IsReady(string json, DateTime utcNow)
{
try
{
var value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
if ((string)value["state"] != "ready") return false;
// The age is the current Unix time in seconds minus updated_at; for example, with updated_at 1000
// and a current time of 1020 the age is 20 and accepted, while at 1040 it is 40 and rejected.
var age = (utcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds -
Convert.ToDouble(value["updated_at"]);
if (age < -5 || age > 35) return false;
var checks = (Dictionary<string, object>)value["checks"];
foreach (var key in new[] { "database", "redis", "backend", "worker", "automations", "recovery", "web" })
{
// Each key must be present and hold a JSON boolean true; a string "true" or a missing key fails.
if (!checks.ContainsKey(key) || !(checks[key] is bool) || !(bool)checks[key]) return false;
}
return true;
}
catch { return false; }
}

internal static Uri LocalAddress(string value)
{
Uri result;
if (!Uri.TryCreate(value, UriKind.Absolute, out result) || result.Scheme != "http" ||
!result.IsLoopback || result.UserInfo != "" || result.AbsolutePath != "/" ||
result.Query != "" || result.Fragment != "")
throw new Exception("L’adresse de cette installation locale n’est pas valide.");
return result;
}
}

internal class Launcher
{
[STAThread]
private static void Main()
{
Application.EnableVisualStyles();
Application.SetCompatibleTextRenderingDefault(false);
string root = AppDomain.CurrentDomain.BaseDirectory;
string connection = Path.Combine(root, "connection.json");
try
{
if (!File.Exists(connection))
{
Process.Start(new ProcessStartInfo(Path.Combine(root, "RenraRex-Configuration.exe")) { UseShellExecute = true, Verb = "runas" });
return;
}
// A missing "url" key or a non-string value throws here and ends in the message box.
var data = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(connection));
Uri url = LaunchReadiness.LocalAddress(data["url"]);
Application.Run(new LaunchWindow(root, url));
}
catch
{
MessageBox.Show("Impossible d’ouvrir RenraRex. Ouvrez Configurer et sauvegarder depuis le menu Démarrer.", "RenraRex", MessageBoxButtons.OK, MessageBoxIcon.Information);
}
}
}
