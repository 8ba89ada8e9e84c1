namespace StalkerLauncher.Services;

/// <summary>
/// Адреса сайта и версия лаунчера. Переменная окружения <c>LAUNCHER_SITE</c> (например
/// <c>http://127.0.0.1:5080/</c>) переносит API и CDN на другой сайт: API становится
/// <c>&lt;site&gt;api/launcher</c>, CDN — <c>&lt;site&gt;cdn/</c>.
/// </summary>
public static class AppConfig
{
    /// <summary>Версия сборки из файла проекта, три числа: 1.0.0.</summary>
    public static string LauncherVersion { get; } =
        typeof(AppConfig).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private static string? Site =>
        Environment.GetEnvironmentVariable("LAUNCHER_SITE") is { Length: > 0 } site
            ? site.TrimEnd('/') + "/"
            : null;

    public static string ApiBase => Site is null ? "https://launcher-api.example/api/launcher" : Site + "api/launcher";

    public static string ApiVersion => ApiBase + "?version";
    public static string ApiMods => ApiBase + "?mods";
    public static string ApiServers => ApiBase + "?servers";

    /// <summary>Already holds a query part: callers append <c>&amp;limit=</c>.</summary>
    public static string ApiNews => ApiBase + "?news";

    /// <summary>Built-in CDN bases, each ending in '/'.</summary>
    public static string[] CdnBases => Site is null ? ["https://gamehub.example/cdn/"] : [Site + "cdn/"];

    /// <summary>Steam's web API, ending in '/'; under <c>LAUNCHER_SITE</c> the stand-in's <c>steam/</c>.</summary>
    public static string SteamWebApi => Site is null ? "https://api.steampowered.com/" : Site + "steam/";

    /// <summary>Приложение Discord, от имени которого показывается статус игрока.</summary>
    public const string DiscordApplicationId = "1310000000000000000";
}
