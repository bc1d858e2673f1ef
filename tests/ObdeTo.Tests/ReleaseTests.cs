/*
 * Each test builds version 1.0 of a four-file game into a temp root with ReleaseBuilder and serves
 * it through a StubServer. Installer is then driven against it: signed index and manifest,
 * installs within space, speed and byte limits, resuming, update with rollback, repair, retries,
 * signature checks, the offline cache, launch and launcher self-update. Latest fetches a fresh
 * index and then the manifest of the version that index names as latest. A test that publishes
 * another release and calls Latest again therefore gets the new manifest. Download derives the
 * expected byte count from the manifest and the pack files on disk.
 */
using Xunit;

namespace Zalrato.Launcher.Tests;

/// <summary>The release jobs against the release service stand-in.</summary>
public sealed class ReleaseTests : TestBase
{
    readonly string _root;
    readonly Zalrato.Stubs.StubServer _server;

    public ReleaseTests()
    {
        _root = NewDir();
        Release(Game(Files), _root, "1.0");
        _server = Serve(_root);
    }

    /// <summary>
    /// A 10 ms retry delay keeps the retry test short.
    /// </summary>
    Installer NewInstaller(string dir) => new(_server.Url, dir) { RetryDelayMs = 10 };

    async Task<(Installer, Manifest)> Latest(string dir)
    {
        var inst = NewInstaller(dir);
        var (idx, _) = await inst.FetchIndexAsync();
        return (inst, await inst.FetchManifestAsync(idx.Latest));
    }

    /// <summary>
    /// Files outside a pack count at their own size. Packed files count through their pack
    /// archives, measured on disk under root/version. Packs is dereferenced without a check because
    /// Release always sets a pack.
    /// </summary>
    static long Download(Manifest m, string root) =>
        m.Files.Where(f => f.Pack == null).Sum(f => f.Size) + m.Packs!.Sum(p => new FileInfo(Path.Combine(root, m.Version, p.Url)).Length);

    [Fact]
    public async Task Install_loads_single_files_and_the_pack_within_the_limits()
    {
        var dir = NewDir();
        var (inst, m) = await Latest(dir);
        // With only 1000 bytes reported free, the install is refused with NotEnoughSpaceException.
        inst.FreeBytesOverride = 1000;
        await Assert.ThrowsAsync<NotEnoughSpaceException>(() => inst.InstallAsync(m));

        inst.FreeBytesOverride = null;
        // LastRate is later checked to stay at most 5% above this cap of 200,000 bytes per second.
        inst.MaxBytesPerSecond = 200_000;
        await inst.InstallAsync(m);

        Assert.Equal("func b(): pass", File.ReadAllText(Path.Combine(dir, "game/scripts/b.gd")));
        Assert.Equal(300_000, new FileInfo(Path.Combine(dir, "game/big.pck")).Length);
        // After success the state shows version 1.0 and no pending version.
        Assert.Equal(("1.0", (string?)null), (inst.LoadState().Version, inst.LoadState().Pending));
        Assert.Empty(inst.Plan(m, fullVerify: true));
        Assert.Equal(Download(m, _root), inst.LastBytes);
        Assert.InRange(inst.LastRate, 1, 200_000 * 1.05);
        // The staging folder .download is gone after success.
        Assert.False(Directory.Exists(Path.Combine(dir, ".download")));
    }

    [Fact]
    public async Task Install_stopped_at_MaxBytes_resumes_with_only_the_rest()
    {
        var dir = NewDir();
        var (first, m) = await Latest(dir);
        // The install stops after exactly 100,000 bytes with a cancellation and leaves 1.0 pending
        // in the state.
        first.MaxBytes = 100_000;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first.InstallAsync(m));
        Assert.Equal(100_000, first.LastBytes);
        Assert.Equal("1.0", first.LoadState().Pending);

