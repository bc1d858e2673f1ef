/*
 * Builds a modal settings dialog over LauncherConfig. It shows the install folder with a
 * free-space check and lets the user pick a download temp folder, set a bandwidth cap in MB/s and
 * choose manual or automatic updates. Edits stay in the controls and _tempDir until "Speichern"
 * calls Save, which copies them into the config and persists it. Cancelling or closing the window
 * discards them. The Installer passed in is only read; ShowTemp previews the temp location through
 * a separate instance.
 */
using System.Windows.Forms;

namespace Zalrato.Launcher;

// ---------------- Einstellungsfenster ----------------
public sealed class SettingsForm : Form
{
    readonly LauncherConfig _cfg;
    readonly Label _temp = new(), _drive = new(), _tempDrive = new();
    readonly NumericUpDown _limit = new();
    readonly RadioButton _manual = new(), _auto = new();
    /// <summary>
    /// Working copy of cfg.TempDir; null means the default location inside the install folder.
    /// </summary>
    string? _tempDir;

    public SettingsForm(LauncherConfig cfg, Installer inst, Manifest? manifest)
    {
        _cfg = cfg;
        _tempDir = cfg.TempDir;
        Text = "Einstellungen – Solvono RP";
        ClientSize = new Size(560, 470);
        BackColor = MainForm.Bg; ForeColor = MainForm.Txt; Font = MainForm.F(10f);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
        var card = MainForm.Card(new Rectangle(16, 16, 528, 438));
        Controls.Add(card);
        card.Controls.Add(MainForm.Eyebrow("EINSTELLUNGEN", 18, 14));

        // Zielordner (Ändern und Verschieben geht im Hauptfenster links unter "Speicherort").
        card.Controls.Add(MainForm.Mini("SPEICHERORT", 18, 44));
        var pathL = new Label { Text = inst.Dir, Bounds = new Rectangle(18, 62, 490, 22), Font = MainForm.F(9.5f, FontStyle.Bold), BackColor = Color.Transparent };
        long needed = 0;
        // If the manifest cannot be read, the estimate stays 0 and no shortage is flagged.
        try { if (manifest != null) needed = inst.SpaceNeeded(manifest); } catch { /* Manifest nicht lesbar → ohne Schätzung */ }
        long free = inst.FreeBytes();
        string drive = Path.GetPathRoot(inst.Dir) ?? inst.Dir;
        // The space needed appears only when a manifest exists. The warning text and the Bad
        // colour appear when needed exceeds free, e.g. 40 GB needed against 25 GB free.
        _drive.Text = $"Laufwerk {drive} · frei {Gb(free)}"
                    + (manifest != null ? $" · benötigt {Gb(needed)}" : "")
                    + (needed > free ? " – zu wenig Platz" : "");
        _drive.Bounds = new Rectangle(18, 86, 490, 20); _drive.ForeColor = needed > free ? MainForm.Bad : MainForm.Muted;
        _drive.Font = MainForm.F(9, FontStyle.Regular); _drive.BackColor = Color.Transparent;
        var hint = new Label { Text = "Ändern und Verschieben im Hauptfenster (links unter „Speicherort“).",
                               Bounds = new Rectangle(18, 106, 490, 20), ForeColor = MainForm.Muted, Font = MainForm.F(8.5f),
                               BackColor = Color.Transparent };
        card.Controls.AddRange(new Control[] { pathL, _drive, hint });

        // Ablage für Downloads (Temp)
        card.Controls.Add(MainForm.Mini("ABLAGE FÜR DOWNLOADS (TEMP)", 18, 140));
        _temp.Bounds = new Rectangle(18, 158, 490, 22); _temp.Font = MainForm.F(9.5f, FontStyle.Bold); _temp.BackColor = Color.Transparent;
        _tempDrive.Bounds = new Rectangle(18, 182, 300, 20); _tempDrive.ForeColor = MainForm.Muted;
        _tempDrive.Font = MainForm.F(9, FontStyle.Regular); _tempDrive.BackColor = Color.Transparent;
        var tmBtn = new Button(); MainForm.Style(tmBtn, "Ändern …", false); tmBtn.Bounds = new Rectangle(318, 180, 92, 30);
        var tmReset = new Button(); MainForm.Style(tmReset, "Standard", false); tmReset.Bounds = new Rectangle(416, 180, 92, 30);
        // The chosen folder is never used directly; a "SolvonoRP-Downloads" subfolder is added,
        // e.g. "D:\Tmp" becomes "D:\Tmp\SolvonoRP-Downloads".
        tmBtn.Click += (_, _) => { using var d = new FolderBrowserDialog { Description = "Ablage für Downloads (Pakete und angefangene Dateien)", SelectedPath = _tempDir ?? inst.Dir }; if (d.ShowDialog(this) == DialogResult.OK) { _tempDir = Path.Combine(d.SelectedPath, "SolvonoRP-Downloads"); ShowTemp(inst); } };
        // Setting the folder back to null restores the default before anything is saved.
        tmReset.Click += (_, _) => { _tempDir = null; ShowTemp(inst); };
        card.Controls.AddRange(new Control[] { _temp, _tempDrive, tmBtn, tmReset });
        ShowTemp(inst);

        // Bandbreite
        card.Controls.Add(MainForm.Mini("BANDBREITE", 18, 232));
        _limit.SetBounds(18, 250, 110, 28);
        _limit.DecimalPlaces = 1; _limit.Increment = 0.5M; _limit.Maximum = 1000; _limit.Minimum = 0;
        // The config stores KB/s, shown here in MB/s rounded to one decimal and capped at 1000,
        // e.g. 2560 KB/s shows 2.5. Rounding can shift a value on save: 1000 KB/s shows 1.0 and is
        // written back as 1024.
        _limit.Value = Math.Min(1000, Math.Round(cfg.BandwidthKBps / 1024M, 1));
        _limit.BackColor = MainForm.P3; _limit.ForeColor = MainForm.Txt; _limit.BorderStyle = BorderStyle.FixedSingle;
        var note = new Label { Text = "MB/s  ·  0 = unbegrenzt", Bounds = new Rectangle(136, 254, 300, 22),
                               ForeColor = MainForm.Muted, Font = MainForm.F(9, FontStyle.Regular), BackColor = Color.Transparent };
        card.Controls.AddRange(new Control[] { _limit, note });

        // Updates
        card.Controls.Add(MainForm.Mini("UPDATES", 18, 298));
        _manual.Text = "Manuell – erst auf „Aktualisieren“ laden"; _manual.Bounds = new Rectangle(18, 316, 490, 24);
        _auto.Text = "Automatisch – neue Versionen beim Start des Launchers laden"; _auto.Bounds = new Rectangle(18, 342, 490, 24);
        foreach (var r in new[] { _manual, _auto }) { r.ForeColor = MainForm.Txt; r.BackColor = Color.Transparent; r.Font = MainForm.F(9.5f, FontStyle.Regular); }
        (cfg.AutoUpdate ? _auto : _manual).Checked = true;
        card.Controls.AddRange(new Control[] { _manual, _auto });

        // Buttons
        var ok = new Button(); MainForm.Style(ok, "Speichern", primary: true); ok.Bounds = new Rectangle(300, 388, 100, 34);
        var cancel = new Button(); MainForm.Style(cancel, "Abbrechen", false); cancel.Bounds = new Rectangle(408, 388, 100, 34);
        // Save runs before DialogResult is set, so the caller gets OK only after the config has
        // been written.
        ok.Click += (_, _) => { Save(); DialogResult = DialogResult.OK; Close(); };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        card.Controls.AddRange(new Control[] { ok, cancel });
        // Enter triggers Speichern and Esc triggers Abbrechen.
        AcceptButton = ok; CancelButton = cancel;
    }

