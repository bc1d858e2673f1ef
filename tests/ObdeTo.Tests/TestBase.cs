/*
 * Gives each test temp folders, StubServers and process helpers, and removes all of them in
 * Dispose. xUnit builds one instance per test, so each test gets its own set. The static
 * constructor points XDG_CONFIG_HOME at a fresh temp folder once per run, and test parallelization
 * is switched off, so tests run one after another and share that folder. Stubs is found by walking
 * up from the build output until a stubs folder with accounts.json appears. Run starts the
 * launcher assembly at Exe as a separate process.
 */
using System.Diagnostics;
using Zalrato.Stubs;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Zalrato.Launcher.Tests;

/// <summary>Temp folders, a launcher folder of its own (XDG_CONFIG_HOME under Mono) and the stand-ins.</summary>
public abstract class TestBase : IDisposable
{
    static TestBase() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "obdeto-config-" + Guid.NewGuid().ToString("N")));

    /// <summary>
    /// Every server from Serve and every folder from NewDir is recorded here so Dispose can remove
    /// it.
    /// </summary>
    readonly List<IDisposable> _servers = [];
    readonly List<string> _dirs = [];

    /// <summary>
    /// The location of the assembly that defines Installer is the launcher executable that Run and
    /// the update test start.
    /// </summary>
    protected static string Exe => typeof(Installer).Assembly.Location;

    protected static string Stubs { get; } = FindStubs();

    static string FindStubs()
    {
        // Walks up one parent at a time and throws once the file-system root is passed without a
        // match.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "accounts.json"))) return Path.Combine(d.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/");
    }

    protected string NewDir()
    {
        // A GUID without dashes makes each folder name unique.
        var d = Path.Combine(Path.GetTempPath(), "obdeto-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        _dirs.Add(d);
        return d;
    }

    /// <summary>A game folder with the given files (path → content).</summary>
    protected string Game(params (string Path, string Content)[] files)
    {
        var dir = NewDir();
        foreach (var (p, c) in files)
        {
            var f = Path.Combine(dir, p);
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            File.WriteAllText(f, c);
        }
        return dir;
    }

    /// <summary>
    /// big.pck's 300,000 bytes give the byte-limit and speed tests enough to measure, and
    /// game/scripts is the folder Release packs.
    /// </summary>
    protected static readonly (string, string)[] Files =
    [
        ("readme.txt", "Willkommen"),
        ("game/big.pck", new string('x', 300_000)),
        ("game/scripts/a.gd", "func a(): pass"),
        ("game/scripts/b.gd", "func b(): pass"),
    ];

    /// <summary>Builds a release of the game folder into root (with the game client and the scripts pack).</summary>
    protected static void Release(string game, string root, string version, (string, string)? launcher = null) =>
        new ReleaseBuilder(game, root, version)
        {
            Pack = "game/scripts",
            GameClient = Path.Combine(AppContext.BaseDirectory, "Game.exe"),
            Launcher = launcher,
        }.Build();

    protected StubServer Serve(string root)
    {
        // Each server serves the given root and reads its accounts from stubs/accounts.json.
        var s = new StubServer(root, Path.Combine(Stubs, "accounts.json"));
        _servers.Add(s);
        return s;
    }

    /// <summary>The address SignInBrowserAsync writes to its UrlFile, once the file is written and closed.</summary>
    protected static async Task<string> WrittenUrl(string file)
    {
        while (true)
        {
            // An IOException while the writer still holds the file, and an empty file, both count
            // as not yet written and are retried after 50 ms.
            try { if (File.Exists(file) && File.ReadAllText(file) is { Length: > 0 } url) return url; } catch (IOException) { }
            await Task.Delay(50);
        }
    }

    /// <summary>ObdeTo.exe as its own process; gives exit code and all output.</summary>
    protected static (int Code, string Output) Run(params string[] args)
    {
        var psi = new ProcessStartInfo(Exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe can fill up and stall the child.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + err.Result);
    }

    public void Dispose()
    {
        // Cleanup failures are swallowed, so a locked folder or an already stopped server does not
        // fail the test.
        foreach (var s in _servers) try { s.Dispose(); } catch { }
        foreach (var d in _dirs) try { Directory.Delete(d, true); } catch { }
    }
}
