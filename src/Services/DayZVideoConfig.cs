using System.IO;
using System.Text.RegularExpressions;

namespace StalkerLauncher.Services;

/// <summary>
/// Настройки видео, выбранные в лаунчере, в конфиге движка DayZ (<c>DayZ_X64.cfg</c> в папке
/// профиля, строки <c>key=value;</c>).
/// </summary>
/// <remarks>
/// The cfg key for the display mode is unknown, so the display mode is not written here: it
/// reaches the game as <c>-window</c> (see <see cref="GameLauncher.Launch"/>).
/// </remarks>
public static class DayZVideoConfig
{
    private const string FileName = "DayZ_X64.cfg";

    /// <summary>Cfg keys and values to write for the player's choices; "as in game" adds nothing.</summary>
    public static Dictionary<string, string> Wanted(LauncherSettings settings)
    {
        var wanted = new Dictionary<string, string>();
        if (settings.Resolution.Split('x') is [var w, var h] && int.TryParse(w, out _) && int.TryParse(h, out _))
        {
            wanted["Resolution_W"] = w;
            wanted["Resolution_H"] = h;
        }
        if (settings.VSync is "on" or "off") wanted["vsync"] = settings.VSync == "on" ? "1" : "0";
        return wanted;
    }

    /// <summary>
    /// Writes <see cref="Wanted"/> into the cfg, keeping every other line; a key the cfg lacks is
    /// added at its end. No cfg yet (the game has not run) — nothing to change.
    /// </summary>
    public static void Apply(LauncherSettings settings, string? folder = null)
    {
        var path = Path.Combine(folder ?? DayZLastServer.ProfileFolder, FileName);
        if (!File.Exists(path)) return;
        var text = File.ReadAllText(path);
        var before = text;
        foreach (var (key, value) in Wanted(settings))
        {
            var line = key + "=" + value + ";";
            var hit = Line(key).Match(text);
            text = hit.Success
                ? text.Remove(hit.Index, hit.Length).Insert(hit.Index, line)
                : text.TrimEnd('\r', '\n') + "\r\n" + line + "\r\n";
        }
        // Backed up once beside the cfg, written through a temporary file.
        if (text != before) DayZLastServer.Save(path, System.Text.Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// What the cfg holds now, in the encodings of <see cref="LauncherSettings"/>: "" where it
    /// says nothing.
    /// </summary>
    public static (string Resolution, string VSync) Current(string? folder = null)
    {
        var path = Path.Combine(folder ?? DayZLastServer.ProfileFolder, FileName);
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ("", ""); }
        string Value(string key) => Line(key).Match(text).Groups[1].Value.Trim();
        var (w, h) = (Value("Resolution_W"), Value("Resolution_H"));
        var resolution = w.Length > 0 && h.Length > 0 ? w + "x" + h : "";
        var vsync = Value("vsync") switch { "0" => "off", "" => "", _ => "on" };
        return (resolution, vsync);
    }

    /// <summary>The whole line of a key, its value (up to ';') in group 1.</summary>
    private static Regex Line(string key) => new(@"^[ \t]*" + key + @"[ \t]*=([^;\r\n]*);?[^\r\n]*",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
}