    /// Temp-Anzeige: gewählter Ordner (oder Standard) + freier Platz auf dessen Laufwerk.
    void ShowTemp(Installer inst)
    {
        _temp.Text = _tempDir ?? "im Speicherort (Standard)";
        // A separate Installer with the same BaseUrl and Dir carries the pending override. This
        // lets TempRoot and its free space be computed for the unsaved choice without changing
        // inst.
        var probe = new Installer(inst.BaseUrl, inst.Dir, null) { TempOverride = _tempDir };
        _tempDrive.Text = "Laufwerk " + Path.GetPathRoot(probe.TempRoot) + " · frei " + Gb(probe.FreeBytes(probe.TempRoot));
    }

    void Save()
    {
        _cfg.TempDir = _tempDir;
        // This reverses the constructor's conversion: 2.5 MB/s becomes 2560 KB/s, and 0 stays 0,
        // which the label describes as unlimited.
        _cfg.BandwidthKBps = (int)Math.Round(_limit.Value * 1024M);   // MB/s → KB/s
        _cfg.AutoUpdate = _auto.Checked;
        _cfg.Save();
    }

    /// <summary>
    /// long.MaxValue stands for unknown free space. Other values are shown in decimal gigabytes
    /// with one digit, e.g. 12,345,678,901 bytes gives 12.3 GB, with the current culture's
    /// separator.
    /// </summary>
    static string Gb(long b) => b == long.MaxValue ? "unbekannt" : $"{b / 1e9:0.0} GB";
}