        var (second, _) = await Latest(dir);
        await second.InstallAsync(m);
        // The second installer loads only the rest: the full download minus the 100,000 bytes
        // already staged.
        Assert.Equal(Download(m, _root) - 100_000, second.LastBytes);
        Assert.Empty(second.Plan(m, fullVerify: true));
    }

    [Fact]
    public async Task Update_drops_removed_files_and_rolls_back_a_failed_activation()
    {
        var dir = NewDir();
        var (inst, m1) = await Latest(dir);
        await inst.InstallAsync(m1);
        // Release 1.1 gives readme.txt the 9-character text "Version 2", replaces big.pck with
        // other content of the same size, keeps a.gd and drops b.gd.
        Release(Game(("readme.txt", "Version 2"), ("game/big.pck", new string('y', 300_000)), ("game/scripts/a.gd", "func a(): pass")), _root, "1.1");

        var (failing, m2) = await Latest(dir);
        Assert.Equal("1.1", m2.Version);
        // FailActivationAfter = 1 makes activation throw an IOException, which should trigger the
        // rollback.
        failing.FailActivationAfter = 1;
        await Assert.ThrowsAsync<IOException>(() => failing.InstallAsync(m2));
        // Only the changed files were loaded: readme.txt and big.pck, not the unchanged runtime.
        Assert.Equal(9 + 300_000, failing.LastBytes);
        // After the rollback the old readme, the still-present b.gd and a clean full verification
        // against 1.0 show the installation unchanged.
        Assert.Equal("Willkommen", File.ReadAllText(Path.Combine(dir, "readme.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "game/scripts/b.gd")));
        Assert.Empty(inst.Plan(m1, fullVerify: true));

        var (update, _) = await Latest(dir);
        await update.InstallAsync(m2);
        Assert.Equal("1.1", update.LoadState().Version);
        Assert.Equal("Version 2", File.ReadAllText(Path.Combine(dir, "readme.txt")));
        // The completed update deletes b.gd both from disk and from the state's file list.
        Assert.False(File.Exists(Path.Combine(dir, "game/scripts/b.gd")));
        Assert.DoesNotContain("game/scripts/b.gd", update.LoadState().Files.Keys);
        // The rollback kept the checked files staged, so nothing is loaded twice.
        Assert.Equal(0, update.LastBytes);
    }

    [Fact]
    public async Task Repair_reloads_a_changed_file()
    {
        var dir = NewDir();
        var (inst, m) = await Latest(dir);
        await inst.InstallAsync(m);
        // The new text is the same length as "Willkommen", so only a hash check notices the
        // change. RepairAsync reloads the file and returns 1, then returns 0 once nothing differs.
        File.WriteAllText(Path.Combine(dir, "readme.txt"), "Willkommer");

        Assert.Equal(1, await inst.RepairAsync(m));
        Assert.Equal("Willkommen", File.ReadAllText(Path.Combine(dir, "readme.txt")));
        Assert.Equal(0, await inst.RepairAsync(m));
    }

    [Fact]
    public async Task Network_errors_are_retried_then_passed_on()
    {
        var (inst, m) = await Latest(NewDir());
        // With the server disposed, the request is retried twice before the HttpRequestException
        // reaches the caller, and RetryCount records those two retries.
        inst.Retries = 2;
        _server.Dispose();
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => inst.InstallAsync(m));
        Assert.Equal(2, inst.RetryCount);
    }

    [Fact]
    public async Task A_changed_or_missing_signature_is_refused()
    {
        var inst = NewInstaller(NewDir());
        var index = Path.Combine(_root, "releases.json");
        // Changing the version text inside releases.json without signing it again makes its
        // signature invalid.
        File.WriteAllText(index, File.ReadAllText(index).Replace("\"1.0\"", "\"9.9\""));
        var bad = await Assert.ThrowsAsync<SignatureException>(() => inst.FetchIndexAsync());
        Assert.StartsWith("Signatur ungültig: releases.json", bad.Message);

        // With the signature file removed, the error reads "missing" rather than "invalid".
        File.Delete(Path.Combine(_root, "1.0", "manifest.json.sig"));
        var missing = await Assert.ThrowsAsync<SignatureException>(() => inst.FetchManifestAsync("1.0"));
        Assert.Equal("Signatur fehlt: manifest.json", missing.Message);

        // AllowUnsigned skips the check, so the altered index is accepted and reports 9.9.
        inst.AllowUnsigned = true;
        Assert.Equal("9.9", (await inst.FetchIndexAsync()).idx.Latest);
    }

    [Fact]
    public async Task The_index_comes_from_the_cache_while_the_service_is_down()
    {
        var inst = NewInstaller(NewDir());
        // The first fetch succeeds online and fills the cache that the second fetch uses once the
        // server is gone.
        Assert.False((await inst.FetchIndexAsync()).offline);
        _server.Dispose();

        var (idx, offline) = await inst.FetchIndexAsync();
        Assert.True(offline);
        Assert.Equal("1.0", idx.Latest);
        Assert.Equal("Version 1.0", idx.News[0].Title);
    }

    [Fact]
    public async Task Launch_hands_the_game_server_port_name_and_ticket()
    {
        var dir = NewDir();
        var (inst, m) = await Latest(dir);
        await inst.InstallAsync(m);

        // The game client from the release writes the arguments it received to game-args.txt.
        // Launch splits "host:port" into --connect and --port and passes the game path before "--"
        // and the player name and extra arguments after it.
        using (var game = inst.Launch(m, "127.0.0.1:3000", "Mara", "--ticket", "T-1"))
            game.WaitForExit();

        Assert.Equal(["--path", Path.Combine(dir, "game"), "--", "--connect", "127.0.0.1", "--port", "3000", "--name", "Mara", "--ticket", "T-1"],
            File.ReadAllLines(Path.Combine(dir, "game-args.txt")));
    }

    [Fact]
    public async Task Launcher_update_is_loaded_and_checked()
    {
        var newer = Path.Combine(NewDir(), "ObdeTo.exe");
        File.WriteAllText(newer, "neue Fassung");
        // Publishes 1.0 again with a launcher file at version 99.0.0, so the index advertises a
        // newer launcher.
        Release(Game(Files), _root, "1.0", (newer, "99.0.0"));
        var inst = NewInstaller(NewDir());
        var (idx, _) = await inst.FetchIndexAsync();

        var l = Installer.NewerLauncher(idx)!;
        var file = await inst.DownloadLauncherAsync(l);
        Assert.Equal("ObdeTo-99.0.0.exe", Path.GetFileName(file));
        Assert.Equal("neue Fassung", File.ReadAllText(file));

        // A hash that does not match the served file makes the download fail with
        // InvalidDataException, and no file for that version remains.
        var wrong = l with { Version = "99.0.1", Hash = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => inst.DownloadLauncherAsync(wrong));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(file)!, "ObdeTo-99.0.1.exe")));
        // A launcher at version 0.0.1 is not newer, so NewerLauncher returns null.
        Assert.Null(Installer.NewerLauncher(idx with { Launcher = l with { Version = "0.0.1" } }));
    }
}
