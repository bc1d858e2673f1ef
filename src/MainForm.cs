/*
 * Main window of a desktop launcher that installs, updates, repairs, moves and starts the game,
 * and that also handles account sign-in and a three-step Discord verification checklist. When the
 * window is first shown it undoes an interrupted activation and loads the release index, which may
 * start a launcher self-update and close the window. It then refreshes the account, fills in the
 * notices and, if configured, runs a pending update. The current Installer is replaced whenever
 * the install directory or the settings change. After that, RefreshAsync and UpdateState rebuild
 * _index, _manifest and the main button, whose label is also the state that MainActionAsync and
 * auto-update branch on. _busy guards the account actions, and _cts is set while an install or
 * repair runs.
 */
using System.Linq;


namespace Zalrato.Launcher;

/// <summary>
/// Everything here runs on the UI thread. Async handlers resume on it, so controls are touched
/// directly after each await.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Target and caption of the last row in the sidebar link list.
    /// </summary>
    private const string DeveloperUrl = "https://quarotor.de";
    private const string DeveloperName = "QUAROTOR WeldaVel";
    /// <summary>
    /// Last fallback in PlayAsync, used only when neither the config nor the manifest names a
    /// server.
    /// </summary>
    private const string OfficialServer = "shiftline.quarotor.de:24555";

    /// <summary>
    /// Shared palette. The fields are internal so other types in the assembly can draw with the
    /// same colours, fonts and widget helpers.
    /// </summary>
    internal static readonly Color Bg = Color.FromArgb(8, 10, 14);
    internal static readonly Color P1 = Color.FromArgb(16, 19, 25);
    internal static readonly Color P2 = Color.FromArgb(21, 25, 34);
    internal static readonly Color P3 = Color.FromArgb(27, 32, 42);
    /// <summary>
    /// White at alpha 26, used for every one-pixel hairline border drawn in the Paint handlers
    /// below.
    /// </summary>
    internal static readonly Color Line = Color.FromArgb(26, 255, 255, 255);
    internal static readonly Color Txt = Color.FromArgb(247, 248, 251);
    internal static readonly Color Muted = Color.FromArgb(141, 149, 163);
    internal static readonly Color Orange = Color.FromArgb(255, 122, 0);
    internal static readonly Color Hot = Color.FromArgb(255, 154, 60);
    internal static readonly Color Deep = Color.FromArgb(255, 77, 0);
    internal static readonly Color Ok = Color.FromArgb(75, 210, 139);
    internal static readonly Color Warn = Color.FromArgb(255, 193, 92);
    internal static readonly Color Bad = Color.FromArgb(255, 93, 103);
    internal static readonly Color Body = Color.FromArgb(207, 213, 222);
    /// <summary>
    /// Resolved once, when the type is first used. If no installed font family has that exact name,
    /// every F(...) font falls back to the second face.
    /// </summary>
    private static readonly string FontName = FontFamily.Families.Any(f => f.Name == "Bahnschrift") ? "Bahnschrift" : "Segoe UI";
    /// <summary>
    /// Not readonly, because ChoosePathAsync, OpenSettingsAsync and the constructor replace it with
    /// a fresh Installer for a new directory or new settings.
    /// </summary>
    private Installer _inst;
    private readonly AccountClient _account;
    /// <summary>
    /// Loaded during field initialisation, so the constructor body below already sees the stored
    /// directory, temp folder and bandwidth.
    /// </summary>
    private readonly LauncherConfig _cfg = LauncherConfig.Load();
    /// <summary>
    /// Set only around account sign-in, sign-out and password change. While it is set,
    /// UpdateAccount disables the inputs, and the Activated handler skips its refresh.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// When true, the e-mail box is reused as the first new-password field. _pendingPassword keeps
    /// the initial password that SignInAsync must send along, and _mailForChange keeps the address,
    /// because the e-mail box no longer holds it.
    /// </summary>
    private bool _changePassword;
    private string _pendingPassword = "";
    private string _mailForChange = "";
    /// <summary>
    /// Null when no release manifest could be fetched. The main button then stays enabled only if a
    /// complete installation exists.
    /// </summary>
    private Manifest _manifest;
    private ReleaseIndex _index;
    /// <summary>
    /// Non-null only while RunAsync runs. UpdateState uses it to skip the space check, and the
    /// progress callback compares against it to drop late reports.
    /// </summary>
    private CancellationTokenSource _cts;

    // Neutrale Demo-/Screenshot-Fassung: ohne gespeicherten Zugang.
    internal static bool Neutral;
    /// <summary>
    /// When Neutral is set and this is non-null, the constructor hands it to _account.Demo.
    /// </summary>
    internal static string DemoDiscord;
    /// <summary>
    /// Each call creates a new Font in point units from the chosen family. Callers assign it to a
    /// control and do not dispose it here.
    /// </summary>
    internal static Font F(float size, FontStyle s = 0) => new(FontName, size, s, GraphicsUnit.Point);

    private readonly Label _accountText = new();
    /// <summary>
    /// Created with fixed positions. UpdateAccount later swaps their text for the new-password
    /// labels.
    /// </summary>
    private readonly Label _mailLabel = Mini("E-MAIL", 18, 40);
    private readonly Label _passLabel = Mini("PASSWORT", 18, 92);
    private readonly Label _accountHint = new();
    private readonly TextBox _email = new();
    private readonly TextBox _password = new();
    private readonly Button _login = new();
    private readonly Button _accountSite = new();
    private readonly Label _status = new();
    private readonly Label _installed = new();
    private readonly Label _available = new();
    private readonly Label _path = new();
    private readonly Label _progressText = new();
    private readonly Label _serverInfo = new();
    private readonly Label _newsTitle = new();
    private readonly Label _news = new();
    private readonly Label _newsMeta = new();
    private readonly Label _changesHead = new();
    /// <summary>
    /// Exactly three change lines. ShowNews fills them and appends an overflow count to the last
    /// one.
    /// </summary>
    private readonly Label[] _changes = [new(), new(), new()];
    private readonly Button _main = new();
    private readonly Button _pause = new();
    private readonly Button _repair = new();
    private readonly Button _move = new();
    private readonly Button _changePath = new();
    private readonly Button _settings = new();
    private readonly ProgressBar _bar = new();
    private readonly Label _noticeCount = new();
    /// <summary>
    /// Two fixed notice slots, each a title label and a body label, filled by ShowNotices.
    /// </summary>
    private readonly (Label Title, Label Text)[] _notices = [(new(), new()), (new(), new())];
    /// <summary>
    /// One dot, text and button per verification step, all indexed 0 to 2 by UpdateDiscord and
    /// DiscordStepAsync.
    /// </summary>
    private readonly Label[] _stepDot = [new(), new(), new()], _stepText = [new(), new(), new()];
    private readonly Button[] _stepButton = [new(), new(), new()];
    private readonly Label _discordSummary = new();

    public MainForm()
    {
        // Neutral mode replaces the configured install directory with a fixed example path and
        // drops the temp override. This must happen before the installer below is built from these
        // values.
        if (Neutral)
        {
            _cfg.InstallDir = @"C:\Spiele\ShiftlineRP";
            _cfg.TempDir = null;
        }

        _inst = MakeInstaller(_cfg.InstallDir);
        // In Neutral mode the account client gets a second path under the temp folder, named with
        // a new GUID, so each run points at a file no earlier run used.
        _account = Neutral
            ? new AccountClient(_cfg.AccountSiteOverride, Path.Combine(Path.GetTempPath(), "zalrato-shot-" + Guid.NewGuid().ToString("N") + ".bin"))
            : new AccountClient(_cfg.AccountSiteOverride);
        if (Neutral && DemoDiscord != null) _account.Demo(DemoDiscord);
        Text = "Shiftline RP – Launcher";
        ClientSize = new Size(1200, 720);
        BackColor = Bg;
        ForeColor = Txt;
        Font = F(10);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScroll = false;                             // exakt 1200×720 px im Scale 100 %
        // If the executable's icon cannot be extracted, the exception is ignored and the default
        // form icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        DoubleBuffered = true;
        // BuildUi reads ClientSize for the sidebar and status heights, so the size must be set
        // first.
        BuildUi();
        // Fills the verification steps from whatever sign-in state the account client already has,
        // before any network call.
        UpdateDiscord();
        // Startup sequence. Recover, then check for updates, then refresh the account, then apply
        // auto-update. The steps are awaited one after another, so each sees the state left by the
        // one before it.
        Shown += async (_, _) =>
        {
            try
            {
                // Returns true when an interrupted activation was rolled back. Any exception is
                // swallowed so startup continues.
                if (_inst.RecoverActivation())
                    SetStatus("Unterbrochene Aktualisierung zurückgenommen – letzter intakter Stand", false);
            }
            catch { }
            // Shows the stored sign-in state right away, before the network refresh further down
            // can change it.
            UpdateAccount();
            var notices = _account.NoticesAsync();       // parallel, blockiert nicht
            // Runs before the account refresh because a newer launcher makes RefreshAsync return
            // after Close(); the handler then stops, as any further work would be wasted on a form
            // that is shutting down.
            await RefreshAsync();                        // Update zuerst (Selbstupdate → Restart)
            if (IsDisposed) return;
            await _account.RefreshAsync();               // Konto nach dem Update-Check
            UpdateAccount();
            UpdateDiscord();
            ShowNotices(await notices);
            // Reads as AutoUpdate && (label is AKTUALISIEREN or FORTSETZEN) && enabled. A first
            // install labelled INSTALLIEREN is therefore never started automatically.
            if (_cfg.AutoUpdate && _main.Text is "AKTUALISIEREN" or "FORTSETZEN" && _main.Enabled) await RunAsync(false);
        };
        // Rechecks verification each time the window regains focus, for example after finishing a
        // step in the browser. It does nothing when signed out, during an account action, or once
        // the account is verified.
        Activated += async (_, _) =>
        {
            if (_account.SignedIn && !_busy && !_account.DiscordVerified)
            {
                await _account.RefreshAsync();
                UpdateDiscord();
            }
        };
    }

    /// <summary>
    /// The limit is converted from KB/s to bytes per second in long arithmetic. For example, 500
    /// becomes 512000.
    /// </summary>
    private Installer MakeInstaller(string dir) =>
        new(_cfg.BaseUrl, dir) { TempOverride = _cfg.TempDir, MaxBytesPerSecond = _cfg.BandwidthKBps * 1024L };

    // Neutrale Demo-Fassung: Einstellungen öffnen, ohne etwas zu speichern oder zu verändern.
    internal Form SettingsWindow() => new SettingsForm(_cfg, _inst, _manifest);

    private async Task OpenSettingsAsync()
    {
        using var s = new SettingsForm(_cfg, _inst, _manifest);
        // Cancelling the dialog leaves the installer, manifest and status untouched.
        if (s.ShowDialog(this) != DialogResult.OK) return;
        // A new installer is built on the current directory so that a changed base URL, temp
        // folder or bandwidth limit applies to the next download; it fetches index and manifest
        // again, so packs resolve against the manifest's folder.
        _inst = MakeInstaller(_inst.Dir);                            // neue BaseUrl/Limits sofort wirksam
        await RefreshAsync();
        SetStatus("● Einstellungen gespeichert", true);
    }

    // ───────────────────────────────── Darstellung ─────────────────────────────────
    internal static string Describe(InstallProgress p)
    {
        // Decimal units, formatted with the current culture. 250_000_000 gives "250 MB", and
        // 1_500_000_000 gives "1.50 GB", or "1,50 GB" in German formatting.
        static string Mb(long b) => b < 1e9 ? $"{b / 1e6:0} MB" : $"{b / 1e9:0.00} GB";
        // Remaining is optional. An hour or more shows hours and two-digit minutes, so 1:05:30
        // becomes "noch 1 h 05 min". Less shows minutes:seconds, so 0:05:07 becomes "noch 5:07".
        // Without a value the suffix is empty.
        var rest = p.Remaining is { } r ? (r.TotalHours >= 1 ? $" · noch {(int)r.TotalHours} h {r.Minutes:00} min" : $" · noch {r.Minutes}:{r.Seconds:00}") : "";
        // The speed part is left out when no rate is reported. For example, 12_300_000 B/s shows
        // as "12.3 MB/s".
        var speed = p.BytesPerSecond > 0 ? $" · {p.BytesPerSecond / 1e6:0.0} MB/s" : "";
        // The phase string picks the wording. Unpacking and activating show no speed or time left,
        // and any other phase name is shown as loading.
        string head = p.Phase switch
        {
            "Prüfen" => $"Prüfen · {Mb(p.Done)} / {Mb(p.Total)}{speed}{rest}",
            "Auspacken" => $"Auspacken · {Mb(p.Done)} / {Mb(p.Total)} geladen",
            "Aktivieren" => "Aktivieren · " + Mb(p.Done) + " / " + Mb(p.Total),
            "Verschieben" => $"Verschieben · {Mb(p.Done)} / {Mb(p.Total)}{speed}{rest}",
            _ => $"Laden · {Mb(p.Done)} / {Mb(p.Total)}{speed}{rest}"
        };
        // The second line holds only the file name of the current item, shown under the totals.
        return head + "\n" + Path.GetFileName(p.File);
    }

    private void BuildUi()
    {
        // Full-height sidebar. Its height comes from ClientSize, which the constructor sets before
        // calling BuildUi.
        var side = new Panel { Bounds = new Rectangle(0, 0, 260, ClientSize.Height), BackColor = P1 };
        // One-pixel separator along the sidebar's right edge.
        side.Paint += (_, e) => { using var pen = new Pen(Line); e.Graphics.DrawLine(pen, side.Width - 1, 0, side.Width - 1, side.Height); };
        var logo = new PictureBox { Bounds = new Rectangle(22, 24, 216, 58), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        // The logo comes from an embedded resource. If the resource is missing, the picture box
        // stays empty.
        using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("logo.png")) if (s != null) logo.Image = Image.FromStream(s);
        side.Controls.Add(logo);
        // True when the base URL's host is loopback or starts with 192.168. or 10. In that case
        // the sidebar shows the test-channel caption instead of the launcher version.
        var devLine = Uri.TryCreate(_cfg.BaseUrl, UriKind.Absolute, out var devBase)
            && (devBase.Host.StartsWith("192.168.") || devBase.Host.StartsWith("10.") || devBase.Host == "localhost" || devBase.Host == "127.0.0.1");
        side.Controls.Add(Eyebrow(devLine ? "LAUNCHER · INTERNER TESTKANAL" : $"LAUNCHER {Installer.LauncherVersion}", 22, 94));
        AddField(side, "INSTALLIERT", _installed, 126);
        AddField(side, "VERFÜGBAR", _available, 178);
        AddField(side, "SPEICHERORT", _path, 230);
        _path.Font = F(8.5f);
        _path.Size = new Size(216, 32);
        _path.AutoEllipsis = true;
        // Both path buttons share one row, 104 px each with an 8 px gap. The settings button below
        // spans the full 216 px.
        Style(_changePath, "Ändern …", false); _changePath.Bounds = new Rectangle(22, 286, 104, 30);
        _changePath.Click += async (_, _) => await ChoosePathAsync();
        Style(_move, "Verschieben …", false); _move.Bounds = new Rectangle(134, 286, 104, 30);
        _move.Click += async (_, _) => await MoveAsync();
        Style(_settings, "Einstellungen …", false); _settings.Bounds = new Rectangle(22, 324, 216, 30);
        _settings.Click += async (_, _) => await OpenSettingsAsync();
        side.Controls.AddRange([_changePath, _move, _settings]);
        side.Controls.Add(Eyebrow("LINKS", 22, 384));
        var y = 408;
        // Four link rows, stacked 46 px apart starting at y 408.
        foreach (var (name, sub, url) in new[] {
            ("Website", "shiftline.quarotor.de", _account.Site),
            ("Discord", "Community · Support · Verifizierung", _account.DiscordInvite),
            ("Galerie", "Fortschritt in Bildern", _account.Site + "/galerie.html"),
            ("Entwickler", DeveloperName, DeveloperUrl)})
        {
            // The Discord row reads the invite again on every click, so a value set after the
            // account refresh is used. The other rows use the URL captured when BuildUi ran.
            side.Controls.Add(LinkRow(name, sub, () => name == "Discord" ? _account.DiscordInvite : url, 22, y));
            y += 46;
        }

        // Pinned 42 px above the bottom of the window, so it follows ClientSize.
        _status.SetBounds(22, ClientSize.Height - 42, 216, 34);
        _status.ForeColor = Muted; _status.Font = F(8.5f); _status.AutoEllipsis = true;
        side.Controls.Add(_status);
        Controls.Add(side);

        // Kopf
        var title = new Label { Text = "SHIFTLINE RP", Font = F(22, FontStyle.Bold | FontStyle.Italic), ForeColor = Txt, AutoSize = true, Location = new Point(280, 22) };
        // Placed under the title label that the next line adds.
        Controls.Add(Eyebrow("ROLEPLAY · BELLWATER COUNTY", 282, 66));
        Controls.Add(title);

        // News
        var news = Card(new Rectangle(280, 96, 560, 186));
        news.Controls.Add(Eyebrow("NEWS", 18, 14));
        _newsMeta.SetBounds(300, 12, 242, 18); _newsMeta.TextAlign = ContentAlignment.TopRight;
        _newsMeta.ForeColor = Muted; _newsMeta.Font = F(8.5f); news.Controls.Add(_newsMeta);
        _newsTitle.SetBounds(18, 34, 524, 24); _newsTitle.Font = F(12.5f, FontStyle.Bold); _newsTitle.AutoEllipsis = true; news.Controls.Add(_newsTitle);
        _news.SetBounds(18, 60, 524, 40); _news.ForeColor = Body; _news.Font = F(9.5f); _news.AutoEllipsis = true; news.Controls.Add(_news);
        // Uses a fixed-width face for the version/date header, matching the eyebrow captions.
        _changesHead.SetBounds(18, 106, 524, 16); _changesHead.ForeColor = Orange; _changesHead.Font = new Font("Consolas", 8, FontStyle.Bold);
        news.Controls.Add(_changesHead);
        // Change lines are 18 px apart, from y 126 to y 162.
        for (var i = 0; i < _changes.Length; i++)
        {
            _changes[i].SetBounds(18, 126 + i * 18, 524, 18); _changes[i].ForeColor = Body;
            _changes[i].Font = F(9); _changes[i].AutoEllipsis = true; news.Controls.Add(_changes[i]);
        }
        Controls.Add(news);

        // Aushänge – Mitteilungen des Staffs, ohne Installer-Update verteilbar
        var notices = Card(new Rectangle(280, 294, 560, 198));
        notices.Controls.Add(Eyebrow("AUSHÄNGE", 18, 14));
        _noticeCount.SetBounds(300, 12, 242, 18); _noticeCount.TextAlign = ContentAlignment.TopRight;
        _noticeCount.ForeColor = Muted; _noticeCount.Font = F(8.5f); notices.Controls.Add(_noticeCount);
        // Two notice slots, 74 px apart at y 36 and y 110. Each has a 22 px title over a 46 px
        // body.
        for (var i = 0; i < _notices.Length; i++)
        {
            var (nt, nb) = _notices[i];
            var top = 36 + i * 74;
            nt.SetBounds(18, top, 524, 22); nt.Font = F(11, FontStyle.Bold); nt.AutoEllipsis = true;
            nb.SetBounds(18, top + 22, 524, 46); nb.ForeColor = Body; nb.Font = F(9);
            nb.AutoEllipsis = true;                          // lange Texte → „…" statt Abschneiden
            notices.Controls.Add(nt); notices.Controls.Add(nb);
        }
        // Opens the notices anchor on the account site. The URL is built when the link is clicked.
        var allNotices = LinkButton("Alle Aushänge auf der Website →", () => _account.Site + "/#aushaenge");
        allNotices.Location = new Point(318, 170); allNotices.Size = new Size(224, 20);
        allNotices.TextAlign = ContentAlignment.MiddleRight;
        notices.Controls.Add(allNotices);
        Controls.Add(notices);

        // Wer den Server betreten darf – Schritte mit Knöpfen (Discord-Rollenfilter ist serverseitig aktiv)
        var whitelist = Card(new Rectangle(280, 504, 560, 196));
        whitelist.Controls.Add(Eyebrow("DISCORD-VERIFIZIERUNG · ZUTRITT ZUM SERVER", 18, 14));
        string[] stepLabels = ["Discord öffnen", "Verknüpfen", "Erneut prüfen"];
        // Three verification rows, 40 px apart at y 40, 80 and 120.
        for (int i = 0; i < 3; i++)
        {
            // step is a per-iteration copy, because the for variable i is shared across
            // iterations. Without the copy, every click handler would see 3.
            int rowY = 40 + i * 40; int step = i;
            _stepDot[i].SetBounds(18, rowY + 3, 26, 26); _stepDot[i].Font = F(12, FontStyle.Bold);
            _stepDot[i].TextAlign = ContentAlignment.MiddleCenter;
            _stepText[i].SetBounds(50, rowY, 360, 34); _stepText[i].Font = F(9.5f); _stepText[i].ForeColor = Body;
            _stepText[i].TextAlign = ContentAlignment.MiddleLeft;
            Style(_stepButton[i], stepLabels[i], false); _stepButton[i].Bounds = new Rectangle(418, rowY + 2, 124, 30);
            _stepButton[i].Click += async (_, _) => await DiscordStepAsync(step);
            whitelist.Controls.AddRange([_stepDot[i], _stepText[i], _stepButton[i]]);
        }
        // Summary line under the steps. UpdateDiscord sets its text and colour.
        _discordSummary.SetBounds(18, 160, 524, 30); _discordSummary.Font = F(9, FontStyle.Bold); _discordSummary.AutoEllipsis = true;
        whitelist.Controls.Add(_discordSummary);
        Controls.Add(whitelist);

        // Start
        var play = Card(new Rectangle(856, 96, 324, 280));
        play.Controls.Add(Eyebrow("SPIEL", 18, 14));
        // Shows "…" until the first UpdateState sets the real action label.
        Style(_main, "…", true); _main.Bounds = new Rectangle(18, 40, 288, 58); _main.Font = F(14, FontStyle.Bold);
        _main.Click += async (_, _) => await MainActionAsync();
        // Pause stays disabled until RunAsync starts a run.
        Style(_pause, "Pause", false); _pause.Bounds = new Rectangle(18, 108, 140, 32); _pause.Enabled = false;
        // Cancelling the token makes RunAsync end in its OperationCanceledException branch.
        // Outside a run, _cts is null and nothing happens.
        _pause.Click += (_, _) => _cts?.Cancel();
        Style(_repair, "Reparieren", false); _repair.Bounds = new Rectangle(166, 108, 140, 32);
        _repair.Click += async (_, _) => await RunAsync(repair: true);
        // A scale of 0 to 1000 gives per-mille resolution. Every progress callback maps Done/Total
        // onto it.
        _bar.SetBounds(18, 154, 288, 10); _bar.Maximum = 1000;
        _progressText.SetBounds(18, 170, 288, 50); _progressText.ForeColor = Muted; _progressText.Font = F(9); _progressText.AutoEllipsis = true;
        play.Controls.Add(Mini("SERVER", 18, 226));
        _serverInfo.SetBounds(18, 242, 288, 30); _serverInfo.Font = F(9); _serverInfo.ForeColor = Body; _serverInfo.AutoEllipsis = true;
        _serverInfo.Text = "Offizieller Server Bellwater County\nZutritt nur mit Konto und Discord-Verifizierung";
        play.Controls.AddRange([_main, _pause, _repair, _bar, _progressText, _serverInfo]);
        Controls.Add(play);

        // Konto
        var acct = Card(new Rectangle(856, 388, 324, 312));
        acct.Controls.Add(Eyebrow("KONTO", 18, 14));
        _accountText.SetBounds(18, 40, 288, 44); _accountText.Font = F(10, FontStyle.Bold); _accountText.ForeColor = Txt;
        _accountText.BackColor = Color.Transparent; _accountText.AutoEllipsis = true;
        // Besides the e-mail address, this box holds the first new-password entry during a
        // password change. The length limits cap both inputs.
        Input(_email, 18, 58, ""); _email.Width = 288; _email.MaxLength = 254;
        Input(_password, 18, 110, ""); _password.Width = 288; _password.UseSystemPasswordChar = true; _password.MaxLength = 128;
        // SuppressKeyPress keeps the Enter key from reaching the text box. Focus moves to the
        // password box instead.
        _email.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _password.Focus(); } };
        // Enter in the password box acts like clicking the login button, including the _busy
        // re-entry guard.
        _password.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await AccountActionAsync(); } };
        // These bounds are provisional. UpdateAccount moves the button, the account-site button
        // and the hint depending on sign-in state.
        Style(_login, "Anmelden", true); _login.Bounds = new Rectangle(18, 182, 140, 34);
        _login.Click += async (_, _) => await AccountActionAsync();
        Style(_accountSite, "Registrieren", false); _accountSite.Bounds = new Rectangle(166, 182, 140, 34);
        _accountSite.Click += (_, _) => AccountSite();
        _accountHint.Bounds = new Rectangle(18, 226, 288, 78);
        _accountHint.ForeColor = Muted; _accountHint.Font = F(8.5f); _accountHint.BackColor = Color.Transparent;
        acct.Controls.AddRange([_accountText, _mailLabel, _email, _passLabel, _password, _login, _accountSite, _accountHint]);
        Controls.Add(acct);
    }

    // ─────────────────────────────────── Aktionen ──────────────────────────────────
    private async Task RefreshAsync()
    {
        // The status is overwritten below by either the reachability result or the caught error
        // message.
        SetStatus("Verbinde mit Veröffentlichungsdienst …");
        try
        {
            // offline means the index came from the last stored copy rather than the service.
            var (idx, offline) = await _inst.FetchIndexAsync();
            _index = idx;
            SetStatus(offline ? "Offline – zuletzt abgerufener Stand" : "● Veröffentlichungsdienst erreichbar", !offline);
            // A self-update is attempted only against a live index. When it starts, the method
            // returns without UpdateState because the window is closing.
            if (!offline && await SelfUpdateAsync(idx)) return;   // Launcher startet neu
            // Cleared first so that a manifest from an earlier installer or directory never
            // outlives this refresh.
            _manifest = null;
            // A failed fetch leaves _manifest null instead of failing the whole refresh.
            try { _manifest = await _inst.FetchManifestAsync(idx.Latest); } catch { }
            // Fällt das aktuelle Manifest heraus (Regalpflege), gilt die zuletzt
            // installierte Version – sie bleibt spielbar und reparierbar.
            if (_manifest == null)
            {
                var st = _inst.LoadState();
                if (!string.IsNullOrEmpty(st.Version)) try { _manifest = await _inst.FetchManifestAsync(st.Version); } catch { }
            }
            // Shown only after a successful index fetch. On failure the earlier news stays.
            ShowNews();
        }
        catch (Exception ex) { SetStatus("○ Dienst nicht erreichbar: " + ex.Message, false); }
        // Runs after success and after a caught failure, so the buttons always match the installed
        // state.
        UpdateState();
    }

    /// Neue Startseiten-Inhalte werden sichtbar: die neueste News-Meldung und ihr Änderungseintrag.
    private void ShowNews()
    {
        // With no index or no news items, the title shows "Keine News" and the body and date stay
        // empty.
        var news = _index?.News.FirstOrDefault();
        _newsTitle.Text = news?.Title ?? "Keine News";
        _news.Text = news?.Text ?? "";
        _newsMeta.Text = news?.Date ?? "";
        var change = _index?.Changelog.FirstOrDefault();
        _changesHead.Text = change == null ? "" : "NEU IN " + change.Version + " · " + change.Date;
        // Fills at most three lines and blanks any lines without an item.
        for (var i = 0; i < _changes.Length; i++)
            _changes[i].Text = change != null && i < change.Items.Count ? "•  " + change.Items[i].Text : "";
        // For example, 5 changelog items show the first three, and the third line gets "(+2
        // weitere auf der Website)".
        if (change != null && change.Items.Count > _changes.Length)
            _changes[^1].Text += $"   (+{change.Items.Count - _changes.Length} weitere auf der Website)";
    }

    /// Aushänge auf die zwei Plätze verteilen.
    private void ShowNotices(List<AccountClient.Notice> list)
    {
        // A null list means the fetch failed. Only the first slot gets the fallback text, and the
        // second slot keeps whatever it showed before.
        if (list == null)
        {
            _noticeCount.Text = "nicht erreichbar";
            _notices[0].Title.Text = "Aushänge gerade nicht abrufbar";
            _notices[0].Text.Text = "Sie stehen auch auf der Startseite der Website.";
            return;
        }
        // The header count covers all notices, even though only two slots are drawn.
        _noticeCount.Text = list.Count == 0 ? "keine" : list.Count == 1 ? "1 Aushang" : $"{list.Count} Aushänge";
        for (var i = 0; i < _notices.Length; i++)
        {
            var (title, text) = _notices[i];
            // Unused slots are blanked. The first slot says there are no notices when the list is
            // empty.
            if (i >= list.Count)
            {
                title.Text = i == 0 ? "Zurzeit keine Aushänge" : ""; text.Text = "";
                continue;
            }
            // Pinned notices get a pin prefix and the highlight colour. Others get the normal text
            // colour reset, because a slot can be reused.
            title.Text = (list[i].Pinned ? "📌  " : "") + list[i].Title;
            title.ForeColor = list[i].Pinned ? Hot : Txt;
            text.Text = list[i].Text.Replace("\n", "  ·  ");       // Zeilen zusammenfassen
        }
    }

    /// Neuen Launcher holen, eintauschen, neu starten. true = der Launcher schließt sich.
    private async Task<bool> SelfUpdateAsync(ReleaseIndex idx)
    {
        // Null when the index offers no newer launcher, which ends the method with no UI changes.
        var nl = Installer.NewerLauncher(idx);
        if (nl == null) return false;
        try
        {
            SetStatus("Launcher " + nl.Version + " wird geladen …");
            // Not re-enabled on failure here. RefreshAsync goes on to UpdateState, which sets it
            // from the installed state.
            _main.Enabled = false;
            var p = new Progress<InstallProgress>(p =>
            {
                // Per-mille progress with a guard for an unknown total. For example, 30 MB of 60
                // MB gives 500.
                _bar.Value = p.Total == 0 ? 0 : (int)Math.Clamp(p.Done * 1000 / p.Total, 0, 1000);
                _progressText.Text = $"Launcher-Update {p.Done / 1e6:0} / {p.Total / 1e6:0} MB";
            });
            // The downloaded file is handed to StartLauncherUpdate before the window closes.
            // Returning true makes RefreshAsync stop early.
            var file = await _inst.DownloadLauncherAsync(nl, p);
            Installer.StartLauncherUpdate(file, restart: true);
            Close();
            return true;
        }
        catch (Exception ex)
        {
            // Kein harter Fehler: der alte Launcher läuft weiter, Spiel & Update bleiben möglich.
            SetStatus("○ Launcher-Update fehlgeschlagen: " + ex.Message, false);
            _progressText.Text = "";
            _bar.Value = 0;
            return false;
        }
    }

    private void UpdateState()
    {
        var st = _inst.LoadState();
        // An empty Version means nothing is installed. Otherwise the label shows the version with
        // its build in parentheses.
        _installed.Text = st.Version.Length > 0 ? $"{st.Version} ({st.Build})" : "nicht installiert";
        // Prefers the fetched manifest's version, build and date. It falls back to the index's
        // latest version name, then to "unbekannt".
        _available.Text = _manifest != null ? $"{_manifest.Version} ({_manifest.Build}) · {_manifest.Date}" : (_index?.Latest ?? "unbekannt");
        _path.Text = _inst.Dir;
        // Playable only with a completed installation and no pending, unfinished run.
        bool playable = st.Pending == null && st.Version.Length > 0;
        // Checked in order: pending work, nothing installed, manifest version differs from the
        // installed one. Installed with no manifest counts as SPIELEN, which allows offline play.
        _main.Text = st.Pending != null ? "FORTSETZEN" : st.Version.Length == 0 ? "INSTALLIEREN"
            : (_manifest != null && _manifest.Version != st.Version) ? "AKTUALISIEREN" : "SPIELEN";
        // Estimates disk space only when the next click would download and no run is active.
        // Errors from the size or free-space query are ignored.
        if (_manifest != null && _main.Text != "SPIELEN" && _cts == null)
            try
            {                                                           // Vorab-Prüfung: Platz statt Abbruch mittendrin
                var need = _inst.SpaceNeeded(_manifest);
                var free = _inst.FreeBytes();
                // For example, 4.2 GB needed with 3.1 GB free shows the shortfall in the error
                // colour.
                _progressText.Text = $"Benötigt {need / 1e9:0.0} GB · frei {free / 1e9:0.0} GB" +
                    (need > free ? " – zu wenig Platz" : "");
                _progressText.ForeColor = need > free ? Bad : Muted;
            }
            catch { }
        // Without a manifest only playing is possible, so the button depends on a playable
        // installation.
        _main.Enabled = _manifest != null || playable;
        // Repair needs both installed files and a manifest to check them against.
        _repair.Enabled = st.Version.Length > 0 && _manifest != null;
        _move.Enabled = st.Version.Length > 0;
    }

    private async Task MainActionAsync()
    {
        // Dispatches on the label that UpdateState chose. Every label except SPIELEN runs the
        // installer.
        if (_main.Text == "SPIELEN") await PlayAsync(); else await RunAsync(repair: false);
    }

    /// Was einem das Whitelist-System wirklich antwortet – die Schritte, um es zu öffnen.
    internal static string? WhitelistText(string reason) => reason switch
    {
        "discord_not_linked" =>
            "Kein Zutritt: Dein Konto ist noch nicht mit Discord verknüpft. Verknüpfe es auf shiftline.quarotor.de/konto (Karte „Discord“), tritt dem Shiftline-Discord bei und hol dir dort die Rolle „Verifiziert“.",
        "discord_unverified" =>
            "Kein Zutritt: Dir fehlt im Shiftline-Discord die Rolle „Verifiziert“. Tritt dem Discord bei und klicke in ✅・verifizierung auf „Verknüpfung prüfen“ – ohne die Rolle bleibt der Server zu.",
        "discord_pending" => "Kein Zutritt: Die Freischaltung über Discord ist gerade nicht verfügbar. Bitte in einer Minute noch einmal versuchen.",
        "discord_revoked" => "Getrennt: Deine Discord-Rolle „Verifiziert“ wurde entfernt. Ohne sie bleibt der Server zu – bei Fragen ein Ticket im Shiftline-Discord eröffnen.",
        _ => null,
    };

    /// <summary>
    /// Admin accounts bypass the verification requirement in PlayAsync and in the summary line.
    /// </summary>
    private bool DiscordReady => _account.IsAdmin || _account.DiscordVerified;

    /// Die drei Schritte zum Einstieg.
    private void UpdateDiscord()
    {
        // Each flag requires the one before it. Without a completed check, the steps show as open
        // rather than failed.
        bool signed = _account.SignedIn;
        bool know = signed && _account.DiscordChecked;   // sonst weiß man nichts – nichts davon als Fehler zeigen
        bool linked = know && _account.DiscordLinked;
        bool ready = know && _account.DiscordVerified;
        // state 0 means not yet reachable and draws a muted number. 1 means done, with a green
        // check. 2 means the current step, with an orange number.
        void Step(int i, string text, int state, bool enabled)
        {
            _stepDot[i].Text = state == 1 ? "✓" : (i + 1).ToString();
            _stepDot[i].ForeColor = state == 1 ? Ok : state == 2 ? Orange : Muted;
            _stepText[i].Text = text; _stepText[i].ForeColor = state == 1 ? Muted : Body;
            _stepButton[i].Enabled = enabled;
        }

        // Joining the server stays clickable at all times. It is only marked done once the role is
        // present.
        Step(0, "Dem Shiftline-Discord beitreten – dort gibt es Support, Neuigkeiten und die Freischaltung.", ready ? 1 : 2, true);
        // Linking is clickable only when signed in and not yet linked. The linked text adds the
        // Discord name when one is known.
        Step(1, !linked ? "Konto mit Discord verknüpfen (Kontobereich, Karte „Discord“)."
                        : "Konto ist mit Discord verknüpft" + (_account.DiscordName is { } n ? " (" + n + ")" : "") + ".",
             linked ? 1 : signed ? 2 : 0, signed && !linked);
        // Rechecking is allowed whenever signed in, even before linking.
        Step(2, ready ? "Rolle „Verifiziert“ vorhanden." : "Rolle „Verifiziert“ holen: im Kanal #verifizierung auf „Verknüpfung prüfen“ klicken.",
             ready ? 1 : linked ? 2 : 0, signed);
        (_discordSummary.Text, _discordSummary.ForeColor) = !signed ? ("Melde dich rechts an – dann prüft der Launcher deinen Stand.", Muted)
            : !know ? ("Stand wird geprüft …", Muted)
            : ready ? ("● Verifiziert – der Server lässt dich herein.", Ok)
            : _account.IsAdmin ? ("● Betreiberkonto – von der Discord-Pflicht ausgenommen.", Ok)
            : (linked ? "○ Es fehlt noch die Rolle „Verifiziert“ – ohne sie bleibt der Server zu." : "○ Noch nicht verifiziert – ohne Discord-Verifizierung bleibt der Server zu.", Warn);
    }

    private async Task DiscordStepAsync(int step)
    {
        switch (step)
        {
            case 0: Open(_account.DiscordInvite); break;
            case 1: Open(_account.DiscordLinkUrl); SetStatus("Verknüpfung im Browser abschließen – danach „Erneut prüfen“.", true); break;
            case 2:
                // Refreshing needs a signed-in account. The other steps only open the browser.
                if (!_account.SignedIn) { SetStatus("○ Bitte zuerst anmelden.", false); return; }
                // The button is disabled during the refresh. The following UpdateDiscord call
                // enables it again.
                _stepButton[2].Enabled = false; _discordSummary.Text = "Stand wird geprüft …"; _discordSummary.ForeColor = Muted;
                await _account.RefreshAsync(); UpdateDiscord();
                break;
        }
    }

    private void Open(string url)
    {
        // Any failure to start the browser is reported in the status line instead of being thrown.
        try { AccountClient.Browse(url); }
        catch (Exception ex) { SetStatus("○ Browser lässt sich nicht öffnen: " + ex.Message, false); }
    }

    private void UpdateAccount()
    {
        bool signed = _account.SignedIn;
        _accountText.Visible = signed;
        // Set even while hidden. It uses the e-mail, then the name, then a generic word.
        _accountText.Text = "Angemeldet\n" + (_account.Email ?? _account.Name ?? "Konto");
        // The input fields show only while signed out.
        _mailLabel.Visible = _email.Visible = _passLabel.Visible = _password.Visible = !signed;
        _mailLabel.Text = _changePassword ? "NEUES PASSWORT" : "E-MAIL";
        _passLabel.Text = _changePassword ? "NEUES PASSWORT WIEDERHOLEN" : "PASSWORT";
        // In password-change mode both boxes hold passwords, so the e-mail box is masked as well.
        _email.UseSystemPasswordChar = _changePassword;
        _login.Text = _busy ? "…" : signed ? "Abmelden" : (_changePassword ? "Festlegen" : "Anmelden");
        _accountSite.Text = signed ? "Mein Konto" : (_changePassword ? "Abbrechen" : "Registrieren");
        // All account inputs are disabled while an account call is running.
        _email.Enabled = _password.Enabled = _login.Enabled = _accountSite.Enabled = !_busy;
        // When signed in, the input fields are hidden, so the buttons and hint move up 60 px into
        // the freed space.
        _login.Location = new Point(18, signed ? 92 : 152);
        _accountSite.Location = new Point(166, signed ? 92 : 152);
        _accountHint.Location = new Point(18, signed ? 136 : 196);
        _accountHint.Text = signed
            ? "Deine Charaktere gehören zu diesem Konto. Im Spiel heißt du wie dein Charakter. Abmelden entfernt die Anmeldung von diesem Rechner."
            : _changePassword
                ? "Dieses Konto hat ein Initialpasswort. Lege jetzt dein eigenes fest (mindestens 10 Zeichen) – danach bist du angemeldet."
                : "Zum Spielen brauchst du ein Konto und die Discord-Verifizierung. E-Mail und Passwort gehen nur verschlüsselt an die Shiftline-Website; der Launcher speichert kein Passwort.";
        // Verification depends on sign-in state, so it is redrawn with every account change.
        UpdateDiscord();
    }

    private void AccountSite()
    {
        // In password-change mode this button is "Abbrechen". It drops the remembered initial
        // password and clears both boxes without opening a page.
        if (_changePassword) { _changePassword = false; _pendingPassword = ""; _email.Text = _password.Text = ""; UpdateAccount(); return; }
        Open(_account.SignedIn ? _account.AccountUrl : _account.RegisterUrl);
    }

    private async Task AccountActionAsync()
    {
        // Blocks a second sign-in from Enter and a click arriving while the first call is still
        // awaited.
        if (_busy) return;
        // Signed in means this button reads "Abmelden". _busy is raised around the call so the
        // button shows "…".
        if (_account.SignedIn)
        {
            _busy = true; UpdateAccount();
            await _account.SignOutAsync();
            _busy = false; SetStatus("● Abgemeldet", true); UpdateAccount();
            return;
        }
        // _busy is set before UpdateAccount, so the inputs are disabled and the button shows "…"
        // during the call.
        _busy = true;
        string? error;
        if (_changePassword)
        {
            // The two new-password entries must match before anything is sent. _busy is released
            // on this early return.
            if (_email.Text != _password.Text) { _busy = false; SetStatus("○ Die beiden Eingaben stimmen nicht überein.", false); return; }
            var newPass = _email.Text;
            UpdateAccount(); SetStatus("Passwort wird festgelegt …", true);
            // Sends the remembered address and initial password together with the new password.
            // Only a success leaves change mode.
            error = await _account.SignInAsync(_mailForChange, _pendingPassword, newPass);
            if (error == null) { _changePassword = false; _pendingPassword = ""; }
        }
        else
        {
            // The fields are read before UpdateAccount disables them.
            var mail = _email.Text; var pass = _password.Text;
            UpdateAccount(); SetStatus("Anmeldung …", true);
            error = await _account.SignInAsync(mail, pass);
            // ChangeFirst is the sentinel for an account that still has an initial password. The
            // address and password are remembered, and the form switches to entering a new
            // password.
            if (error == AccountClient.ChangeFirst)
            {
                _changePassword = true; _mailForChange = mail; _pendingPassword = pass;
                SetStatus("○ Bitte ein eigenes Passwort festlegen.", false);
                _busy = false; _email.Text = _password.Text = ""; UpdateAccount(); _email.Focus();
                return;
            }
        }
        _busy = false;
        // On success both boxes are cleared and the account is refreshed for its verification
        // state. On failure only the password box is cleared.
        if (error == null)
        {
            _email.Text = _password.Text = "";            // Zugang liegt jetzt nur noch im geschützten Speicher
            _mailForChange = "";
            await _account.RefreshAsync();
        }
        else _password.Text = "";
        UpdateAccount();
        SetStatus(error == null ? "● Angemeldet" : "○ " + error, error == null);
    }

    private async Task RunAsync(bool repair)
    {
        // Without a manifest there is nothing to install or repair against, so the call does
        // nothing.
        if (_manifest == null) return;
        // The local copy lets the progress callback tell this run's reports apart from a later
        // one.
        var cts = _cts = new CancellationTokenSource();
        _main.Enabled = _repair.Enabled = _changePath.Enabled = _move.Enabled = _settings.Enabled = false;
        _pause.Enabled = true;
        var p = new Progress<InstallProgress>(p =>
        {
            // Reports still queued when the run has ended are dropped, so the result line stays.
            if (_cts != cts) return;
            // An unknown total shows a full bar. Otherwise the bar is Done/Total per mille,
            // clamped to 0 to 1000.
            _bar.Value = p.Total == 0 ? 1000 : (int)Math.Clamp(p.Done * 1000 / p.Total, 0, 1000);
            _progressText.ForeColor = Muted; _progressText.Text = Describe(p);
        });
        try
        {
            if (repair)
            {
                // Returns how many files were repaired. Zero is reported as all files fine.
                var n = await _inst.RepairAsync(_manifest, p, _cts.Token);
                _progressText.Text = n == 0 ? "Alle Dateien in Ordnung." : $"{n} Datei(en) repariert.";
            }
            else
            {
                await _inst.InstallAsync(_manifest, p, _cts.Token);
                _progressText.Text = "Version " + _manifest.Version + " installiert.";
            }
            // Only a completed run forces the bar to full. A pause or error leaves it where it
            // was.
            _bar.Value = 1000;
        }
        catch (OperationCanceledException)
        {
            _progressText.Text = "Pausiert – mit „Fortsetzen“ geht es an derselben Stelle weiter.";
        }
        catch (Exception ex) { _progressText.Text = "Fehler: " + ex.Message; }
        // Main, repair and move are not re-enabled here; UpdateState decides them from the new
        // state. It runs while _cts is still set, so its space check leaves the result line.
        _pause.Enabled = false;
        // Path and settings buttons are re-enabled here in every case, because they do not depend
        // on the installed state.
        _changePath.Enabled = _settings.Enabled = true;
        UpdateState();
        // Cleared last, so the next UpdateState performs the space check again.
        _cts = null;
    }

    private async Task PlayAsync()
    {
        // Only a warning. Play continues with a manifest built below from the installed version.
        if (_manifest == null) SetStatus("Offline: Spiel startet mit installierter Version", false);
        // Unless guests are allowed, playing needs a signed-in account.
        if (!_account.SignedIn && !_cfg.AllowGuest)
        {
            SetStatus("○ Bitte zuerst anmelden – zum Spielen brauchst du ein Konto.", false);
            if (_email.Visible) _email.Focus();
            return;
        }
        // Vorab-Prüfung der Discord-Verifizierung. Der echte Schutz bleibt der Serverprozess
        // selbst – das hier erspart nur einen Verbindungsversuch und den Hinweistext.
        _main.Enabled = false;
        // The fresh refresh sees a role granted in the meantime. The launch is blocked only when
        // the check completed and the account is neither verified nor admin.
        if (_account.SignedIn && !_cfg.AllowGuest)
        {
            _progressText.ForeColor = Muted; _progressText.Text = "Prüfe Discord-Verifizierung …";
            await _account.RefreshAsync();
            UpdateDiscord();
            if (_account.DiscordChecked && !DiscordReady)
            {
                _main.Enabled = true;
                // The reason follows the link state. Linked without the role gives the role
                // message, otherwise the link message.
                var why = WhitelistText(_account.DiscordLinked ? "discord_unverified" : "discord_not_linked");
                // The channel prefix in the text is replaced with "#" for the progress line.
                _progressText.ForeColor = Bad; _progressText.Text = why!.Replace("✅・", "#");
                SetStatus("○ Discord-Verifizierung fehlt – siehe Schritte unten in der Mitte.", false);
                return;
            }
        }
        // hint carries the client's explanation when no ticket was issued.
        var (ticket, hint) = await _account.TicketAsync();
        _main.Enabled = true;
        UpdateAccount();
        // A missing ticket stops the launch unless guests are allowed, in which case the game
        // starts without one.
        if (ticket == null && !_cfg.AllowGuest)
        {
            SetStatus("○ " + (hint ?? "Kein Beitrittszeichen erhalten."), false); return;
        }
        // The current directory is persisted before launching, so the next start finds the same
        // installation.
        _cfg.InstallDir = _inst.Dir;
        _cfg.Save();
        // Server choice: a non-empty configured server first, then the manifest's server, then the
        // built-in constant.
        var server = _cfg.Server is { Length: > 0 } cs ? cs
            : _manifest?.Server is { Length: > 0 } ms ? ms : OfficialServer;
        // Offline fallback: a minimal manifest with the installed version, a fixed runtime
        // executable path and fixed arguments, and the chosen server.
        var m = _manifest ?? new Manifest("shiftline-rp", "intern", _inst.LoadState().Version, "",
            "", new LaunchInfo("runtime/Godot_v4.7.2-stable_mono_win64.exe", ["--path", "game", "--"]), server, "", 0,
            0, [], null);
        try
        {
            // The ticket goes to the game as "--ticket <value>". Without one, no extra arguments
            // are passed.
            _inst.Launch(m, server, "", ticket != null ? ["--ticket", ticket] : Array.Empty<string>());
            _progressText.ForeColor = Muted; _progressText.Text = "";
            SetStatus(ticket != null ? "● Spiel gestartet" : "● Spiel gestartet ohne Konto (Entwicklung)");
        }
        catch (Exception ex) { SetStatus("○ Start fehlgeschlagen: " + ex.Message, false); }
    }

    private async Task ChoosePathAsync()
    {
        // The dialog opens at the current install directory.
        using var d = new FolderBrowserDialog { Description = "Speicherort für Shiftline RP", SelectedPath = _inst.Dir };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // Detect returns a directory when the chosen folder already holds an installation. That
        // installation is then adopted as is.
        var found = Installer.Detect(d.SelectedPath);
        if (found != null)            // gewählter Ordner ist selbst der Installationsordner
        {
            _inst = MakeInstaller(found); _cfg.InstallDir = found; _cfg.Save(); await RefreshAsync();
            SetStatus("● Installation " + _inst.LoadState().Version + " gefunden und übernommen – „Reparieren“ prüft alle Dateien");
            return;
        }
        // A new location is used only when nothing is installed yet, and the game goes into a
        // ShiftlineRP subfolder. An existing installation must be moved instead.
        var target = _inst.LoadState().Version.Length > 0 ? null : Path.Combine(d.SelectedPath, "ShiftlineRP");
        if (target == null)
        {
            SetStatus("Installation vorhanden – zum Umziehen „Verschieben …“ nutzen", false);
            return;   // Pfad bleibt bewusst unverändert
        }
        // The installer is switched to the empty target, saved, and the state is refreshed, so the
        // main button shows INSTALLIEREN for the new place.
        _inst = MakeInstaller(target); _cfg.InstallDir = target; _cfg.Save(); await RefreshAsync();
    }

    private async Task MoveAsync()
    {
        using var d = new FolderBrowserDialog { Description = "Neuer Speicherort" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // The installation always lands in a ShiftlineRP subfolder of the chosen folder.
        var target = Path.Combine(d.SelectedPath, "ShiftlineRP");
        SetStatus("Verschiebe Installation …");
        _main.Enabled = _repair.Enabled = _changePath.Enabled = _move.Enabled = _settings.Enabled = false;
        var p = new Progress<InstallProgress>(p =>
        {
            // Max(1, Total) avoids a division by zero when the total is still unknown.
            _bar.Value = (int)Math.Clamp(p.Done * 1000 / Math.Max(1, p.Total), 0, 1000);
            _progressText.Text = Describe(p);
        });
        try
        {
            // The synchronous move runs on a worker thread. The Progress object was created on the
            // UI thread, so its callback still runs there and may update controls.
            var n = await Task.Run(() => _inst.MoveTo(target, p));
            // Saves the directory the installer reports after the move. On an exception the saved
            // config is left unchanged.
            _cfg.InstallDir = _inst.Dir; _cfg.Save();
            SetStatus($"● {n} Dateien verschoben und geprüft");
            _progressText.Text = "";
        }
        catch (Exception ex) { SetStatus("○ " + ex.Message, false); }
        // As in RunAsync, UpdateState decides the main, repair and move buttons from the resulting
        // state.
        _changePath.Enabled = _settings.Enabled = true;
        UpdateState();
    }

    /// <summary>
    /// Without ok the text turns the error colour. The message itself is only stored in the label.
    /// </summary>
    private void SetStatus(string s, bool ok = true) { _status.Text = s; _status.ForeColor = ok ? Muted : Bad; }

    // ───────────────────────────────── Bausteine ───────────────────────────────────
    internal static Label Eyebrow(string t, int x, int y) => new()
    {
        Text = t, ForeColor = Orange, Font = new Font("Consolas", 8.5f, FontStyle.Bold), AutoSize = true, Location = new Point(x, y),
        BackColor = Color.Transparent
    };

    /// <summary>
    /// Small grey caption placed above a value or input.
    /// </summary>
    internal static Label Mini(string t, int x, int y) => new()
    {
        Text = t, ForeColor = Muted, Font = F(7.5f, FontStyle.Bold), AutoSize = true, Location = new Point(x, y),
        BackColor = Color.Transparent
    };

    /// <summary>
    /// Adds a caption at y and a bold value label 18 px below it, both 216 px wide in the sidebar.
    /// </summary>
    private static void AddField(Control parent, string label, Label value, int y)
    {
        parent.Controls.Add(Mini(label, 22, y));
        value.SetBounds(22, y + 18, 216, 24);
        value.Font = F(11, FontStyle.Bold); value.ForeColor = Txt;
        value.BackColor = Color.Transparent;
        value.AutoEllipsis = true;
        parent.Controls.Add(value);
    }

    /// <summary>
    /// Clickable row with a title and subtitle. The URL is read when the row is clicked, not when
    /// it is built.
    /// </summary>
    private Panel LinkRow(string title, string sub, Func<string> url, int x, int y)
    {
        var p = new Panel { Bounds = new Rectangle(x, y, 216, 40), BackColor = P1, Cursor = Cursors.Hand };
        var t = new Label { Text = title + "  →", Font = F(10, FontStyle.Bold), ForeColor = Txt, Bounds = new Rectangle(10, 3, 200, 18), BackColor = Color.Transparent, Cursor = Cursors.Hand };
        var s = new Label { Text = sub, Font = F(8.5f), ForeColor = Muted, Bounds = new Rectangle(10, 21, 200, 16), BackColor = Color.Transparent, AutoEllipsis = true, Cursor = Cursors.Hand };
        p.Controls.Add(t); p.Controls.Add(s);
        // Draws the row's one-pixel frame in the hairline colour.
        p.Paint += (_, e) => { using var pen = new Pen(Line); e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1); };
        // Handlers go on the panel and both labels, so clicking or hovering anywhere in the row
        // behaves the same.
        foreach (Control c in new Control[] { p, t, s })
        {
            c.Click += (_, _) => Open(url());
            c.MouseEnter += (_, _) => { p.BackColor = P3; t.ForeColor = Hot; };
            // MouseLeave also fires when the cursor moves from the panel onto one of its labels.
            // The highlight is reset only when the cursor has really left the panel's area.
            c.MouseLeave += (_, _) => { if (!p.ClientRectangle.Contains(p.PointToClient(Cursor.Position))) { p.BackColor = P1; t.ForeColor = Txt; } };
        }
        return p;
    }

    private Label LinkButton(string text, Func<string> url)
    {
        // The link has no size set here. The caller gives it a location and size.
        var l = new Label { Text = text, Font = F(8.5f, FontStyle.Bold), ForeColor = Hot, BackColor = Color.Transparent, Cursor = Cursors.Hand };
        l.Click += (_, _) => Open(url());
        l.MouseEnter += (_, _) => l.ForeColor = Orange;
        l.MouseLeave += (_, _) => l.ForeColor = Hot;
        return l;
    }

    /// <summary>
    /// The default width of 226 is a starting value. Callers change it afterwards, as BuildUi does
    /// with 288.
    /// </summary>
    private static void Input(TextBox t, int x, int y, string text)
    {
        t.SetBounds(x, y, 226, 28); t.Text = text;
        t.BackColor = P3; t.ForeColor = Txt; t.BorderStyle = BorderStyle.FixedSingle;
        t.Font = F(10);
    }

    /// <summary>
    /// Rounded edges are not drawn, but anti-aliasing is enabled for the frame and gradient.
    /// </summary>
    internal static Panel Card(Rectangle r)
    {
        var p = new Panel { Bounds = r, BackColor = P2 };
        p.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var pen = new Pen(Line); e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
            // A 2 px strip that fades from orange to transparent from left to right, since the
            // angle is 0.
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, p.Width, 2), Orange, Color.FromArgb(0, Orange), 0f);
            e.Graphics.FillRectangle(brush, 0, 0, p.Width, 2); // Farbverlauf oben
        };
        return p;
    }

    /// <summary>
    /// primary picks the orange scheme with dark text. Otherwise the button uses the panel colour
    /// with light text.
    /// </summary>
    internal static void Style(Button b, string text, bool primary)
    {
        b.Text = text; b.FlatStyle = FlatStyle.Flat; b.Cursor = Cursors.Hand; b.Font = F(9.5f, FontStyle.Bold);
        b.FlatAppearance.BorderColor = primary ? Deep : Color.FromArgb(60, 255, 255, 255);
        b.BackColor = primary ? Orange : P3;
        b.ForeColor = primary ? Color.FromArgb(16, 16, 16) : Txt;
        b.FlatAppearance.MouseOverBackColor = primary ? Hot : Color.FromArgb(40, Orange);
        // Disabled buttons take the sidebar colour, and enabling them again restores the colour
        // that matches primary.
        b.EnabledChanged += (_, _) => b.BackColor = b.Enabled ? (primary ? Orange : P3) : P1;
    }
}
