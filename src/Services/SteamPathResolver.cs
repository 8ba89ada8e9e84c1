using System.IO;

namespace StalkerLauncher.Services;

/// <summary>
/// Находит папку DayZ и её Workshop: папка Steam из реестра, библиотека с игрой из
/// <c>steamapps\libraryfolders.vdf</c>.
/// </summary>
public sealed class SteamPathResolver
{
    private const string AppId = "221100";

    private readonly string? _steamFolder;

    /// <param name="steamFolder">Steam's folder; null reads it from the registry.</param>
    public SteamPathResolver(string? steamFolder = null)
    {
        _steamFolder = steamFolder;
    }

    /// <summary>Fills GamePath and WorkshopPath; without Steam the settings stay as they are.</summary>
    public void Resolve(LauncherSettings settings)
    {
        var steam = _steamFolder ?? RegistrySteamPath();
        if (string.IsNullOrWhiteSpace(steam) || !Directory.Exists(steam)) return;
        var library = FindLibrary(steam);
        settings.GamePath = Path.Combine(library, "steamapps", "common", "DayZ");
        settings.WorkshopPath = Path.Combine(library, "steamapps", "workshop", "content", AppId);
    }

    private static string? RegistrySteamPath()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        // SteamPath is stored with forward slashes; GetFullPath turns them into backslashes.
        return key?.GetValue("SteamPath") is string path && path.Length > 0 ? Path.GetFullPath(path) : null;
    }

    /// <summary>
    /// The library whose "apps" lists DayZ; else the first one (Steam's own folder first) where
    /// steamapps\common\DayZ exists; else Steam's folder.
    /// </summary>
    private static string FindLibrary(string steam)
    {
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        int p = 0;
        var top = File.Exists(vdf) ? WorkshopAdoption.ParseBlock(File.ReadAllText(vdf), ref p, true) : null;
        List<string> libraries = [steam];
        // "libraryfolders" { "0" { "path" "…" "apps" { "221100" "…" } } }
        foreach (var entry in top?.FirstOrDefault(n => n.Children is not null)?.Children ?? [])
        {
            var fields = entry.Children ?? [];
            var path = fields.FirstOrDefault(c => c.Value is not null && WorkshopAdoption.Same(c.Key, "path"))?.Value?.Replace(@"\\", @"\");
            if (string.IsNullOrEmpty(path)) continue;
            if (fields.Any(c => c.Children is not null && WorkshopAdoption.Same(c.Key, "apps") && c.Children.Any(a => a.Key == AppId))) return path;
            libraries.Add(path);
        }
        return libraries.FirstOrDefault(l => Directory.Exists(Path.Combine(l, "steamapps", "common", "DayZ"))) ?? steam;
    }
}
