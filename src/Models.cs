using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zalrato.Launcher;

/// <summary>One file of a staging manifest.</summary>
public sealed record FileEntry(
    [property: JsonPropertyName("p")] string P,
    [property: JsonPropertyName("s")] long S,
    [property: JsonPropertyName("h")] string H,
    [property: JsonPropertyName("k")] string? K = null);

/// <summary>A pack of many small files.</summary>
public sealed record PackEntry(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("s")] long S,
    [property: JsonPropertyName("h")] string H);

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
