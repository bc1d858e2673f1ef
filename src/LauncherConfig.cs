using System.Text.Json;

namespace Zalrato.Launcher;

/// <summary>Einstellungen des Launchers (config.json im eigenen Ordner).</summary>
public sealed class LauncherConfig
{
    /// <summary>Ordner des Launchers: Einstellungen, konto.dat, cache/ und update/.</summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ShiftlineRP-Launcher");

    private static string FilePath => Path.Combine(Folder, "config.json");

    public string InstallDir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShiftlineRP");
    /// <summary>Eigene Ablage für Downloads; null = im Spielordner.</summary>
    public string? TempDir { get; set; }
    /// <summary>Veröffentlichungsdienst.</summary>
    public string BaseUrl { get; set; } = "https://releases.example/";
    /// <summary>0 = unbegrenzt.</summary>
    public int BandwidthKBps { get; set; }
    /// <summary>Leer = AccountClient.DefaultSite.</summary>
    public string? AccountSiteOverride { get; set; }
    public bool AutoUpdate { get; set; }
    /// <summary>Entwicklung: Spielen ohne Konto und Beitrittszeichen.</summary>
    public bool AllowGuest { get; set; }
    /// <summary>host:port; leer = der Server aus dem Manifest.</summary>
    public string? Server { get; set; }

    /// <summary>Fehlt die Datei oder ist sie unlesbar, gelten die Standardwerte.</summary>
    public static LauncherConfig Load()
    {
        try { return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(FilePath), Installer.Json) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Installer.Json));
    }
}
