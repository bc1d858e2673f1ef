using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zalrato.Launcher;

/// <summary>One file of a staging manifest.</summary>
public sealed record FileEntry(
    [property: JsonPropertyName("p")] string Path,
    [property: JsonPropertyName("s")] long Size,
    [property: JsonPropertyName("h")] string Hash,
    [property: JsonPropertyName("k")] string? Pack = null);

/// <summary>A pack of many small files.</summary>
public sealed record PackEntry(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("s")] long Size,
    [property: JsonPropertyName("h")] string Hash);

/// <summary>Launch target relative to the staging root plus the fixed product arguments.</summary>
public sealed record LaunchInfo(
    [property: JsonPropertyName("exe")] string Exe,
    [property: JsonPropertyName("args")] string[] Args);

/// <summary>The parsed manifest that describes one staging build.</summary>
public sealed record Manifest(
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("build")] string Build,
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("launch")] LaunchInfo Launch,
    [property: JsonPropertyName("server")] string Server,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("total")] long Total,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("files")] List<FileEntry> Files,
    [property: JsonPropertyName("packs")] List<PackEntry>? Packs = null);

/// <summary>One news item shown on the landing page.</summary>
public sealed record NewsItem(string Date, string Title, string Text);

/// <summary>One changelog line: a kind and its text.</summary>
public sealed record ChangeItem(string Type, string Text);

/// <summary>One version's worth of changelog lines.</summary>
public sealed record ChangelogEntry(string Version, string Date, List<ChangeItem> Items);

/// <summary>Where a newer launcher lies: version, address, size and SHA-256.</summary>
public sealed record LauncherInfo(string Version, string Url,
    [property: JsonPropertyName("s")] long Size,
    [property: JsonPropertyName("h")] string Hash);

/// <summary>Other addresses of the release service; Manifest is a template with {version}.</summary>
public sealed record ReleaseSources(string? Manifest);

/// <summary>releases.json: the newest version, the landing page's news and changelog, maybe a newer launcher.</summary>
public sealed record ReleaseIndex
{
    public string Latest { get; init; } = "";
    public List<NewsItem> News { get; init; } = [];
    public List<ChangelogEntry> Changelog { get; init; } = [];
    public LauncherInfo? Launcher { get; init; }
    public ReleaseSources? Sources { get; init; }
}

/// <summary>installed.json: the installed version ("" when none), a begun one and each file's SHA-256.</summary>
public sealed record InstallState
{
    public string Version { get; set; } = "";
    public string Build { get; set; } = "";
    public string? Pending { get; set; }
    public Dictionary<string, string> Files { get; set; } = [];
}

/// <summary>staged.json: files already checked and laid ready for one version.</summary>
public sealed record StagedSet
{
    public string Version { get; set; } = "";
    public Dictionary<string, string> Files { get; set; } = [];
}

/// <summary>activate.json: what an activation replaces and removes, for the rollback.</summary>
public sealed record ActivationJournal
{
    public string Version { get; set; } = "";
    public List<string> Files { get; set; } = [];
    public List<string> Remove { get; set; } = [];
}

/// <summary>Progress of one phase in bytes; Remaining is null while the rate is 0.</summary>
public sealed record InstallProgress(long Done, long Total, string File, double BytesPerSecond, string Phase)
{
    public TimeSpan? Remaining => BytesPerSecond > 0
        ? TimeSpan.FromSeconds(Math.Max(0, Total - Done) / BytesPerSecond) : null;
}

public sealed class SignatureException(string message) : Exception(message);

public sealed class GameRunningException()
    : Exception("Das Spiel läuft noch – bitte zuerst beenden.");

public sealed class NotEnoughSpaceException(long need, long free, string drive)
    : IOException($"Zu wenig Platz auf {drive}: benötigt {need / 1e9:0.0} GB, frei {free / 1e9:0.0} GB");
