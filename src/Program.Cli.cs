/*
 * Runs the launcher's actions from the command line: options come from the arguments, with
 * config.json values as the fallback, and they set up one Installer and one AccountClient. The
 * first argument picks the command. Commands that install fetch the release index and then the
 * newest manifest through the local Latest helper. Exit codes are 0 for done, 1 for failed or
 * paused (through Report), and 2 for an unknown command. An OperationCanceledException, which
 * Download throws once the --max-bytes cap is reached, is reported as a pause rather than as an
 * error.
 */
namespace Zalrato.Launcher;

static partial class Program
{
    const string Usage = """
        ObdeTo.exe --cli <Befehl> [Optionen]
          status | install | repair | move <Ordner>
              --dir D  --base URL  --temp D  --limit KB/s  --unsigned  --max-bytes N
              --fail-after N  --crash-after N  --free N  --retries N  --retry-delay ms
          login <E-Mail> <Passwort> [<neues Passwort>] | login-browser [--url-file F] [--timeout S]
          logout | notices | play [--server host:port] [--name N]
        """;

    /// <summary>Dieselben Klassen wie im Fenster, von der Kommandozeile: 0 = erledigt.</summary>
    static async Task<int> Cli(string[] args)
    {
        // Finds the first occurrence of the option and returns the argument after it. The index
        // must be above 0, so the command word itself never counts as an option. A flag that is
        // the last argument gives null. Example: "install --dir D:\G" gives "D:\G" for "--dir".
        string? Opt(string name) => Array.IndexOf(args, name) is var i and > 0 && i + 1 < args.Length ? args[i + 1] : null;
        // long.Parse runs here, before the try block below. So a value that is not a whole number
        // ends Cli with a FormatException rather than going through Report.
        long? Num(string name) => Opt(name) is { } v ? long.Parse(v) : null;

        var cfg = LauncherConfig.Load();
        // --limit is in KB/s: "--limit 500" gives 512000 bytes per second. 0 (the config default)
        // means no throttling, because DownloadOnce waits only when MaxBytesPerSecond is above 0.
        // MaxBytes defaults to long.MaxValue, so the per-run cap is never reached. The fail/crash
        // counters get -1 when their option is absent.
        var inst = new Installer(Opt("--base") ?? cfg.BaseUrl, Opt("--dir") ?? cfg.InstallDir)
        {
            TempOverride = Opt("--temp") ?? cfg.TempDir,
            MaxBytesPerSecond = (Num("--limit") ?? cfg.BandwidthKBps) * 1024L,
            AllowUnsigned = args.Contains("--unsigned"),
            MaxBytes = Num("--max-bytes") ?? long.MaxValue,
            FailActivationAfter = (int)(Num("--fail-after") ?? -1),
            CrashActivationAfter = (int)(Num("--crash-after") ?? -1),
            FreeBytesOverride = Num("--free"),
        };
        // Set only when given, so the Installer's own retry defaults stay in place otherwise.
        if (Num("--retries") is { } r) inst.Retries = (int)r;
        if (Num("--retry-delay") is { } rd) inst.RetryDelayMs = (int)rd;
        var account = new AccountClient(cfg.AccountSiteOverride);
        // Each progress report is printed as one console line, with the newlines from Describe
        // replaced by " · ".
        var progress = new SyncProgress(p => Console.WriteLine(MainForm.Describe(p).Replace("\n", " · ")));

        // Shared by status, install and repair. It notes when the index came from the last fetched
        // copy, or the manifest from the cache.
        async Task<Manifest> Latest()
        {
            var (idx, offline) = await inst.FetchIndexAsync();
            if (offline) Console.WriteLine("Offline – zuletzt abgerufener Stand");
            var m = await inst.FetchManifestAsync(idx.Latest);
            if (inst.ManifestCached) Console.WriteLine("Manifest aus dem Zwischenspeicher");
            return m;
        }

        try
        {
            // With no arguments, FirstOrDefault gives null and the default case prints the usage.
            // "move" without a folder, or "login" with fewer than two further arguments, also
            // falls through to the default case because its when guard fails.
            switch (args.FirstOrDefault())
            {
                case "status":
                {
                    var m = await Latest();
                    var st = inst.LoadState();
                    Console.WriteLine($"Verfügbar: {m.Version} ({m.Build})");
                    Console.WriteLine("Installiert: " + (st.Version.Length > 0 ? $"{st.Version} ({st.Build})" : "nicht installiert")
                        + (st.Pending != null ? $" · begonnen: {st.Pending}" : "") + " · " + inst.Dir);
                    var need = inst.Plan(m);
                    Console.WriteLine($"Noch zu laden: {need.Count} Datei(en), {need.Sum(f => f.Size)} Byte");
                    // Only reports a shortfall of space; status still returns 0.
                    long space = inst.SpaceNeeded(m, need), free = inst.FreeBytes();
                    Console.WriteLine($"Platz: benötigt {space} Byte, frei {free} Byte" + (space > free ? " – zu wenig Platz" : ""));
                    return 0;
                }
                case "install":
                {
                    var m = await Latest();
                    try
                    {
                        await inst.InstallAsync(m, progress);
                        Console.WriteLine("Version " + m.Version + " installiert.");
                    }
                    finally
                    {
                        // Runs even when InstallAsync throws, including on a pause. The statistics
                        // are printed first, and then the outer catch reports the exception.
                        Console.WriteLine($"Geladen: {inst.LastBytes} Byte · {inst.LastRate / 1e6:0.0} MB/s · Wiederholungen: {inst.RetryCount}");
                    }
                    return 0;
                }
                case "repair":
                {
                    int n = await inst.RepairAsync(await Latest(), progress);
                    Console.WriteLine(n == 0 ? "Alle Dateien in Ordnung." : $"{n} Datei(en) repariert.");
                    return 0;
                }
                case "move" when args.Length > 1:
                {
                    int n = inst.MoveTo(args[1], progress);
                    // The new folder is saved to the config only after MoveTo returns. If MoveTo
                    // throws, config.json keeps the old folder.
                    cfg.InstallDir = inst.Dir; cfg.Save();
                    Console.WriteLine($"{n} Dateien verschoben und geprüft · {inst.Dir}");
                    return 0;
                }
                case "login" when args.Length > 2:
                {
                    var error = await account.SignInAsync(args[1], args[2], args.Length > 3 ? args[3] : null);
                    // Replaces the ChangeFirst answer with a hint to repeat the login with the new
                    // password as a third argument.
                    if (error == AccountClient.ChangeFirst)
                        error = "Bitte ein eigenes Passwort festlegen: login <E-Mail> <Passwort> <neues Passwort>";
                    return Report(error, "Angemeldet als " + account.Name);
                }
                case "login-browser":
                {
                    account.UrlFile = Opt("--url-file");
                    // The URL file is set on the client before sign-in starts; the timeout
                    // defaults to 300 seconds.
                    var error = await account.SignInBrowserAsync(timeoutSeconds: (int)(Num("--timeout") ?? 300));
                    return Report(error, "Angemeldet als " + account.Name);
                }
                case "logout":
                    await account.SignOutAsync();
                    Console.WriteLine("Abgemeldet");
                    return 0;
                case "notices":
                {
                    var list = await account.NoticesAsync();
                    // null means the notices could not be fetched (exit 1). An empty list is a
                    // success with a note.
                    if (list == null) return Report("Aushänge gerade nicht abrufbar", "");
                    foreach (var n in list)
                        Console.WriteLine((n.Pinned ? "📌 " : "") + n.Title + " – " + n.Text.Replace("\n", "  ·  "));
                    if (list.Count == 0) Console.WriteLine("Zurzeit keine Aushänge");
                    return 0;
                }
                case "play":
                {
                    var st = inst.LoadState();
                    // Playing requires an installed version and no unfinished install recorded in
                    // Pending.
                    if (st.Version.Length == 0 || st.Pending != null)
                        return Report("Nicht spielbereit – zuerst installieren oder fortsetzen.", "");
                    string? ticket = null;
                    // With AllowGuest, sign-in and the ticket are skipped. The ticket stays null,
                    // so no --ticket arguments are passed.
                    if (!cfg.AllowGuest)
                    {
                        if (!account.SignedIn) return Report("Bitte zuerst anmelden – zum Spielen brauchst du ein Konto.", "");
                        (ticket, var hint) = await account.TicketAsync();
                        if (ticket == null) return Report(hint ?? "Kein Beitrittszeichen erhalten.", "");
                    }
                    try { await inst.FetchIndexAsync(); } catch { /* Vorlage für die Manifestadresse fehlt dann */ }
                    // Uses the manifest of the installed version, not the newest one, so the
                    // launch data matches the files on disk.
                    var m = await inst.FetchManifestAsync(st.Version);
                    // Order of precedence: --server, then a non-empty configured server, then the
                    // manifest's server. An empty string in the config counts as unset.
                    var server = Opt("--server") ?? (cfg.Server is { Length: > 0 } cs ? cs : m.Server);
                    var game = inst.Launch(m, server, Opt("--name") ?? "", ticket != null ? ["--ticket", ticket] : []);
                    Console.WriteLine($"Spiel gestartet (PID {game.Id}) · {server}");
                    return 0;
                }
                default:
                    Console.Error.WriteLine("Unbekannter Befehl: " + string.Join(" ", args));
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (OperationCanceledException)
        {
            // Must come before the general catch, which would otherwise take it.
            // TaskCanceledException derives from OperationCanceledException, so a cancelled task
            // is also reported as a pause.
            return Report("Pausiert – mit „install“ geht es an derselben Stelle weiter.", "");
        }
        catch (Exception ex) { return Report("Fehler: " + ex.Message, ""); }
    }

    /// <summary>null = Erfolg: dann ok ausgeben, sonst die Meldung.</summary>
    static int Report(string? error, string ok)
    {
        // A null error prints ok to standard output and gives 0. Any message goes to standard
        // error and gives 1. Callers pass "" as ok when only a failure can occur.
        if (error == null) { Console.WriteLine(ok); return 0; }
        Console.Error.WriteLine(error);
        return 1;
    }
}
