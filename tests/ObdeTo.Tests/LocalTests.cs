/*
 * Tests Installer, the command line and the browser callback without any release server. They use
 * folders built on disk, or an AccountClient aimed at a loopback port with nothing behind it.
 * Installed writes three small files plus an installed.json whose hashes match them, and returns a
 * Manifest for those files; the move and plan tests check against it. The process tests start the
 * launcher executable through TestBase.Run and check exit codes, output and written files.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Xunit;

namespace Zalrato.Launcher.Tests;

/// <summary>Jobs that need no stand-in.</summary>
public sealed class LocalTests : TestBase
{
    /// <summary>
    /// Size and hash are read from the file on disk, so the entry always agrees with what Installed
    /// wrote.
    /// </summary>
    static FileEntry Entry(string dir, string rel) =>
        new(rel, new FileInfo(Path.Combine(dir, rel)).Length, Installer.Sha256(Path.Combine(dir, rel)));

    /// <summary>An installation of version 1.0 whose installed.json knows every file.</summary>
    (string Dir, Manifest Manifest) Installed(string dir)
    {
        foreach (var (p, c) in new[] { ("game/a.txt", "aaaa"), ("game/sub/b.txt", "bbbb"), ("c.txt", "cccc") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, p))!);
            File.WriteAllText(Path.Combine(dir, p), c);
        }
        var files = new[] { "game/a.txt", "game/sub/b.txt", "c.txt" }.Select(p => Entry(dir, p)).ToList();
        // The state maps each path to its hash, the data the quick plan relies on.
        var st = new InstallState { Version = "1.0", Build = "b10", Files = files.ToDictionary(f => f.Path, f => f.Hash) };
        File.WriteAllText(Path.Combine(dir, "installed.json"), JsonSerializer.Serialize(st, Installer.Json));
        // Size total and file count are summed from the same entries, so the manifest lists
        // exactly the three files on disk.
        var m = new Manifest("shiftline-rp", "intern", "1.0", "b10", "", new LaunchInfo("game/a.txt", []), "", "",
            files.Sum(f => f.Size), files.Count, files);
        return (dir, m);
    }

    [Fact]
    public void MoveTo_puts_the_installation_where_Detect_finds_it()
    {
        var (dir, m) = Installed(Path.Combine(NewDir(), "alt"));
        var parent = NewDir();
        // Nothing in this test makes a request, so the address needs no server behind it.
        var inst = new Installer("http://127.0.0.1:1/", dir);

        // The folder holds four files, the three game files and installed.json, which matches the
        // 4 MoveTo is expected to return.
        Assert.Equal(4, inst.MoveTo(Path.Combine(parent, "ShiftlineRP")));

        // The window and `move` put it into <folder>/ShiftlineRP; choosing <folder> finds it.
        Assert.Equal(Path.Combine(parent, "ShiftlineRP"), Installer.Detect(parent));
        Assert.Equal(inst.Dir, Installer.Detect(parent));
        Assert.False(Directory.Exists(dir));
        // A full verification after the move finds nothing to load, so every file arrived with its
        // content intact.
        Assert.Empty(inst.Plan(m, fullVerify: true));
        // Moving the installation into a folder inside itself is refused with an IOException.
        Assert.Throws<IOException>(() => inst.MoveTo(Path.Combine(inst.Dir, "innen")));
    }

    [Fact]
    public void Plan_quick_trusts_the_state_and_full_reads_every_file()
    {
        var (dir, m) = Installed(NewDir());
        var inst = new Installer("http://127.0.0.1:1/", dir);
        Assert.Empty(inst.Plan(m));

        File.Delete(Path.Combine(dir, "c.txt"));
        File.WriteAllText(Path.Combine(dir, "game/a.txt"), "aaaaa");       // other size
        File.WriteAllText(Path.Combine(dir, "game/sub/b.txt"), "BBBB");    // same size, other content

        // The quick plan catches the deleted file and the size change but misses b.txt, whose size
        // still matches. Only fullVerify hashes every file and finds it. Results follow manifest
        // order.
        Assert.Equal(["game/a.txt", "c.txt"], inst.Plan(m).Select(f => f.Path));
        Assert.Equal(["game/a.txt", "game/sub/b.txt", "c.txt"], inst.Plan(m, fullVerify: true).Select(f => f.Path));
    }

    [Fact]
    public void Cli_answers_an_unknown_command_with_2()
    {
        // The executable runs in its own process with --cli and an unknown command name.
        var (code, output) = Run("--cli", "gibtsnicht");
        Assert.Equal(2, code);
        Assert.Contains("Unbekannter Befehl: gibtsnicht", output);
    }

    [Fact]
    public void Screenshot_draws_the_window_and_the_settings_to_png()
    {
        var png = Path.Combine(NewDir(), "shot.png");
        // With --settings a second picture is written next to the first with the suffix
        // "-einstellungen", as the last assertion checks.
        Assert.Equal(0, Run("--screenshot", png, "--settings", "--discord", "verified").Code);
        // The lower bounds leave room for the window frame around the content.
        using (var shot = System.Drawing.Image.FromFile(png)) Assert.True(shot.Width >= 1200 && shot.Height >= 720);   // mit Rahmen
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(png)!, "shot-einstellungen.png")));
    }

    [Fact]
    public void Apply_update_replaces_the_target_with_the_running_exe()
    {
        var target = Path.Combine(NewDir(), "ObdeTo.exe");
        File.WriteAllText(target, "alte Fassung");
        // Started and awaited only to obtain the id of a process that has already exited, so the
        // update step has nothing left to wait for.
        using var old = Process.Start(new ProcessStartInfo(Exe, "--cli") { UseShellExecute = false, RedirectStandardError = true })!;
        old.WaitForExit();

        // The arguments are the target path, the process id to wait for, and "quiet".
        var (code, _) = Run("--apply-update", target, old.Id.ToString(), "quiet");

        Assert.Equal(0, code);
        // The target now holds exactly the bytes of the running launcher assembly.
        Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(target));
    }

    [Fact]
    public async Task Browser_callback_accepts_only_its_own_state()
    {
        var urlFile = Path.Combine(NewDir(), "url.txt");
        // Port 1 has no service behind it, so the later code exchange fails, as the final
        // assertion expects.
        var account = new AccountClient("http://127.0.0.1:1", Path.Combine(NewDir(), "konto.dat")) { UrlFile = urlFile };
        var run = account.SignInBrowserAsync(timeoutSeconds: 30);
        var q = (await WrittenUrl(urlFile)).Split('?')[1].Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
        using var http = new HttpClient();
        // The callback listens on the loopback port named in the written address.
        var callback = $"http://127.0.0.1:{q["port"]}/zalrato?";

        // A request with a foreign state is answered with 404 and does not end the pending
        // sign-in.
        using (var foreign = await http.GetAsync(callback + "state=fremd&code=abc"))
            Assert.Equal(HttpStatusCode.NotFound, foreign.StatusCode);
        using (var own = await http.GetAsync(callback + $"state={q["state"]}&code=abc"))
        {
            Assert.Equal(HttpStatusCode.OK, own.StatusCode);
            Assert.Contains("Launcher angemeldet", await own.Content.ReadAsStringAsync());
        }
        // The code then goes to the account service, which is not there.
        Assert.StartsWith("Die Website ist nicht erreichbar", await run);
    }
}
