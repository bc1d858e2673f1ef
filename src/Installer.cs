/*
 * Keeps a game client installed from a signed web release, and also moves it, starts it and
 * updates the launcher itself. FetchIndexAsync reads releases.json and must run before
 * FetchManifestAsync, because the manifest URL template comes from the stored index.
 * FetchManifestAsync must run before InstallAsync, because relative pack URLs resolve against the
 * manifest's folder. InstallAsync plans what is missing, downloads single files and ZIP packs into
 * a staging folder, then Activate swaps them into the game folder under a journal so that a
 * failure or crash can be rolled back. Three JSON files hold the shared state: installed.json
 * (path-to-hash map, version, pending version), staged.json (files staged per version) and
 * activate.json (the journal).
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Zalrato.Launcher;

/// <summary>Installiert, prüft, repariert und startet den Game-Client.</summary>
public sealed partial class Installer
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and with Never even null
    /// values such as a cleared Pending are written out explicitly.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Shared by every download in the class, including the .sig requests.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Set by FetchIndexAsync; FetchManifestAsync reads its manifest URL template.
    /// </summary>
    private ReleaseIndex? _index;
    /// <summary>
    /// Folder URL of the last manifest fetched, ending in '/'; packs resolve against it, or against
    /// BaseUrl when no manifest has been fetched.
    /// </summary>
    private string? _manifestBase;

    /// <summary>Reserve in Byte bei der Platzprüfung.</summary>
    private const long Slack = 209715200L;

    /// <summary>
    /// Always ends with '/', so names like "releases.json" can be appended directly.
    /// </summary>
    public string BaseUrl { get; }
    /// <summary>
    /// Changes only in MoveTo; every derived path (state, staging, backup) follows it.
    /// </summary>
    public string Dir { get; private set; }
    /// <summary>Obergrenze in Byte, standardmäßig unbegrenzt.</summary>
    public long MaxBytes { get; set; } = long.MaxValue;
    /// <summary>Versuche je Datei bei Netzfehler.</summary>
    public int Retries { get; set; } = 3;
    public int RetryDelayMs { get; set; } = 2000;

    /// <summary>Interner Test: nach N Dateien schlägt die Aktivierung fehl.</summary>
    public int FailActivationAfter { get; set; } = -1;
    /// <summary>Interner Test: Prozess ohne Wiederherstellung beenden.</summary>
    public int CrashActivationAfter { get; set; } = -1;

    public Installer(string baseUrl, string dir, HttpClient? http = null)
    {
        BaseUrl = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
        Dir = Path.GetFullPath(dir);
        // A caller-supplied client keeps its own timeout; only the client created here gets the
        // 30-minute limit.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        // A User-Agent already set on an injected client is kept.
        if (_http.DefaultRequestHeaders.UserAgent.Count == 0)
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "ObdeTo/" + LauncherVersion);
    }

    // -------------------------------------------------------- Release-Schlüssel

    // ECDSA P-256 über BouncyCastle: Mono kennt kein ECDsa, net48 kein ImportFromPem.
    private static readonly Lazy<AsymmetricKeyParameter?> ReleaseKey = new(() =>
    {
        // The key is read once from an embedded resource; without it the result is null and
        // FetchSigned refuses every file unless AllowUnsigned is set.
        using var s = typeof(Installer).Assembly.GetManifestResourceStream("release-public.pem");
        if (s == null) return null;
        // The cast assumes the PEM holds a public key object, not a certificate or a private key
        // pair.
        return (AsymmetricKeyParameter)new PemReader(new StreamReader(s)).ReadObject();
    });

    /// <summary>Entwicklerweg: Signaturprüfung aus.</summary>
    public bool AllowUnsigned { get; set; }

    /// <summary>Lädt die Datei UND ihre .sig und prüft beides.</summary>
    private async Task<byte[]> FetchSigned(string url, CancellationToken ct)
    {
        // The payload is fetched first; in unsigned mode no .sig request is made at all.
        byte[] data = await _http.GetByteArrayAsync(url, ct);
        if (AllowUnsigned) return data;

        // The key is only needed when signatures are checked, so a launcher without the resource
        // still works in unsigned mode.
        var key = ReleaseKey.Value
            ?? throw new SignatureException("Launcher ohne eingebauten Schlüssel");
        string sigText;
        using (var resp = await _http.GetAsync(url + ".sig", ct))
        {
            // Only a 404 counts as a missing signature; other error statuses surface as
            // HttpRequestException, which the callers may treat as being offline.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                throw new SignatureException("Signatur fehlt: " + Path.GetFileName(new Uri(url).AbsolutePath));
            sigText = await resp.EnsureSuccessStatusCode().Content.ReadAsStringAsync(ct);
        }
        byte[] sig;
        // Trim drops a trailing newline from the signature file before Base64 decoding.
        try { sig = Convert.FromBase64String(sigText.Trim()); }
        catch (FormatException) { throw new SignatureException("Signatur unlesbar"); }
        // The signature covers the exact downloaded bytes, which are ECDSA over SHA-256 with r||s
        // as .NET's SignData writes it (PLAIN-ECDSA), so the check runs before any decoding.
        var verifier = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        // false selects verification rather than signing.
        verifier.Init(false, key);
        verifier.BlockUpdate(data, 0, data.Length);
        if (!verifier.VerifySignature(sig))
            throw new SignatureException("Signatur ungültig: " + Path.GetFileName(new Uri(url).AbsolutePath)
                + " – die Datei stammt nicht vom Solvono-Release");
        return data;
    }

    // --------------------------------------------------------------- Zustand

    private string StatePath => Path.Combine(Dir, "installed.json");

    /// <summary>
    /// Cached index and manifests live under LauncherConfig.Folder, not in the game folder, so they
    /// are not tied to Dir.
    /// </summary>
    private static string CachePath(string name) =>
        Path.Combine(LauncherConfig.Folder, "cache", name);

    /// <summary>
    /// Any failure (file missing, unreadable or malformed) yields an empty state, so a quick Plan
    /// then treats every file as needed.
    /// </summary>
    public InstallState LoadState()
    {
        try
        {
            var s = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(StatePath), Json);
            // JSON "null" deserializes to null and is also replaced by an empty state.
            return s ?? new InstallState();
        }
        catch { return new InstallState(); }
    }

    /// <summary>
    /// Writing to .tmp and then renaming means a crash mid-write leaves the previous installed.json
    /// intact.
    /// </summary>
    private void SaveState(InstallState s)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(StatePath + ".tmp", JsonSerializer.Serialize(s, Json));
        File.Move(StatePath + ".tmp", StatePath, overwrite: true);
    }

    // ----------------------------------------------------------- Index/Manifest

    /// <summary>
    /// Liest releases.json. Ist das Netz weg, der letzte Stand aus dem Cache –
    /// dann kann das Spiel trotzdem geprüft und gestartet werden.
    /// </summary>
    /// <returns>(Index, ausOffline)</returns>
    public async Task<(ReleaseIndex idx, bool offline)> FetchIndexAsync(CancellationToken ct = default)
    {
        // On success the index comes from the network; on most failures it comes from the cached
        // copy, provided one exists.
        try
        {
            string json = Encoding.UTF8.GetString(await FetchSigned(BaseUrl + "releases.json", ct));
            var idx = JsonSerializer.Deserialize<ReleaseIndex>(json, Json)
                ?? throw new InvalidDataException("releases.json leer");
            // The cache is only written after FetchSigned and deserialization succeed, so it holds
            // text that already passed that path.
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath("releases.json"))!);
            File.WriteAllText(CachePath("releases.json"), json);
            _index = idx;
            return (idx, false);
        }
        catch (Exception ex) when (!(ex is SignatureException) && !ct.IsCancellationRequested
                                   && File.Exists(CachePath("releases.json")))
        {
            // The cached text is not checked against a signature again here.
            _index = JsonSerializer.Deserialize<ReleaseIndex>(
                File.ReadAllText(CachePath("releases.json")), Json);
            return (_index!, true);
        }
    }

    /// <summary>Ist das Manifest nicht aus dem Netz gekommen? Nur lesbar.</summary>
    public bool ManifestCached { get; private set; }

    /// <summary>
    /// Example: template "m/{version}.json" with version "1.2" gives BaseUrl + "m/1.2.json"; with
    /// no template the URL is BaseUrl + "1.2/manifest.json". An absolute template is used as it is.
    /// </summary>
    public async Task<Manifest> FetchManifestAsync(string version, CancellationToken ct = default)
    {
        string url = _index?.Sources?.Manifest is { Length: > 0 } t
            ? Absolute(t.Replace("{version}", version), BaseUrl)
            : BaseUrl + version + "/manifest.json";
        // One cache file per version, so switching versions offline only works for versions seen
        // before.
        string cache = CachePath("manifest-" + version + ".json");
        string json;
        try
        {
            json = Encoding.UTF8.GetString(await FetchSigned(url, ct));
            Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
            File.WriteAllText(cache, json);
            // Reflects only the most recent call.
            ManifestCached = false;
        }
        // Kein Netz (HTTP-Fehler oder Zeitüberschreitung) → letzter Stand.
        catch (Exception ex) when (
            (ex is HttpRequestException || ex is TaskCanceledException)
            && !ct.IsCancellationRequested && File.Exists(cache))
        {
            json = File.ReadAllText(cache);
            ManifestCached = true;
        }
        var m = JsonSerializer.Deserialize<Manifest>(json, Json)
            ?? throw new InvalidDataException("Manifest leer");
        // Werte aus dem Netz: nichts mit .. oder führendem / darf ins Dateiziel.
        foreach (var f in m.Files)
            if (f.Path.Contains("..") || Path.IsPathRooted(f.Path))
                throw new InvalidDataException("Unzulässiger Pfad im Manifest: " + f.Path);

        // Jede Datei, die auf ein Paket zeigt, muss das Manifest auch führen.
        var names = (m.Packs ?? []).Select(p => p.Name).ToHashSet();
        // Every file's Pack must name a pack in Packs; a file with a null Pack is downloaded on
        // its own.
        foreach (var f in m.Files)
            if (f.Pack != null && !names.Contains(f.Pack))
                throw new InvalidDataException(
                    $"Manifest nennt unbekanntes Paket {f.Pack} für {f.Path}");

        _manifestBase = url[..(url.LastIndexOf('/') + 1)];
        return m;
    }

    private static string Absolute(string url, string baseUrl) =>
        url.Contains("://") ? url : baseUrl + url.TrimStart('/');

    // ------------------------------------------------------------ Prüfung

    /// <summary>
    /// Was fehlt? Rein lokal, liest kein Netzzeichen.
    /// Schnell: Manifest-Stand steht, Größe stimmt.
    /// Gründlich: jede Datei wird frisch mit SHA-256 gelesen.
    /// </summary>
    public List<FileEntry> Plan(Manifest m, bool fullVerify = false, IProgress<InstallProgress>? progress = null)
    {
        // Quick mode depends on installed.json: a file counts as present only if its recorded hash
        // equals the manifest hash.
        var st = LoadState();
        var need = new List<FileEntry>();
        // The total of all manifest sizes is only used for progress in full mode.
        long totalBytes = m.Files.Sum(f => f.Size), doneBytes = 0;
        var clock = Stopwatch.StartNew();

        foreach (var f in m.Files)
        {
            string abs = Target(f.Path);
            var fi = new FileInfo(abs);
            // The size test comes first, so a missing or wrongly sized file is never hashed.
            bool ok = fi.Exists && fi.Length == f.Size && (fullVerify
                ? Sha256(abs) == f.Hash
                // Der Zustand wird erst geschrieben, wenn jede Datei ersetzt ist – das
                // schützt auch gegen gleich große Dateien mit anderem Inhalt.
                : st.Files.GetValueOrDefault(f.Path) == f.Hash);
            if (!ok) need.Add(f);
            // Bytes count as checked even for files that turned out to be missing, so progress
            // always ends at the total.
            doneBytes += f.Size;
            // Progress is only reported in full mode; Math.Max keeps the rate finite right after
            // the start.
            if (fullVerify)
                progress?.Report(new InstallProgress(doneBytes, totalBytes, f.Path,
                    doneBytes / Math.Max(0.001, clock.Elapsed.TotalSeconds), "Prüfen"));
        }
        return need;
    }

    // ------------------------------------------------------- Arbeitsordner

    private string Target(string rel) =>
        Path.Combine(Dir, rel.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Eigener Ort für Downloads, sonst im Spielordner.</summary>
    public string? TempOverride { get; set; }

    /// <summary>
    /// TempOverride only moves part files and pack ZIPs. Staging and backups stay under Dir, so the
    /// moves during activation stay on the game folder's drive.
    /// </summary>
    public string TempRoot => TempOverride is { Length: > 0 }
        ? Path.GetFullPath(TempOverride)
        : Path.Combine(Dir, ".download");

    /// <summary>
    /// Example: "data/a.bin" becomes TempRoot/files/data/a.bin.part.
    /// </summary>
    private string Part(string rel) =>
        Path.Combine(TempRoot, "files", rel.Replace('/', Path.DirectorySeparatorChar) + ".part");

    private string PackZip(string name) => Path.Combine(TempRoot, "packs", name + ".zip");

    /// <summary>
    /// Always inside Dir, even when TempRoot points elsewhere.
    /// </summary>
    private string WorkDir => Path.Combine(Dir, ".download");
    private string StageDir => Path.Combine(WorkDir, "stage");
    private string Staged(string rel) =>
        Path.Combine(StageDir, rel.Replace('/', Path.DirectorySeparatorChar));
    private string Backup(string rel) =>
        Path.Combine(WorkDir, "backup", rel.Replace('/', Path.DirectorySeparatorChar));
    private string JournalPath => Path.Combine(WorkDir, "activate.json");
    private string StagedPath => Path.Combine(StageDir, "staged.json");

    /// <summary>
    /// Uses the same write-then-rename pattern as SaveState.
    /// </summary>
    private static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>Bereitgelegte Dateien/Pakete je Programmversion merken.</summary>
    private StagedSet LoadStaged(string version, bool discard)
    {
        // Staging records only carry over for the same version; for any other version, or on an
        // unreadable file, an empty set is returned.
        try
        {
            var s = JsonSerializer.Deserialize<StagedSet>(File.ReadAllText(StagedPath), Json);
            if (s != null && s.Version == version) return s;
        }
        catch { }
        // With discard, staged files of another version are deleted. SpaceParts passes false
        // because it only estimates and must not delete anything.
        if (discard)
            try { if (Directory.Exists(StageDir)) Directory.Delete(StageDir, true); }
            catch { }
        return new StagedSet { Version = version };
    }

    private bool IsStaged(StagedSet s, FileEntry f)
    {
        // The recorded hash must match the manifest; the staged file itself is only checked for
        // existence and size, not rehashed.
        if (!s.Files.TryGetValue(f.Path, out var h) || h != f.Hash) return false;
        var fi = new FileInfo(Staged(f.Path));
        return fi.Exists && fi.Length == f.Size;
    }

    // ------------------------------------------------------- Läuft gerade?

    /// <summary>
    /// Liegt das Spiel noch offen, dürfen keine Spieldateien übernommen werden.
    /// Wir prüfen, ob wir die fremde Datei schreibend öffnen können.
    /// </summary>
    public bool GameRunning(string? exe = null)
    {
        // primär die Exe aus der aktuellen Programmversion, sonst alle *.exe
        var names = exe != null ? new[] { Target(exe) }
            : Directory.Exists(Dir) ? Directory.GetFiles(Dir, "*.exe") : [];
        // With an exe given, only that file is probed; otherwise every *.exe at the top of Dir. A
        // missing Dir gives an empty list and the result false.
        foreach (var n in names)
        {
            if (!File.Exists(n)) continue;
            try
            {
                // FileMode.Open does not truncate, and the stream is disposed straight away, so
                // the probe writes nothing.
                using var _ = new FileStream(n, FileMode.Open, FileAccess.Write, FileShare.Read);
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { }
        }
        return false;
    }

    // ------------------------------------------------------ Platz & Tempo

    /// <summary>Nur für Tests: so viel Platz tut es gerade.</summary>
    public long? FreeBytesOverride { get; set; }

    /// <summary>Höchstens so viele Byte je Sekunde laden; 0 = ungedrosselt.</summary>
    public long MaxBytesPerSecond { get; set; }

    public long FreeBytes(string? path = null)
    {
        // The test override takes precedence over the real drive.
        if (FreeBytesOverride is long o) return o;
        try
        {
            // If free space cannot be read, the result is long.MaxValue, so the space check
            // passes.
            return new DriveInfo(Root(path ?? Dir)).AvailableFreeSpace;
        }
        catch { return long.MaxValue; }
    }

    /// <summary>
    /// Example: "C:\Games\x" gives "C:\"; on Unix-like systems the root is "/".
    /// </summary>
    private static string Root(string p) => Path.GetPathRoot(Path.GetFullPath(p)) ?? p;

    private static bool SameDrive(string a, string b) =>
        string.Equals(Root(a), Root(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Benötigter Platz samt Reserve.</summary>
    public long SpaceNeeded(Manifest m, List<FileEntry>? need = null)
    {
        var (stage, work) = SpaceParts(m, need);
        return stage + work + Slack;
    }

    /// <summary>
    /// stage is bytes that will land in StageDir under Dir; work is bytes still to download into
    /// TempRoot. Files already staged for this version are excluded.
    /// </summary>
    private (long stage, long work) SpaceParts(Manifest m, List<FileEntry>? need)
    {
        // Without a given list, a quick Plan decides what is needed.
        need ??= Plan(m);
        var staged = LoadStaged(m.Version, false);
        need = need.Where(f => !IsStaged(staged, f)).ToList();
        long stage = 0, work = 0;

        var packed = need.Where(f => f.Pack != null).ToList();
        foreach (var p in (m.Packs ?? []).Where(p => packed.Any(f => f.Pack == p.Name)))
        {
            // fertige ZIPs und angefangene Teile zählen nur einmal.
            var n = PackZip(p.Name);
            // A finished ZIP needs no more download; a partial one counts by its current length,
            // capped at the pack size. Example: a 100,000,000-byte pack with a 40,000,000-byte
            // part adds 60,000,000 to work.
            long have = File.Exists(n) ? p.Size
                : File.Exists(n + ".part") ? Math.Min(p.Size, new FileInfo(n + ".part").Length) : 0;
            work += p.Size - have;
        }
        // Extracted files always take new space in StageDir, whatever the drive.
        stage += packed.Sum(f => f.Size);

        bool same = SameDrive(TempRoot, Dir);
        foreach (var f in need.Where(f => f.Pack == null))
        {
            work += f.Size - (File.Exists(Part(f.Path))
                ? Math.Min(f.Size, new FileInfo(Part(f.Path)).Length) : 0);
            // On the same drive, moving a part file into StageDir is a rename, so it costs no
            // extra space.
            if (!same) stage += f.Size;   // auf demselben Laufwerk wird nur verschoben
        }
        return (stage, work);
    }

    /// <summary>Prüft Temp- und Programmplatz getrennt.</summary>
    private void CheckSpace(Manifest m, List<FileEntry> need)
    {
        var (stage, work) = SpaceParts(m, need);

        // On one drive both amounts share the same free space. Example: stage 500,000,000 plus
        // work 300,000,000 plus Slack 209,715,200 needs 1,009,715,200 bytes free.
        if (SameDrive(TempRoot, Dir))
        {
            long need1 = stage + work + Slack;
            long free1 = FreeBytes(Dir);
            if (need1 > free1)
                throw new NotEnoughSpaceException(need1, free1, Root(Dir));
        }
        else
        {
            // On separate drives each one gets its own reserve.
            long freeDir = FreeBytes(Dir), freeTmp = FreeBytes(TempRoot);
            if (stage + Slack > freeDir)
                throw new NotEnoughSpaceException(stage + Slack, freeDir, Root(Dir));
            if (work + Slack > freeTmp)
                throw new NotEnoughSpaceException(work + Slack, freeTmp, Root(TempRoot));
        }
    }

    public int RetryCount { get; private set; }

    /// <summary>Bytes/s der gerade laufenden Sitzung – auch nach Abbruch noch lesbar</summary>
    public double LastRate => _session / Math.Max(0.001, _clock.Elapsed.TotalSeconds);

    /// <summary>Nur die Bytes dieser Sitzung, auch nach Abbruch lesbar</summary>
    public long LastBytes => _session;
    /// <summary>
    /// _clock and _session are reset at the start of every InstallAsync and are read by LastRate
    /// and LastBytes.
    /// </summary>
    private readonly Stopwatch _clock = new();
    private long _session;

    // ------------------------------------------------------- Installieren

    public async Task InstallAsync(Manifest m, IProgress<InstallProgress>? progress = null,
        CancellationToken ct = default, bool fullVerify = false)
    {
        // Recovery runs before planning, so a journal left by an interrupted activation is rolled
        // back first and Plan sees the restored files.
        Directory.CreateDirectory(Dir);
        RecoverActivation();

        // 1) Prüfung: nur was fehlt
        var st = LoadState();
        var need = Plan(m, fullVerify, progress);

        // An open game only blocks when something has to be replaced; an up-to-date install
        // proceeds even while the game is running.
        if (need.Count > 0 && GameRunning(m.Launch.Exe))
            throw new GameRunningException();
        // With nothing needed, the code still goes on to Activate, which removes obsolete files
        // and records the version.
        if (need.Count > 0)
            CheckSpace(m, need);

        // Pending is saved before any download and is only cleared by a successful Activate;
        // MoveTo refuses to run while it is set.
        st.Pending = m.Version;
        SaveState(st);

        // 2) alles in den Stage-Ordner, Download/Auspacken/Prüfen
        var staged = LoadStaged(m.Version, true);
        var needs = need.Where(f => !IsStaged(staged, f)).ToList();
        var packed = needs.Where(f => f.Pack != null).ToList();
        var single = needs.Where(f => f.Pack == null).ToList();
        // Only packs containing at least one needed file are downloaded.
        var usedPacks = (m.Packs ?? []).Where(p => packed.Any(f => f.Pack == p.Name)).ToList();

        // Extracted file sizes are not added, because extraction is not a download; only whole
        // packs and single files count.
        long total = single.Sum(f => f.Size) + usedPacks.Sum(p => p.Size);
        long done = 0;
        _session = 0;
        _clock.Restart();
        double Rate() => _session / Math.Max(0.001, _clock.Elapsed.TotalSeconds);

        // Pakete erst laden, dann die benötigten Dateien auspacken.
        foreach (var p in usedPacks)
        {
            ct.ThrowIfCancellationRequested();
            string zip = PackZip(p.Name), zipPart = zip + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
            // A final .zip only exists after it passed the hash check, so it is reused without
            // checking again.
            if (!File.Exists(zip))
            {
                // Bytes already in the part file count as done, so progress resumes where it
                // stopped.
                long have = File.Exists(zipPart) ? Math.Min(new FileInfo(zipPart).Length, p.Size) : 0;
                done += have;
                await Download(Absolute(p.Url, _manifestBase ?? BaseUrl), zipPart, p.Size,
                    n => { done += n; progress?.Report(new InstallProgress(done, total, p.Name, Rate(), "Laden")); }, ct);
                progress?.Report(new InstallProgress(done, total, p.Name, Rate(), "Prüfen"));
                // On a mismatch the part is deleted, so the next attempt downloads the pack from
                // the beginning.
                if (Sha256(zipPart) != p.Hash)
                {
                    File.Delete(zipPart);
                    throw new InvalidDataException("Prüfsumme falsch: Paket " + p.Name + " (verworfen, bitte fortsetzen)");
                }
                File.Move(zipPart, zip, true);
            }
            else
                done += p.Size;

            using (var arc = ZipFile.OpenRead(zip))
            {
                // Backslashes in entry names become '/' to match manifest paths; a ZIP holding two
                // entries with the same normalized name makes ToDictionary throw.
                var byName = arc.Entries.ToDictionary(e => e.FullName.Replace('\\', '/'), e => e);
                foreach (var f in packed.Where(f => f.Pack == p.Name))
                {
                    ct.ThrowIfCancellationRequested();
                    if (!byName.TryGetValue(f.Path, out var e))
                        throw new InvalidDataException($"Paket {p.Name} enthält {f.Path} nicht");
                    string stage = Staged(f.Path), part = stage + ".part";
                    Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
                    progress?.Report(new InstallProgress(done, total, f.Path, Rate(), "Auspacken"));
                    // Extraction goes to a .part file and is renamed only after size and hash
                    // match, so a staged file always matched the manifest when it was staged.
                    e.ExtractToFile(part, overwrite: true);
                    if (new FileInfo(part).Length != f.Size || Sha256(part) != f.Hash)
                    {
                        File.Delete(part);
                        throw new InvalidDataException("Prüfsumme falsch: " + f.Path + " aus Paket " + p.Name);
                    }
                    File.Move(part, stage, true);
                    staged.Files[f.Path] = f.Hash;
                }
            }
            // staged.json is saved before the ZIP is deleted, so if the process stops earlier the
            // pack is still there and its files can be extracted again.
            WriteJson(StagedPath, staged);
            File.Delete(zip);
        }

        foreach (var f in single)
        {
            ct.ThrowIfCancellationRequested();
            string part = Part(f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(part)!);
            long have = File.Exists(part) ? Math.Min(new FileInfo(part).Length, f.Size) : 0;
            // A zero-size file gets an empty part file here, so hashing and moving it below have a
            // file to work on.
            if (f.Size == 0 && !File.Exists(part)) File.WriteAllBytes(part, []);
            done += have;
            // Single files always come from BaseUrl/version/, not from the manifest's folder.
            // Escaping turns "data/my file.bin" into "data%2Fmy%20file.bin", and restoring %2F
            // gives "data/my%20file.bin".
            await Download(BaseUrl + m.Version + "/" + Uri.EscapeDataString(f.Path).Replace("%2F", "/"), part, f.Size,
                n => { done += n; progress?.Report(new InstallProgress(done, total, f.Path, Rate(), "Laden")); }, ct);

            if (Sha256(part) != f.Hash)
                // Falsche Datei wegwerfen, damit sie nicht bei jedem weiteren Versuch
                // vorgetäuscht vollständig ist – die richtige lässt sich fortsetzen.
                { File.Delete(part); throw new InvalidDataException("Prüfsumme falsch: " + f.Path + " (Datei verworfen, bitte fortsetzen)"); }
            string stage = Staged(f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
            // staged.json is saved after every single file, so each finished download survives a
            // cancellation.
            File.Move(part, stage, true);
            staged.Files[f.Path] = f.Hash;
            WriteJson(StagedPath, staged);
        }

        // Abbruch noch vor dem Übernehmen in den Spielordner.
        ct.ThrowIfCancellationRequested();

        // The full need list is passed, including files staged in earlier runs, since all of them
        // still have to be moved into the game folder.
        Activate(m, need, st, progress);
    }

    /// <summary>
    /// Schreibt prüfend in das Spiel: erst alte Dateien in die Sicherung, dann neue
    /// aus dem Stage-Ordner. Ein Protokoll erlaubt das Zurücksetzen, auch
    /// nach einem Absturz (<see cref="RecoverActivation"/>).
    /// </summary>
    private void Activate(Manifest m, List<FileEntry> need, InstallState st, IProgress<InstallProgress>? progress)
    {
        // Noch ein letzter Stopp: was ersetzt wird, darf nicht geöffnet sein
        if (need.Count > 0 && GameRunning(m.Launch.Exe))
            throw new GameRunningException();

        // Journal.Remove lists paths recorded as installed that the new manifest no longer
        // contains.
        var keep = m.Files.Select(f => f.Path).ToHashSet();
        var journal = new ActivationJournal
        {
            Version = m.Version,
            Files = need.Select(f => f.Path).ToList(),
            Remove = st.Files.Keys.Where(k => !keep.Contains(k)).ToList(),
        };
        // The journal is written before anything in the game folder is touched; its presence is
        // what RecoverActivation acts on.
        WriteJson(JournalPath, journal);

        // Math.Max keeps the progress total above zero when nothing is replaced.
        long totalBytes = Math.Max(1, need.Sum(f => f.Size)), doneBytes = 0;
        int done = 0;
        try
        {
            foreach (var f in need)
            {
                // Both test hooks default to -1, which done (starting at 0) never equals.
                if (done == FailActivationAfter) throw new IOException($"Aktivierung unterbrochen (Test nach {done} Dateien)");
                if (done == CrashActivationAfter) Environment.Exit(9);

                string abs = Target(f.Path), bak = Backup(f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(abs)!);
                // The old file is moved into the backup first and the staged file moved in second;
                // an interruption between the two leaves both copies for Rollback.
                if (File.Exists(abs))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(bak)!);
                    File.Move(abs, bak, true);
                }
                // No overwrite: the target was either moved away just before or never existed.
                File.Move(Staged(f.Path), abs);
                doneBytes += f.Size;
                done++;
                progress?.Report(new InstallProgress(doneBytes, totalBytes, f.Path, 0, "Aktivieren"));
            }
            // Obsolete files are moved to the backup rather than deleted, so Rollback can bring
            // them back. A file that cannot be moved stays, and its state entry is still dropped.
            foreach (var p in journal.Remove)
            {
                string abs = Target(p);
                if (File.Exists(abs))
                {
                    string bak = Backup(p);
                    Directory.CreateDirectory(Path.GetDirectoryName(bak)!);
                    try { File.Move(abs, bak, true); } catch (IOException) { }
                }
            }
            // alles sauber: Zustand schreiben, Protokoll weg
            foreach (var f in need) st.Files[f.Path] = f.Hash;
            foreach (var p in journal.Remove) st.Files.Remove(p);
            st.Version = m.Version;
            st.Build = m.Build;
            st.Pending = null;
            SaveState(st);
        }
        catch
        {
            // Rollback runs on any exception, including the test hook.
            Rollback(journal);
            throw;
        }
        // A crash between SaveState and this delete leaves a journal whose version matches a state
        // with no pending version; RecoverActivation then only cleans up.
        try { File.Delete(JournalPath); } catch { }
        Cleanup();
    }

    /// <summary>Stellt den alten Stand aus dem Protokoll wieder her.</summary>
    private void Rollback(ActivationJournal j)
    {
        // Traced cases: a file not yet processed still has its staged copy, so nothing moves; one
        // moved to backup but not replaced gets the backup restored; a replaced one has the new
        // file moved back to staging and the backup restored.
        foreach (var p in j.Files)
        {
            string abs = Target(p), stage = Staged(p), bak = Backup(p);
            // When the staged copy is gone and the game file exists, the game file is the new
            // version, so it goes back to staging where IsStaged can reuse it on retry.
            if (!File.Exists(stage) && File.Exists(abs))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
                File.Move(abs, stage);
            }
            // Without a backup, the file did not exist before, so it is left absent.
            if (File.Exists(bak)) File.Move(bak, abs, true);
        }
        foreach (var p in j.Remove)
        {
            string bak = Backup(p);
            // A removed file is restored only if nothing has taken its place.
            if (File.Exists(bak) && !File.Exists(Target(p)))
                File.Move(bak, Target(p));
        }
        try { File.Delete(JournalPath); } catch { }
        // Staging is kept, so a retry does not download again; only the backups are dropped.
        try { Directory.Delete(Path.Combine(WorkDir, "backup"), true); } catch { }
    }

    /// <summary>Führt eine abgebrochene Aktivierung auf den alten Stand zurück.</summary>
    public bool RecoverActivation()
    {
        // Returns false only when no journal exists; any journal found leads to true.
        if (!File.Exists(JournalPath)) return false;
        ActivationJournal? j;
        try { j = JsonSerializer.Deserialize<ActivationJournal>(File.ReadAllText(JournalPath), Json); }
        catch { j = null; }
        var st = LoadState();
        // Aktivierung war schon abgeschlossen: nur aufräumen
        if (j == null || (st.Version == j.Version && st.Pending == null))
        {
            try { File.Delete(JournalPath); } catch { }
            Cleanup();
            return true;
        }
        Rollback(j);
        return true;
    }

    /// <summary>
    /// Entfernt die Sicherung, die bereitgelegten Dateien, die Download-Reste und
    /// einen leer gewordenen Arbeitsordner.
    /// </summary>
    private void Cleanup()
    {
        // This deletes staged files as well, so after Cleanup an interrupted install has to
        // download them again.
        foreach (var w in new[] { Path.Combine(WorkDir, "backup"), StageDir,
                                   Path.Combine(TempRoot, "files"), Path.Combine(TempRoot, "packs") })
            try { if (Directory.Exists(w)) Directory.Delete(w, true); } catch { }
        // WorkDir itself is removed only if it is empty, leaving anything else stored there
        // untouched.
        try { if (Directory.Exists(WorkDir) && !Directory.EnumerateFileSystemEntries(WorkDir).Any()) Directory.Delete(WorkDir); } catch { }
    }

    // --------------------------------------------------------- Reparieren

    /// <summary>Gründliche Prüfung jeder Datei, fehlende/falsche werden nachgeholt.</summary>
    public async Task<int> RepairAsync(Manifest m, IProgress<InstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        RecoverActivation();
        // A full hash check finds files that are wrong even when installed.json claims they are
        // fine.
        var bad = Plan(m, fullVerify: true, progress);
        var st = LoadState();
        // falsche Dateien aus dem Merkbuch streichen, damit sie neu laden
        foreach (var f in bad) st.Files.Remove(f.Path);
        SaveState(st);
        if (bad.Count > 0) await InstallAsync(m, progress, ct, fullVerify: false);
        // Returns the number of bad files found, which is 0 when nothing was reinstalled.
        return bad.Count;
    }

    // --------------------------------------------------------- Umzug

    /// <returns>Den Ordner, in dem eine fertige Installation liegt.</returns>
    public static string? Detect(string folder)
    {
        // The folder itself is checked first, then one fixed subfolder; the first that holds
        // installed.json wins.
        foreach (var d in new[] { folder, Path.Combine(folder, "ShiftlineRP") })
            if (File.Exists(Path.Combine(d, "installed.json"))) return Path.GetFullPath(d);
        return null;
    }

    /// <summary>
    /// Verschiebt den Spielordner an einen anderen Platz. Schlägt dabei etwas
    /// fehl, wird das bereits Übertragene zurückgenommen.
    /// </summary>
    /// <returns>Anzahl verschobener Dateien.</returns>
    public int MoveTo(string newDir, IProgress<InstallProgress>? progress = null)
    {
        // Example: with old "D:\G", the target "D:\G\sub" is refused because it starts with
        // "D:\G\", while "D:\Games2" is allowed.
        newDir = Path.GetFullPath(newDir).TrimEnd(Path.DirectorySeparatorChar);
        var oldDir = Dir.TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(newDir, oldDir, StringComparison.OrdinalIgnoreCase)) return 0;
        if (newDir.StartsWith(oldDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Das Ziel liegt innerhalb der Installation");
        // Vor dem Öffnen prüfen, damit ein Fehler nichts angelegt lässt
        if (GameRunning()) throw new GameRunningException();
        RecoverActivation();
        var st = LoadState();
        // Leftovers are only cleaned when no install is pending; a pending one keeps its staged
        // files and the move is refused.
        if (st.Pending == null) Cleanup();
        if (st.Pending != null)
            throw new IOException("Erst die begonnene Installation fortsetzen und abschließen");

        // Only files recorded in installed.json that still exist, plus installed.json itself, are
        // moved; any other file stays in the old folder.
        var known = st.Files.Keys.Where(k => File.Exists(Target(k))).ToList();
        known.Add("installed.json");
        // Am Ziel wird nichts überschrieben.
        foreach (var k in known)
            if (File.Exists(Path.Combine(newDir, k.Replace('/', Path.DirectorySeparatorChar))))
                throw new IOException("Am Ziel liegt schon " + k + " – bitte einen anderen Ordner wählen");

        // On the same drive every file is renamed; otherwise it is copied and the source is
        // deleted only after all copies are checked.
        bool same = SameDrive(oldDir, newDir);
        long total = Math.Max(1, known.Sum(r => new FileInfo(Target(r)).Length));
        long done = 0;
        var moved = new List<string>();
        var clock = Stopwatch.StartNew();
        string AnZiel(string rel) => Path.Combine(newDir, rel.Replace('/', Path.DirectorySeparatorChar));
        try
        {
            foreach (var rel in known)
            {
                string src = Target(rel), dst = AnZiel(rel);
                long size = new FileInfo(src).Length;
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                // No overwrite: the earlier existence check ensures the destination is free.
                if (same) File.Move(src, dst); else File.Copy(src, dst);

                // Am Ziel prüfen, bevor wir die Quelle anfassen
                moved.Add(rel);
                // On the same drive a rename cannot change content, so only the size is compared;
                // copies are hashed on both sides.
                if (new FileInfo(dst).Length != size || (!same && Sha256(dst) != Sha256(src)))
                    throw new IOException("Prüfung am Ziel fehlgeschlagen: " + rel);
                done += size;
                progress?.Report(new InstallProgress(done, total, rel,
                    done / Math.Max(0.001, clock.Elapsed.TotalSeconds), "Verschieben"));
            }
        }
        catch
        {
            // Bereits übertragene Dateien zurücknehmen
            foreach (var rel in moved)
                try
                {
                    // Renamed files go back to their source; copies are deleted, since their
                    // sources were never touched.
                    if (same) File.Move(AnZiel(rel), Target(rel), true);
                    else File.Delete(AnZiel(rel));
                }
                catch { }
            RemoveEmptyDirs(newDir);
            throw;
        }
        // Kopien am anderen Laufwerk geprüft: jetzt kann die Quelle weg
        if (!same)
            foreach (var rel in moved)
                try { File.Delete(Target(rel)); } catch { }
        // Removes the folders left empty in the old location, including the old root if it is
        // empty.
        RemoveEmptyDirs(oldDir);
        // From here on every path follows the new location.
        Dir = newDir;
        return moved.Count;
    }

    /// <summary>
    /// Children are handled first, so a parent left empty by them can be removed in the same pass.
    /// </summary>
    private static void RemoveEmptyDirs(string dir)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var d in Directory.GetDirectories(dir)) RemoveEmptyDirs(d);
        try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
        catch { }
    }

    // -------------------------------------------------------------- Starten

    public Process Launch(Manifest m, string server, string name, params string[] extra)
    {
        // Example: "h:7000" gives host "h" and port "7000"; a server string without ':' uses the
        // fixed default port.
        string[] parts = server.Split(':');
        string host = parts[0], port = parts.Length > 1 ? parts[1] : "24555";

        var psi = new ProcessStartInfo(Target(m.Launch.Exe))
        {
            WorkingDirectory = Dir,
            UseShellExecute = false,
        };
        // The manifest argument "game" is replaced by the absolute path of Dir/game; all other
        // arguments pass through unchanged.
        foreach (var a in m.Launch.Args)
            psi.ArgumentList.Add(a == "game" ? Target("game") : a);
        foreach (var a in new[] { "--connect", host, "--port", port })
            psi.ArgumentList.Add(a);
        // The name argument pair is only added when a name is given.
        if (name.Length > 0) { psi.ArgumentList.Add("--name"); psi.ArgumentList.Add(name); }
        foreach (var a in extra) psi.ArgumentList.Add(a);
        // ArgumentList quotes each argument on its own, so values with spaces stay intact.
        return Process.Start(psi)!;
    }

    // --------------------------------------------------------- Hilfen

    public static string Sha256(string path)
    {
        // Produces lowercase hex of 64 characters; hashes in the manifest and index are compared
        // as strings, so they must use the same form.
        using var fs = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(fs));
    }

    // --------------------------------------------------- Launcher selbst

    public static Version LauncherVersion { get; } =
        typeof(Installer).Assembly.GetName().Version is { } v
            ? new Version(v.Major, v.Minor, Math.Max(0, v.Build))
            : new Version(0, 0, 0);

    /// <summary>Nur dann melden, wenn der Index einen neueren Launcher nennt.</summary>
    public static LauncherInfo? NewerLauncher(ReleaseIndex idx)
    {
        var l = idx.Launcher;
        // Returns null when no launcher is listed, its version cannot be parsed, or it is not
        // newer. Version compares numerically, so "1.10.0" is newer than "1.9.0".
        if (l == null || !Version.TryParse(l.Version, out var v) || v <= LauncherVersion)
            return null;
        return l;
    }

    /// <summary>Frische EXE laden und prüfen. Fortsetzbar wie das Spiel.</summary>
    public async Task<string> DownloadLauncherAsync(LauncherInfo l, IProgress<InstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Downloads go under LauncherConfig.Folder/update, one file per version.
        string dir = Path.Combine(LauncherConfig.Folder, "update");
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "ObdeTo-" + l.Version + ".exe");
        string part = file + ".part";
        // A finished and valid file is returned without any network request.
        if (File.Exists(file) && new FileInfo(file).Length == l.Size && Sha256(file) == l.Hash)
            return file;

        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A part file longer than the expected size cannot be resumed, so it is discarded.
        if (have > l.Size) { File.Delete(part); have = 0; }

        // When the part already has exactly the expected size, the download is skipped and only
        // the check below runs.
        if (have < l.Size)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                Absolute(l.Url, BaseUrl));
            // Asks for the bytes from offset "have" to the end.
            if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
            using var resp = await _http.SendAsync(req,
                HttpCompletionOption.ResponseHeadersRead, ct);
            // An error status keeps the part for the next try.
            resp.EnsureSuccessStatusCode();
            // A 200 reply to a range request carries the whole file, so the part is discarded and
            // writing starts from the beginning.
            if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
            { have = 0; File.Delete(part); }
            using var src = await resp.Content.ReadAsStreamAsync(ct);
            using var dst = new FileStream(part,
                have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write,
                FileShare.None, 65536);
            var buffer = new byte[65536];
            long done = have;
            var clock = Stopwatch.StartNew();
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                done += n;
                // The rate counts only bytes received in this call, not those resumed from disk.
                progress?.Report(new InstallProgress(done, l.Size, "Launcher " + l.Version,
                    (done - have) / Math.Max(0.001, clock.Elapsed.TotalSeconds), "Laden"));
            }
        }
        // The part becomes the final file only after size and hash match; on a mismatch it is
        // deleted and the next call starts fresh.
        if (new FileInfo(part).Length != l.Size || Sha256(part) != l.Hash)
        {
            File.Delete(part);
            throw new InvalidDataException("Prüfsumme der neuen Launcher-Fassung falsch (verworfen)");
        }
        File.Move(part, file, true);
        return file;
    }

    /// <summary>Die eigene EXE; unter Mono nennt Environment.ProcessPath das mono-Programm.</summary>
    private static string OwnExe => typeof(Installer).Assembly.Location is { Length: > 0 } l ? l
        : Environment.ProcessPath ?? throw new InvalidOperationException("Programmpfad unbekannt");

    /// <summary>
    /// Startet die neue Fassung; sie ersetzt die alte EXE, sobald diese beendet ist.
    /// </summary>
    public static void StartLauncherUpdate(string newFile, bool restart, string? exe = null)
    {
        // Without an explicit target, the running launcher's own file is replaced.
        exe ??= OwnExe;
        var psi = new ProcessStartInfo(newFile)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        // The new executable receives the target path, this process's ID and whether to restart,
        // in the order that ApplyUpdate takes them.
        foreach (var a in new[] { "--apply-update", exe, Environment.ProcessId.ToString(),
                                  restart ? "start" : "quiet" })
            psi.ArgumentList.Add(a);
        // Only starts the new process and does not wait for it.
        Process.Start(psi);
    }

    /// <summary>
    /// In der neuen Fassung: wartet, bis die alte Exe frei ist, ersetzt sie und
    /// startet optional. Aufruf: --apply-update &lt;Ziel&gt; &lt;PID&gt; start|quiet
    /// </summary>
    public static int ApplyUpdate(string target, int waitPid, bool restart)
    {
        try
        {
            // Waits at most 20 seconds; an ID with no running process throws ArgumentException,
            // which is ignored.
            using var p = Process.GetProcessById(waitPid);
            p.WaitForExit(20000);
        }
        catch (ArgumentException) { }   // schon beendet

        string own = OwnExe;
        Exception? last = null;
        // Der andere Prozess gibt die Sperre meist erst nach dem Aufräumen frei.
        // Kopieren statt Verschieben: bei verschiedenen Laufwerken geht Move nicht,
        // und Ziel wie Quelle bleiben lauffähig.
        for (int i = 0; i < 75; i++)
        {
            try { File.Copy(own, target, true); last = null; break; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { last = ex; Thread.Sleep(200); }
        }
        // A non-zero return means the copy never succeeded.
        if (last != null) return 4;

        if (restart)
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(target)! });
        return 0;
    }

    /// <summary>Räumt Reste eines Updates auf.</summary>
    public static void CleanupAfterUpdate()
    {
        try
        {
            // Removes "<exe>.old" next to the executable and every .exe in the update folder, so a
            // later DownloadLauncherAsync starts from scratch.
            var exe = OwnExe;
            if (File.Exists(exe + ".old")) File.Delete(exe + ".old");
        }
        catch { }
        try
        {
            var dir = Path.Combine(LauncherConfig.Folder, "update");
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*.exe")) File.Delete(f);
        }
        catch { }
    }
}
