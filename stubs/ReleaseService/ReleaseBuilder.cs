// Stand-in for the maker's release tooling: makes a signed release that the launcher installs.
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Zalrato.Launcher;

namespace Zalrato.Stubs;

/// <summary>
/// Puts every file of a game folder under &lt;root&gt;/&lt;version&gt;/ (the files of Pack zipped into
/// &lt;version&gt;/&lt;Pack&gt;.zip instead), writes manifest.json and releases.json and signs both
/// with the test key in stubs/release-private.pem (ECDSA P-256/SHA-256, r‖s, base64).
/// </summary>
public sealed class ReleaseBuilder(string gameDir, string root, string version)
{
    /// <summary>Subfolder of the game folder whose files go into one pack, named as its last part.</summary>
    public string? Pack { get; init; }
    /// <summary>The game client stand-in, put into the release as LaunchExe.</summary>
    public string? GameClient { get; init; }
    public string LaunchExe { get; init; } = "runtime/Game.exe";
    public string[] LaunchArgs { get; init; } = ["--path", "game", "--"];
    public string Server { get; init; } = "127.0.0.1:24555";
    public string Notes { get; init; } = "";
    /// <summary>An ObdeTo.exe and its version, offered as launcher update.</summary>
    public (string Exe, string Version)? Launcher { get; init; }

    public void Build()
    {
        string outDir = Path.Combine(root, version);
        if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
        Directory.CreateDirectory(outDir);

        string full = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar);
        var sources = Directory.GetFiles(full, "*", SearchOption.AllDirectories)
            .ToDictionary(f => f.Substring(full.Length + 1).Replace('\\', '/'));
        if (GameClient != null) sources[LaunchExe] = GameClient;

        var files = new List<FileEntry>();
        var packs = new List<PackEntry>();
        string? name = Pack?.TrimEnd('/').Split('/').Last();
        string? zipPath = name != null ? Path.Combine(outDir, name + ".zip") : null;
        using (var zip = zipPath != null ? ZipFile.Open(zipPath, ZipArchiveMode.Create) : null)
            foreach (var (rel, src) in sources.OrderBy(s => s.Key, StringComparer.Ordinal).Select(s => (s.Key, s.Value)))
            {
                bool packed = zip != null && rel.StartsWith(Pack!.TrimEnd('/') + "/");
                if (packed) zip!.CreateEntryFromFile(src, rel);
                else
                {
                    string dst = Path.Combine(outDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    File.Copy(src, dst);
                }
                files.Add(new FileEntry(rel, new FileInfo(src).Length, Installer.Sha256(src), packed ? name : null));
            }
        if (zipPath != null)
            packs.Add(new PackEntry(name!, name + ".zip", new FileInfo(zipPath).Length, Installer.Sha256(zipPath)));

        string date = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var manifest = new Manifest("shiftline-rp", "intern", version, "b" + version.Replace(".", ""), date,
            new LaunchInfo(LaunchExe, LaunchArgs), Server, Notes, files.Sum(f => f.Size), files.Count, files,
            packs.Count > 0 ? packs : null);
        WriteSigned(Path.Combine(outDir, "manifest.json"), manifest);

        // Earlier versions stay side by side; the index names the newest and keeps older news.
        string indexPath = Path.Combine(root, "releases.json");
        var old = File.Exists(indexPath)
            ? JsonSerializer.Deserialize<ReleaseIndex>(File.ReadAllText(indexPath), Installer.Json)! : new ReleaseIndex();
        LauncherInfo? launcher = old.Launcher;
        if (Launcher is var (exe, lv))
        {
            string rel = "launcher/ObdeTo-" + lv + ".exe", dst = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(exe, dst, true);
            launcher = new LauncherInfo(lv, rel, new FileInfo(dst).Length, Installer.Sha256(dst));
        }
        WriteSigned(indexPath, new ReleaseIndex
        {
            Latest = version,
            News = [new NewsItem(date, "Version " + version, Notes), .. old.News],
            Changelog = [new ChangelogEntry(version, date, [new ChangeItem("neu", Notes)]), .. old.Changelog.Where(c => c.Version != version)],
            Launcher = launcher,
        });
    }

    static void WriteSigned<T>(string path, T value)
    {
        byte[] data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Installer.Json));
        File.WriteAllBytes(path, data);
        File.WriteAllText(path + ".sig", Convert.ToBase64String(Sign(data)));
    }

    static readonly Lazy<AsymmetricKeyParameter> Key = new(() =>
    {
        using var s = typeof(ReleaseBuilder).Assembly.GetManifestResourceStream("release-private.pem")!;
        return (AsymmetricKeyParameter)new PemReader(new StreamReader(s)).ReadObject();
    });

    public static byte[] Sign(byte[] data)
    {
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, Key.Value);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }
}
