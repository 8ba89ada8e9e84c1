using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using StalkerLauncher.Localization;

namespace StalkerLauncher.Services;

/// <summary>
/// Проверяет папку игры, чинит настройку BattlEye и запускает DayZ с подключением к серверу.
/// </summary>
public sealed class GameLauncher
{
    private const string GameExe = "DayZ_x64.exe";
    private const string BattlEyeExe = "DayZ_BE.exe";

    /// <summary>The line of BELauncher.ini that names the exe BattlEye starts.</summary>
    private static readonly Regex ExeLine = new(@"^[ \t]*64BitExe[ \t]*=([^\r\n]*)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Запускает DayZ_BE.exe (или DayZ_x64.exe, если BattlEye выключен) в папке игры.
    /// </summary>
    /// <remarks>
    /// The cfg key for the display mode is unknown, so the display mode reaches the game only as
    /// <c>-window</c>: "window" adds it, "fullscreen" leaves it out even when the window option is
    /// on, and "as in game" leaves the choice to that option.
    /// </remarks>
    /// <exception cref="InvalidOperationException">A mod folder does not exist.</exception>
    public void Launch(LauncherSettings settings, string nick, IReadOnlyList<string> folders, string ip, int port)
    {
        var game = settings.GamePath!;
        // Folders may be full paths or relative to the game folder; Combine keeps a full path as it is.
        var missing = folders.Where(f => !Directory.Exists(Path.Combine(game, f))).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException(L.F(L.WorkshopModsMissing, string.Join(", ", missing)));

        var start = new ProcessStartInfo(Path.Combine(game, settings.NoBattlEye ? GameExe : BattlEyeExe))
        {
            WorkingDirectory = game,
            // Only an elevated start goes through the shell; ArgumentList is quoted on both paths.
            UseShellExecute = settings.RunAsAdmin,
            Verb = settings.RunAsAdmin ? "runas" : string.Empty,
        };
        var args = start.ArgumentList;
        args.Add("-connect=" + ip);
        args.Add("-port=" + port);
        args.Add("-name=" + nick);
        if (folders.Count > 0) args.Add("-mod=" + string.Join(';', folders));
        if (settings.DisplayMode == "window" || (settings.Window && settings.DisplayMode != "fullscreen")) args.Add("-window");
        if (settings.NoPause) args.Add("-noPause");
        if (settings.NoSplash) args.Add("-nosplash");
        if (settings.NoBenchmark) args.Add("-noBenchmark");
        using var _ = Process.Start(start);
    }

    /// <summary>
    /// Если BattlEye\BELauncher.ini не называет DayZ_x64.exe, исправляет его и возвращает имя
    /// файла; иначе (или когда исправить не вышло) — null.
    /// </summary>
    public static string? RepairBattlEye(LauncherSettings settings)
    {
        var ini = IniPath(settings);
        if (ini is null || !File.Exists(ini)) return null;   // нет файла — скажет FindProblem
        try
        {
            var text = File.ReadAllText(ini);
            var hit = ExeLine.Match(text);
            if (hit.Success && IsGameExe(hit)) return null;
            text = hit.Success
                ? text.Remove(hit.Index, hit.Length).Insert(hit.Index, "64BitExe=" + GameExe)
                : text.TrimEnd('\r', '\n') + "\r\n64BitExe=" + GameExe + "\r\n";
            File.WriteAllText(ini, text);
            return Path.GetFileName(ini);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// null, когда игру можно запускать; иначе текст для игрока: нет папки или файла игры,
    /// или BattlEye настроен на другую игру.
    /// </summary>
    public static string? FindProblem(LauncherSettings settings)
    {
        var game = settings.GamePath;
        if (string.IsNullOrWhiteSpace(game) || !Directory.Exists(game))
            return L.F(L.GameFileMissing, string.IsNullOrWhiteSpace(game) ? "DayZ" : game);

        // Without BattlEye only the game's own exe is needed.
        string[] needed = settings.NoBattlEye ? [GameExe]
            : [GameExe, BattlEyeExe, Path.Combine("BattlEye", "BEClient_x64.dll"), Path.Combine("BattlEye", "BELauncher.ini")];
        foreach (var file in needed)
        {
            var path = Path.Combine(game, file);
            if (!File.Exists(path)) return L.F(L.GameFileMissing, path);
        }

        if (settings.NoBattlEye) return null;
        // RepairBattlEye has run before: an ini still naming another exe could not be written.
        var ini = IniPath(settings)!;
        var hit = ExeLine.Match(File.ReadAllText(ini));
        return hit.Success && IsGameExe(hit) ? null : L.F(L.BattlEyeForeign, ini);
    }

    private static string? IniPath(LauncherSettings settings) =>
        string.IsNullOrWhiteSpace(settings.GamePath) ? null : Path.Combine(settings.GamePath, "BattlEye", "BELauncher.ini");

    private static bool IsGameExe(Match hit) => string.Equals(hit.Groups[1].Value.Trim(), GameExe, StringComparison.OrdinalIgnoreCase);
}
