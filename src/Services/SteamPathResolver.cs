using System.IO;
using System.Text.RegularExpressions;

namespace StalkerLauncher.Services;

/// <summary>
/// Находит папку DayZ и её Workshop: папка Steam из реестра, библиотека с игрой из
/// <c>steamapps\libraryfolders.vdf</c>.
/// </summary>
public sealed class SteamPathResolver
{
    private const string AppId = "221100";

    /// <summary>A quoted KeyValues string (group 1, still escaped) or a brace.</summary>
    private static readonly Regex Token = new(@"""((?:\\.|[^""\\])*)""|[{}]", RegexOptions.CultureInvariant);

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
        var root = File.Exists(vdf) ? Parse(File.ReadAllText(vdf)) : [];
        List<string> libraries = [steam];
        // One top-level block: "libraryfolders" now, "LibraryFolders" before 2021.
        foreach (var (key, value) in root.Values.OfType<Dictionary<string, object>>().FirstOrDefault() ?? [])
        {
            if (!int.TryParse(key, out _)) continue;   // the old shape also holds TimeNextStatsReport and the like
            var entry = value as Dictionary<string, object>;
            // New shape: "0" { "path" "…" "apps" { "221100" "…" } }; old shape: "1" "D:\\Lib".
            if ((entry is null ? value : entry.GetValueOrDefault("path")) is not string path || path.Length == 0) continue;
            if (entry?.GetValueOrDefault("apps") is Dictionary<string, object> apps && apps.ContainsKey(AppId)) return path;
            libraries.Add(path);
        }
        return libraries.FirstOrDefault(l => Directory.Exists(Path.Combine(l, "steamapps", "common", "DayZ"))) ?? steam;
    }

    /// <summary>KeyValues text as nested dictionaries, keys case-insensitive.</summary>
    private static Dictionary<string, object> Parse(string text)
    {
        var tokens = Token.Matches(text);
        int i = 0;
        return Block(tokens, ref i);
    }

    private static Dictionary<string, object> Block(MatchCollection tokens, ref int i)
    {
        var node = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        while (i + 1 < tokens.Count && tokens[i].Groups[1].Success)
        {
            var key = Unescape(tokens[i++]);
            var value = tokens[i++];
            node[key] = value.Groups[1].Success ? Unescape(value)
                : value.Value == "{" ? Block(tokens, ref i) : string.Empty;
        }
        i++;   // the closing brace
        return node;
    }

    private static string Unescape(Match token) => token.Groups[1].Value.Replace(@"\\", @"\");
}
