/*
 * Chooses the start mode from the arguments. "--apply-update" and "--cli" return before any window
 * code runs. "--screenshot" renders the main window, and optionally the settings dialog,
 * off-screen into image files. Anything else runs CleanupAfterUpdate and opens MainForm normally.
 * SyncProgress wraps a callback as an IProgress.
 */
using System.Runtime.InteropServices;

namespace Zalrato.Launcher;

static partial class Program
{
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

    [STAThread]
    static int Main(string[] args)
    {
        // Updater-Start: warten, tauschen, oben die neue Version starten.
        if (args.Length >= 3 && args[0] == "--apply-update")
        {
            // A missing or non-numeric delay leaves delayMs at 0.
            int.TryParse(args[2], out int delayMs);
            return Installer.ApplyUpdate(args[1], delayMs, args.Length > 3 && args[3] == "start");
        }

        if (args.Length > 0 && args[0] == "--cli")
        {
            // The pid -1 attaches to the parent process's console, so CLI output reaches the
            // calling shell.
            try { AttachConsole(-1); } catch { /* ohne kernel32 (Mono) schreibt die Konsole ohnehin in die Shell */ }
            return Cli(args.Skip(1).ToArray()).GetAwaiter().GetResult();
        }

        Installer.CleanupAfterUpdate();
        ApplicationConfiguration.Initialize();
        if (args.Length > 1 && args[0] == "--screenshot")
        {
            // Auto-Screenshot im neutralen Vorlagenmodus.
            // Mit "--settings" zusätzlich das Einstellungsfenster fotografieren.
            MainForm.Neutral = true;
            int di = Array.IndexOf(args, "--discord");
            // The check di > 0 ignores the flag at index 0, and the bounds check needs a value
            // after it: "--screenshot out.png --discord abc" sets "abc".
            if (di > 0 && di + 1 < args.Length) MainForm.DemoDiscord = args[di + 1];
            // The far negative location lets the window be drawn without it showing on screen.
            var f = new MainForm { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
            var t = new System.Windows.Forms.Timer { Interval = 4000 };
            t.Tick += (_, _) => {
                t.Stop();
                using var bmp = new Bitmap(f.Width, f.Height);
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(args[1]);
                if (args.Contains("--settings"))
                {
                    var dlg = f.SettingsWindow();
                    dlg.StartPosition = FormStartPosition.Manual;
                    dlg.Location = new Point(-4000, -4000);
                    dlg.Show();
                    using var bmp2 = new Bitmap(dlg.Width, dlg.Height);
                    dlg.DrawToBitmap(bmp2, new Rectangle(0, 0, dlg.Width, dlg.Height));
                    // For args[1] "shots/main.png" this writes "shots/main-einstellungen.png"
                    // beside it.
                    bmp2.Save(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1]))!,
                        Path.GetFileNameWithoutExtension(args[1]) + "-einstellungen.png"));
                    dlg.Close();
                }
                f.Close();
            };
            // The 4 s wait begins only once the form is shown, giving it time to lay out before
            // DrawToBitmap; closing the form ends Application.Run.
            f.Shown += (_, _) => t.Start();
            Application.Run(f);
            return 0;
        }
        Application.Run(new MainForm());
        return 0;
    }
}

sealed class SyncProgress : IProgress<InstallProgress>
{
    Action<InstallProgress> _on;
    public SyncProgress(Action<InstallProgress> on) { _on = on; }
    /// <summary>
    /// Calls the callback directly on the reporting thread. Progress&lt;T&gt; would post it through
    /// the captured SynchronizationContext.
    /// </summary>
    public void Report(InstallProgress value) => _on(value);
}
