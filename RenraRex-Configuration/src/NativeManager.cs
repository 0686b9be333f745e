/*
 * Runs a three-page Windows Forms wizard: company details, then an administrator account, then an
 * installation and status page. When the account is submitted, the values from the first two pages
 * are validated and passed as a dictionary either to an injected action or to Configure. Configure
 * runs the bundled Python runtime script, writes connection.json, opens the firewall through the
 * setup executable and starts the Windows service. A one-second timer calls RefreshState, which
 * reads service-status.json from the data folder to update the state text, the progress bar and
 * the share link. The busy and installing flags gate the wizard's actions and block closing while
 * work runs, and the presence of native.json in the data folder marks the instance as configured
 * and moves the wizard to its last page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.ServiceProcess;

internal class NativeManager : Form
{
    private static readonly Color Purple = Color.FromArgb(118, 95, 128);
    private static readonly Color Ink = Color.FromArgb(39, 43, 51);
    private static readonly Color Muted = Color.FromArgb(101, 102, 111);
    private static readonly Color Line = Color.FromArgb(215, 213, 220);
    private static readonly Color Surface = Color.FromArgb(246, 245, 247);

    /// <summary>
    /// Application folder: holds the Python interpreter, the runtime script, countries.json,
    /// connection.json, the logo and both executables.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Instance folder: passed to the runtime script as --data and read for native.json and
    /// service-status.json.
    /// </summary>
    private readonly string data;
    /// <summary>
    /// When non-null, InstallAsync calls this on a worker thread instead of Configure.
    /// </summary>
    private readonly Action<Dictionary<string, object>> configureBackend;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly TextBox company = new TextBox();
    private readonly TextBox email = new TextBox();
    private readonly TextBox user = new TextBox();
    private readonly TextBox password = new TextBox();
    private readonly TextBox confirm = new TextBox();
    private readonly ComboBox country = new ComboBox();
    private readonly NumericUpDown port = new NumericUpDown();
    private readonly CheckBox network = new CheckBox();
    /// <summary>
    /// Internal and assignable so the address source can be replaced; RefreshState calls it on each
    /// idle tick to build the share link.
    /// </summary>
    internal Func<string[]> NetworkAddresses = NativeNetwork.Addresses;
    private readonly TextBox shareAddress = new TextBox();
    private readonly Button shareAction = new Button();
    private readonly Label shareHint = new Label();
    private readonly Label progressText = new Label();
    /// <summary>
    /// Index in pages, stepNumbers and stepLabels equals the step value 0, 1 or 2.
    /// </summary>
    private readonly Panel[] pages = { new Panel(), new Panel(), new Panel() };
    private readonly Label[] stepNumbers = { new Label(), new Label(), new Label() };
    private readonly Label[] stepLabels = { new Label(), new Label(), new Label() };
    private readonly Panel content = new Panel();
    private readonly Panel advanced = new Panel();
    private readonly Button previous = new Button();
    private readonly Button next = new Button();
    private readonly Button options = new Button();
    private readonly Button backup = new Button();
    private readonly Button showPassword = new Button();
    private readonly Button showConfirm = new Button();
    private readonly Label error = new Label();
    private readonly Label status = new Label();
    private readonly Label stateTitle = new Label();
    private readonly Label localNote = new Label();
    private readonly Label address = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Timer timer = new Timer();
    /// <summary>
    /// busy covers any background operation; installing also covers the time the service reports
    /// "starting", and when not busy RefreshState recomputes it from the status file.
    /// </summary>
    private bool busy;
    private bool installing;
    private bool advancedOpen;
    private int step;
    /// <summary>
    /// Compared against "ready", "starting", "error" and "stopped", and overwritten by the "state"
    /// field of service-status.json whenever that file parses.
    /// </summary>
    private string serviceState = "unconfigured";
    private class Country { public string Code { get; set; } public string Label { get; set; } }
    /// <summary>
    /// Re-evaluated from disk on every access, so it turns true as soon as native.json appears.
    /// </summary>
    private bool Configured { get { return File.Exists(Path.Combine(data, "native.json")); } }

    /// <summary>
    /// Uses the executable's folder as the application folder, a folder under common application
    /// data for the instance, and no injected action, so Configure does the work.
    /// </summary>
    internal NativeManager()
        : this(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenraRex"), null) {}

    internal NativeManager(string applicationRoot, string instanceRoot, Action<Dictionary<string, object>> configureAction)
    {
        root = applicationRoot;
        data = instanceRoot;
        configureBackend = configureAction;
        // Chosen once here; the title does not change after an installation finishes.
        Text = Configured ? "RenraRex — Configuration et réseau" : "Installation de RenraRex";
        Name = "RenraRexInstaller";
        Font = new Font("Segoe UI", 9.5f);
        ForeColor = Ink; BackColor = Surface;
        AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(680, 520); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; ShowIcon = false;
        var header = new Panel { Dock = DockStyle.Top, Height = 110, BackColor = Surface };
        Controls.Add(header); AddLogo(header);
        string[] labels = { "Entreprise", "Administrateur", "Installation" };
        for (var i = 0; i < labels.Length; i++)
        {
            // Step columns sit 208 pixels apart (x = 28, 236, 444); the connector runs from x+183
            // to x+200, so only the first two columns get one.
            var x = 28 + i * 208;
            var number = stepNumbers[i]; number.SetBounds(x, 72, 25, 25); number.TextAlign = ContentAlignment.MiddleCenter;
            number.Font = new Font(Font, FontStyle.Bold); header.Controls.Add(number);
            var item = stepLabels[i]; item.SetBounds(x + 34, 72, 150, 25); item.Text = labels[i]; item.TextAlign = ContentAlignment.MiddleLeft; header.Controls.Add(item);
            if (i < 2) { var line = new Panel { BackColor = Line }; line.SetBounds(x + 183, 84, 17, 1); header.Controls.Add(line); }
        }
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 76, BackColor = Color.FromArgb(250, 250, 251) };
        // Draws a one-pixel separator along the footer's top edge on every repaint.
        Controls.Add(footer); footer.Paint += delegate(object s, PaintEventArgs e) { e.Graphics.DrawLine(Pens.LightGray, 0, 0, footer.Width, 0); };
        error.Name = "ValidationError"; error.SetBounds(28, 5, 624, 20); error.ForeColor = Color.FromArgb(158, 47, 54); error.AutoEllipsis = true; error.AccessibleName = "Message de validation"; footer.Controls.Add(error);
        StyleButton(previous, false); previous.Name = "Previous"; previous.SetBounds(28, 30, 118, 32); previous.Click += delegate(object s, EventArgs e) { GoBack(); }; footer.Controls.Add(previous);
        StyleButton(next, true); next.Name = "Next"; next.SetBounds(508, 30, 144, 32);
        // The primary button runs a different action on each page: validate on page 0, install on
        // page 1, and on page 2 open the application when ready or otherwise start the service.
        next.Click += async delegate(object s, EventArgs e) { if (step == 0) GoNext(); else if (step == 1) await InstallAsync(); else if (serviceState == "ready") OpenApplication(); else await StartAsync(); };
        footer.Controls.Add(next);
        backup.Name = "Backup"; backup.Text = "Sauvegarder"; backup.SetBounds(170, 30, 135, 32); StyleButton(backup, false); backup.Click += delegate(object s, EventArgs e) { Backup(); }; footer.Controls.Add(backup);
        // Enter triggers the primary action; Escape goes back, cancels or closes, depending on the
        // page.
        AcceptButton = next; CancelButton = previous;
        // Fill docking is laid out after the other docked panels when this panel is brought to the
        // front, so it takes only the space between the header and the footer.
        content.Dock = DockStyle.Fill; content.BackColor = Surface; Controls.Add(content); content.BringToFront();
        for (var i = 0; i < pages.Length; i++)
        {
            pages[i].Dock = DockStyle.Fill; pages[i].Name = "Step" + i; pages[i].BackColor = Surface; content.Controls.Add(pages[i]);
        }
        BuildCompany(); BuildAccount(); BuildInstallation();
        // Polls once per second for the life of the form; Dispose stops it.
        timer.Interval = 1000; timer.Tick += delegate(object s, EventArgs e) { RefreshState(); }; timer.Start();
        // While work runs, the close request is refused and the reason is shown in the footer.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy || installing) { e.Cancel = true; SetError("Veuillez attendre la fin de l’opération en cours."); } };
        // An instance that is already configured skips straight to the status page.
        if (Configured) step = 2;
        ShowStep(step); RefreshState();
    }

    private void AddLogo(Control parent)
    {
        // The logo is optional; without the file only the text title is drawn.
        var logo = Path.Combine(root, "frontend", "brand", "renrarex-symbol.png");
        if (File.Exists(logo))
        {
            using (var source = Image.FromFile(logo))
            {
                // The pixels are drawn into a new bitmap so the source, which holds its file open,
                // can be released at the end of the using block; DisposePictures later frees the
                // copy.
                var colored = new Bitmap(source.Width, source.Height);
                using (var graphics = Graphics.FromImage(colored))
                using (var attributes = new ImageAttributes())
                {
                    // Zeroes the red, green and blue outputs and passes alpha through, so the logo
                    // is drawn as a black silhouette that keeps its original transparency.
                    attributes.SetColorMatrix(new ColorMatrix(new[] {
                        new[] { 0f, 0f, 0f, 0f, 0f },
                        new[] { 0f, 0f, 0f, 0f, 0f },
                        new[] { 0f, 0f, 0f, 0f, 0f },
                        new[] { 0f, 0f, 0f, 1f, 0f },
                        new[] { 0f, 0f, 0f, 0f, 1f }
                    }));
                    graphics.DrawImage(source, new Rectangle(0, 0, colored.Width, colored.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
                }
                parent.Controls.Add(new PictureBox { Image = colored, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(28, 21), Size = new Size(30, 30) });
            }
        }
        parent.Controls.Add(new Label { Text = "RenraRex", Font = new Font("Segoe UI", 19, FontStyle.Bold), Location = new Point(66, 18), AutoSize = true, ForeColor = Color.Black });
    }
    private Label LabelAt(Control parent, string text, int x, int y, int width, int height = 22)
    { var label = new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), ForeColor = Ink }; parent.Controls.Add(label); return label; }
    private void Heading(Control parent, string title, string subtitle)
    { var h = LabelAt(parent, title, 28, 8, 624, 32); h.Font = new Font("Segoe UI", 18, FontStyle.Bold); var s = LabelAt(parent, subtitle, 28, 45, 624, 25); s.ForeColor = Muted; }
    private void Input(Control parent, TextBox field, string name, string label, int x, int y, int width)
    { LabelAt(parent, label, x, y, width, 22); field.Name = name; field.AccessibleName = label; field.SetBounds(x, y + 24, width, 29); field.Font = new Font("Segoe UI", 10); field.AutoSize = false; parent.Controls.Add(field); }
    private void StyleButton(Button button, bool primary)
    { button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 1; button.FlatAppearance.BorderColor = primary ? Purple : Color.FromArgb(164, 163, 170); button.BackColor = primary ? Purple : Color.FromArgb(250, 250, 251); button.ForeColor = primary ? Color.White : Ink; button.UseVisualStyleBackColor = false; button.Cursor = Cursors.Hand; if (primary) button.Font = new Font(Font, FontStyle.Bold); }
    private void BuildCompany()
    {
        var page = pages[0]; Heading(page, "Votre entreprise", "Quelques informations pour préparer votre espace.");
        Input(page, company, "Company", "Nom de l’entreprise", 28, 81, 624);
        LabelAt(page, "Pays", 28, 147, 624, 22);
        country.Name = "Country"; country.AccessibleName = "Pays"; country.SetBounds(28, 171, 624, 29); country.DropDownStyle = ComboBoxStyle.DropDownList; country.Font = new Font("Segoe UI", 10); page.Controls.Add(country);
        // Read at construction: a JSON array of objects, each supplying a "code" and a "name"
        // string.
        var values = json.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(Path.Combine(root, "countries.json"), Encoding.UTF8));
        var countries = new List<Country>(); foreach (var value in values) countries.Add(new Country { Code = value["code"], Label = value["name"] });
        // The data source is bound before the default code is selected, so "ci" is chosen if it is
        // one of the loaded codes.
        country.DisplayMember = "Label"; country.ValueMember = "Code"; country.DataSource = countries; country.SelectedValue = "ci";
        options.Name = "InstallationOptions"; options.SetBounds(24, 211, 255, 28); options.TextAlign = ContentAlignment.MiddleLeft; options.FlatStyle = FlatStyle.Flat; options.FlatAppearance.BorderSize = 0; options.BackColor = Surface; options.Click += delegate(object s, EventArgs e) { ToggleOptions(); }; page.Controls.Add(options);
        advanced.Name = "AdvancedOptions"; advanced.SetBounds(28, 245, 624, 66); page.Controls.Add(advanced);
        // Port is limited to 1024–65535 and starts at 8096; Values sends it as an int.
        LabelAt(advanced, "Port local", 0, 5, 92, 22); port.Name = "LocalPort"; port.AccessibleName = "Port local"; port.SetBounds(99, 0, 100, 29); port.Minimum = 1024; port.Maximum = 65535; port.Value = 8096; advanced.Controls.Add(port);
        var note = LabelAt(advanced, "Valeur recommandée : 8096", 216, 5, 380, 22); note.ForeColor = Muted;
        network.Name = "NetworkEnabled"; network.Text = "Autoriser les autres postes du même réseau local"; network.Checked = true; network.SetBounds(0, 37, 624, 25); advanced.Controls.Add(network);
        // Shares the advanced panel's area and is shown only while that panel is hidden (see
        // UpdateOptions).
        localNote.Text = "Vos données sont conservées sur ce PC."; localNote.ForeColor = Muted; localNote.SetBounds(28, 252, 624, 24); page.Controls.Add(localNote);
        UpdateOptions();
    }
    private void BuildAccount()
    {
        var page = pages[1]; Heading(page, "Compte administrateur", "Ce compte vous permettra de gérer RenraRex.");
        Input(page, user, "Username", "Identifiant", 28, 88, 296); Input(page, email, "Email", "E-mail", 350, 88, 302);
        Input(page, password, "Password", "Mot de passe", 28, 161, 260); password.UseSystemPasswordChar = true; Input(page, confirm, "ConfirmPassword", "Confirmer le mot de passe", 350, 161, 266); confirm.UseSystemPasswordChar = true;
        PasswordToggle(page, showPassword, password, 294, 185); PasswordToggle(page, showConfirm, confirm, 622, 185);
        var hint = LabelAt(page, "10 caractères minimum", 28, 224, 624, 22); hint.ForeColor = Muted;
        // Tab indices restart on each page because each page is its own container.
        company.TabIndex = 0; country.TabIndex = 1; options.TabIndex = 2; port.TabIndex = 3;
        user.TabIndex = 0; email.TabIndex = 1; password.TabIndex = 2; showPassword.TabIndex = 3; confirm.TabIndex = 4; showConfirm.TabIndex = 5;
    }
    private void PasswordToggle(Control parent, Button toggle, TextBox field, int x, int y)
    {
        toggle.Name = "Show" + field.Name; toggle.AccessibleName = "Afficher le mot de passe";
        // The button shows a single glyph from the icon font instead of text.
        toggle.Text = "\uE890"; toggle.Font = new Font("Segoe MDL2 Assets", 10); toggle.SetBounds(x, y, 30, 29);
        StyleButton(toggle, false);
        toggle.Click += delegate(object s, EventArgs e)
        {
            // Each click flips masking, and the accessible name then describes what the next click
            // will do.
            field.UseSystemPasswordChar = !field.UseSystemPasswordChar;
            toggle.AccessibleName = field.UseSystemPasswordChar ? "Afficher le mot de passe" : "Masquer le mot de passe";
        };
        parent.Controls.Add(toggle);
    }
    private void BuildInstallation()
    {
        // Texts are fixed at construction, so a fresh install keeps the installation wording after
        // it completes.
        var page = pages[2]; Heading(page, Configured ? "Configuration et réseau" : "Installation de RenraRex", Configured ? "Adresse de connexion des utilisateurs et sauvegardes." : "Préparation de votre espace de travail sur ce PC.");
        stateTitle.Name = "InstallationTitle"; stateTitle.SetBounds(28, 91, 624, 25); stateTitle.Font = new Font(Font, FontStyle.Bold); page.Controls.Add(stateTitle);
        status.Name = "InstallationStatus"; status.SetBounds(28, 125, 624, 40); status.ForeColor = Muted; page.Controls.Add(status);
        progressText.Name = "ProgressText"; progressText.SetBounds(28, 174, 624, 20); page.Controls.Add(progressText);
        progress.Name = "InstallationProgress"; progress.SetBounds(28, 199, 624, 10); progress.Minimum = 0; progress.Maximum = 100; page.Controls.Add(progress);
        address.Name = "LocalAddress"; address.SetBounds(28, 219, 624, 21); address.ForeColor = Muted; page.Controls.Add(address);
        shareAddress.Name = "ShareAddress"; shareAddress.SetBounds(28, 246, 442, 28); shareAddress.ReadOnly = true; page.Controls.Add(shareAddress);
        shareAction.Name = "ShareAction"; shareAction.SetBounds(480, 244, 172, 32); StyleButton(shareAction, false);
        shareAction.Click += async delegate(object s, EventArgs e)
        {
            // With a link present the button copies it, and a clipboard failure asks the user to
            // copy by hand; with no link the same button enables network access.
            if (shareAddress.Text.Length > 0) { try { Clipboard.SetText(shareAddress.Text); } catch { SetError("Sélectionnez le lien pour le copier manuellement."); } return; }
            await EnableNetworkAsync();
        };
        page.Controls.Add(shareAction);
        shareHint.Name = "ShareHint"; shareHint.SetBounds(28, 281, 624, 43); shareHint.ForeColor = Muted; page.Controls.Add(shareHint);
    }
    private void SetError(string message) { error.Text = message ?? ""; }
    /// <summary>
    /// Earlier steps show a check mark and the current one is highlighted; pages 0 and 1 also move
    /// focus to their first field.
    /// </summary>
    private void ShowStep(int value) { step = value; for (var i = 0; i < pages.Length; i++) { pages[i].Visible = i == step; stepNumbers[i].Text = i < step ? "✓" : (i + 1).ToString(); stepNumbers[i].BackColor = i == step ? Purple : Color.FromArgb(229, 227, 233); stepNumbers[i].ForeColor = i == step ? Color.White : Ink; stepLabels[i].ForeColor = i == step ? Purple : Muted; stepLabels[i].Font = new Font(Font, i == step ? FontStyle.Bold : FontStyle.Regular); } pages[step].BringToFront(); RefreshButtons(); if (step == 0) ActiveControl = company; else if (step == 1) ActiveControl = user; }
    internal void ToggleOptions() { advancedOpen = !advancedOpen; UpdateOptions(); }
    private void UpdateOptions()
    {
        advanced.Visible = advancedOpen;
        options.Text = (advancedOpen ? "⌄" : "›") + "  Options d’installation";
        options.AccessibleName = advancedOpen ? "Replier les options d’installation" : "Afficher les options d’installation";
        // Top is reset to 252 on every toggle.
        localNote.Visible = !advancedOpen; localNote.Top = 252;
    }
    /// <summary>
    /// Returns false so validators can write "return Invalid(...)"; it also shows the message and
    /// focuses the offending control.
    /// </summary>
    private bool Invalid(string message, Control field) { SetError(message); ActiveControl = field; return false; }
    private bool ValidateCompany()
    { if (string.IsNullOrWhiteSpace(company.Text)) return Invalid("Renseignez le nom de votre entreprise.", company); if (country.SelectedValue == null) return Invalid("Choisissez un pays.", country); return true; }
    private bool ValidateAccount()
    {
        if (string.IsNullOrWhiteSpace(user.Text)) return Invalid("Choisissez un identifiant.", user);
        try { var address = new System.Net.Mail.MailAddress(email.Text.Trim()); if (address.Address != email.Text.Trim()) throw new FormatException(); }
        catch (Exception exception) when (exception is FormatException || exception is ArgumentException) { return Invalid("Renseignez une adresse e-mail valide.", email); }
        // Length is checked on the raw text, spaces included, and the confirmation must match
        // exactly.
        if (password.Text.Length < 10) return Invalid("Choisissez un mot de passe d’au moins 10 caractères.", password);
        if (password.Text != confirm.Text) return Invalid("Les mots de passe ne correspondent pas.", confirm);
        return true;
    }
    internal bool GoNext()
    { if (step != 0 || busy || installing || !ValidateCompany()) return false; SetError(""); ShowStep(1); return true; }
    internal void GoBack()
    { if (busy || installing) return; SetError(""); if (step == 1) ShowStep(0); else Close(); }
    private Dictionary<string, object> Values()
    { return new Dictionary<string, object> { { "company", company.Text.Trim() }, { "email", email.Text.Trim() }, { "username", user.Text.Trim() }, { "password", password.Text }, { "country", country.SelectedValue.ToString() }, { "port", (int)port.Value }, { "network_enabled", network.Checked } }; }
    internal async Task InstallAsync()
    {
        // Both pages are validated again because this method is internal and can be called without
        // going through GoNext.
        if (step != 1 || busy || installing || !ValidateCompany() || !ValidateAccount()) return;
        // Values are read here on the UI thread, before Task.Run, because the worker must not
        // touch controls; page 2 is shown in the "starting" state before the work begins.
        var values = Values(); SetError(""); busy = true; installing = true; serviceState = "starting"; ShowStep(2); RefreshState();
        // Password fields are cleared only after the backend work succeeds.
        try { if (configureBackend != null) await Task.Run(delegate { configureBackend(values); }); else await Task.Run(delegate { Configure(values); }); password.Clear(); confirm.Clear(); }
        catch (Exception exception) { installing = false; SetError(exception.Message); if (!Configured) ShowStep(1); else serviceState = "error"; }
        finally { busy = false; RefreshState(); }
    }
    private void RefreshButtons()
    {
        var active = busy || installing;
        previous.Text = step == 0 ? "Annuler" : (step == 1 ? "← Retour" : "Fermer"); previous.Enabled = !active;
        next.Text = step == 0 ? "Suivant  →" : (step == 1 ? "Installer" : (serviceState == "ready" ? "Ouvrir RenraRex" : (serviceState == "starting" ? "Installation…" : "Démarrer")));
        // On page 2 the primary button stays disabled until native.json exists.
        next.Enabled = !active && (step < 2 || Configured);
        backup.Visible = step == 2 && Configured; backup.Enabled = !active && Configured; options.Enabled = !active;
        progress.Style = ProgressBarStyle.Continuous;
        // The bar is hidden when idle unless the service reports "ready".
        progress.Visible = active || serviceState == "ready";
        shareAction.Enabled = !active;
    }
    internal void RefreshState()
    {
        // Covers native.json appearing while an earlier page is shown: jump to the status page and
        // drop any typed passwords.
        if (Configured && step < 2) { ShowStep(2); password.Clear(); confirm.Clear(); }
        var message = busy ? "Préparation de votre entreprise et du compte administrateur…" : "Le gestionnaire est prêt.";
        var path = Path.Combine(data, "service-status.json");
        var progressValue = 0;
        double phaseStarted = 0;
        if (File.Exists(path)) {
            try {
                var value = NativeInstallPolicy.Read(path); object item;
                if (value.TryGetValue("state", out item) && item != null) serviceState = item.ToString();
                if (value.TryGetValue("message", out item) && item != null) message = item.ToString();
                // Clamped to 0–99 so that 100 is reserved for "ready": 120 shows as 99 and -5 as
                // 0.
                if (value.TryGetValue("progress", out item)) progressValue = Math.Max(0, Math.Min(99, Convert.ToInt32(item)));
                // Seconds since the Unix epoch at which the current phase began; 0 means no
                // elapsed time is shown.
                if (value.TryGetValue("phase_started_at", out item)) phaseStarted = Convert.ToDouble(item);
            } catch (IOException) { } catch (ArgumentException) { }
        }
        // When idle, installing follows the file: true while configured and "starting", which
        // keeps buttons disabled and closing blocked until the service reports another state.
        if (!busy) installing = Configured && serviceState == "starting";
        if (serviceState == "ready") progressValue = 100;
        progress.Value = progressValue;
        progressText.Text = progressValue + " %" + (serviceState == "ready" ? " · Installation terminée" : " · Étape en cours");
        if (phaseStarted > 0 && serviceState == "starting") {
            // Current Unix seconds minus the phase start, truncated and floored at 0: with now at
            // 1000.7 and a start of 990, the text reads "10 s".
            var elapsed = Math.Max(0, (int)((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds - phaseStarted));
            message += "\nÉtape en cours depuis " + elapsed + " s.";
        }
        stateTitle.Text = serviceState == "ready" ? "Votre espace est prêt" : (serviceState == "error" ? "Une vérification est nécessaire" : (serviceState == "stopped" ? "RenraRex est arrêté" : "Installation en cours"));
        status.Text = message; address.Text = Configured ? "Sur ce PC : " + Address() : "Vos données seront conservées sur ce PC.";
        // Share controls appear only when configured and idle; native.json is re-read on each such
        // tick, and an empty link switches the button to enabling the network.
        var shared = Configured && !busy && !installing;
        shareHint.Visible = shareAddress.Visible = shareAction.Visible = shared;
        if (shared) { var configuration = NativeInstallPolicy.Read(Path.Combine(data, "native.json")); shareAddress.Text = NativeNetwork.ShareAddress(configuration, NetworkAddresses()); shareAction.Text = shareAddress.Text.Length > 0 ? "Copier le lien" : "Activer le réseau"; shareHint.Text = shareAddress.Text.Length > 0 ? "À partager aux autres utilisateurs : même réseau Wi-Fi ou Ethernet, PC allumé et RenraRex démarré. Profils Windows privé et public acceptés." : "Connectez ce PC au réseau de l’entreprise et activez le partage pour afficher le lien des autres utilisateurs."; }
        RefreshButtons();
    }
    private string Address()
    { var file = Path.Combine(root, "connection.json"); if (File.Exists(file)) { try { return json.Deserialize<Dictionary<string, string>>(File.ReadAllText(file, Encoding.UTF8))["url"]; } catch (IOException) { } catch (ArgumentException) { } } var runtime = Path.Combine(data, "native.json"); if (File.Exists(runtime)) { try { return "http://localhost:" + json.Deserialize<Dictionary<string, object>>(File.ReadAllText(runtime, Encoding.UTF8))["port"]; } catch (IOException) { } catch (ArgumentException) { } } return "http://localhost:8096"; }
    /// <summary>
    /// Shell execution launches the application as a separate process; the wizard keeps running.
    /// </summary>
    private void OpenApplication() { Process.Start(new ProcessStartInfo(Path.Combine(root, "RenraRex.exe")) { UseShellExecute = true }); }
    /// <summary>
    /// Same flag handling as InstallAsync, but it only starts the service; on failure the state
    /// becomes "error" and the exception text is shown.
    /// </summary>
    private async Task StartAsync() { if (busy || installing) return; busy = true; installing = true; serviceState = "starting"; SetError(""); RefreshState(); try { await Task.Run(delegate { Start(); }); } catch (Exception exception) { installing = false; serviceState = "error"; SetError(exception.Message); } finally { busy = false; RefreshState(); } }
    private void Python(string args, string input, string output = null)
    {
        // Runs the bundled interpreter on native/runtime.py with the given subcommand and the data
        // folder; PYTHONUTF8 puts Python in UTF-8 mode, and both output streams are decoded as
        // UTF-8 without a byte-order mark.
        var info = new ProcessStartInfo(Path.Combine(root, "python/python.exe"), "\"" + Path.Combine(root, "native/runtime.py") + "\" " + args + " --data \"" + data + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true }; info.EnvironmentVariables["PYTHONUTF8"] = "1"; info.StandardOutputEncoding = new UTF8Encoding(false); info.StandardErrorEncoding = new UTF8Encoding(false);
        using (var process = Process.Start(info))
        {
            // Standard error is drained asynchronously before stdin is written or stdout read, so
            // neither pipe can fill and stall the child while the other is in use.
            var errors = process.StandardError.ReadToEndAsync();
            if (input != null) { var bytes = Encoding.UTF8.GetBytes(input); process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); }
            // stdin is closed even when there is no input, so the script sees end of input instead
            // of waiting.
            process.StandardInput.Close();
            // With a target file, stdout is copied byte for byte (for example a backup archive);
            // otherwise it is read and discarded.
            if (output != null) using (var target = File.Create(output)) process.StandardOutput.BaseStream.CopyTo(target); else process.StandardOutput.ReadToEnd();
            // A non-zero exit raises an exception whose message carries the captured stderr, which
            // the callers show with SetError.
            process.WaitForExit(); if (process.ExitCode != 0) throw new Exception("L’opération a échoué. " + errors.Result);
        }
    }
    private void Configure(Dictionary<string, object> values)
    { Python("configure", json.Serialize(values), null); File.WriteAllText(Path.Combine(root, "connection.json"), json.Serialize(new { url = "http://localhost:" + values["port"] }), new UTF8Encoding(false)); Firewall(); Start(); }
    private void Firewall()
    { using (var process = Process.Start(new ProcessStartInfo(Path.Combine(root, "RenraRex-Setup.exe"), "firewall") { UseShellExecute = false, CreateNoWindow = true })) { process.WaitForExit(); if (process.ExitCode != 0) throw new Exception("L’accès au réseau local doit être vérifié dans le pare-feu Windows (profils privé et public)."); } }
    private async Task EnableNetworkAsync()
    {
        // Only busy is set here, not installing, so the status-file logic keeps control of
        // installing.
        if (busy || installing) return; busy = true; SetError(""); RefreshButtons();
        try
        {
            await Task.Run(delegate
            {
                using (var service = new ServiceController("RenraRexNative"))
                {
                    service.Refresh();
                    // The service is stopped first, waiting up to two minutes, so the runtime's
                    // network change takes effect on the restart below.
                    if (service.Status != ServiceControllerStatus.Stopped) { service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(2)); }
                }
                Python("network", "{\"enabled\":true}", null); Firewall(); Start();
            });
        }
        catch (Exception exception) { SetError(exception.Message); }
        finally { busy = false; RefreshState(); }
    }
    /// <summary>
    /// Starts the service only if it is not already running and waits up to 30 seconds;
    /// WaitForStatus throws on timeout, and callers report that as an error.
    /// </summary>
    private void Start() { using (var service = new ServiceController("RenraRexNative")) { service.Refresh(); if (service.Status != ServiceControllerStatus.Running) { service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); } } }
    /// <summary>
    /// async void because it runs from a click handler; every exception after the dialog is caught
    /// inside.
    /// </summary>
    private async void Backup()
    {
        if (busy || installing) return;
        using (var dialog = new SaveFileDialog())
        {
            // Default name is the application name plus a local yyyyMMdd-HHmmss timestamp.
            dialog.Filter = "Sauvegarde RenraRex (*.zip)|*.zip"; dialog.FileName = "RenraRex-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip";
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            var target = dialog.FileName; busy = true; SetError(""); RefreshButtons(); status.Text = "Création de la sauvegarde…";
            // The archive is written to target + ".tmp" and copied over the chosen file only after
            // the runtime succeeds; the temporary file is deleted either way.
            try { await Task.Run(delegate { Start(); var temporary = target + ".tmp"; try { Python("backup", null, temporary); File.Copy(temporary, target, true); } finally { if (File.Exists(temporary)) File.Delete(temporary); } }); }
            catch (Exception exception) { SetError(exception.Message); }
            finally { busy = false; RefreshState(); }
        }
    }
    protected override void Dispose(bool disposing)
    {
        // The timer is stopped so no tick runs on disposed controls; logo images are freed by hand
        // because a PictureBox does not dispose its Image.
        if (disposing) { timer.Stop(); timer.Dispose(); foreach (Control control in Controls) DisposePictures(control); }
        base.Dispose(disposing);
    }
    private void DisposePictures(Control parent)
    {
        // Walks the whole control tree depth-first, clearing each PictureBox image after disposing
        // it.
        var picture = parent as PictureBox; if (picture != null && picture.Image != null) { picture.Image.Dispose(); picture.Image = null; }
        foreach (Control child in parent.Controls) DisposePictures(child);
    }

    /// <summary>
    /// Windows Forms, the clipboard and the save dialog require a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // Visual styles and text rendering must be set before the first control is created.
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new NativeManager());
    }
}
