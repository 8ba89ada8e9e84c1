/*
 * Starts the test site over a temp data folder seeded with site.json, which holds a key, the
 * nick_taken message, two skins and two promo codes. Tests reach the site through Api, Profile and
 * Cdn, change its data through Set, and read the settings saved beside it through Store. Dispose
 * restores LAUNCHER_SITE if it was set, stops the site and deletes the folder.
 */
using System.Text.Json.Nodes;
using LauncherSite;
using StalkerLauncher.Services;

namespace StalkerLauncher.Tests;

/// <summary>The site stand-in on a free port over a temp data folder, with settings beside it.</summary>
internal sealed class TempSite : IDisposable
{
    /// <summary>
    /// Two Steam ids for two players, so one can take a nick the other wants.
    /// </summary>
    public const ulong Strelok = 76561198000000001, Other = 76561198000000002;

    private const string Json = """
        {"key": "LAUNCHER_API_KEY_PLACEHOLDER", "nick_taken": "taken by another stalker",
         "skins": [{"id": "m1", "name": "Stalker", "gender": "male"}, {"id": "f1", "name": "Scout", "gender": "female"}],
         "promos": {"ZONE": {"owner": "Sidorovich"}, "OLD": {"reason": "code expired"}}}
        """;

    public readonly string Dir = Directory.CreateTempSubdirectory("site").FullName;
    public readonly Site Site;
    public readonly SettingsStore Store;
    private readonly bool _asLauncherSite;
    private readonly string? _siteBefore = Environment.GetEnvironmentVariable("LAUNCHER_SITE");

    /// <param name="asLauncherSite">Points LAUNCHER_SITE at this site until Dispose (tests in the "env" collection).</param>
    public TempSite(bool asLauncherSite = false)
    {
        File.WriteAllText(Path.Combine(Dir, "site.json"), Json);
        Site = Site.Start(Dir);
        Store = new SettingsStore(Path.Combine(Dir, "settings.json"));
        // The assignment also records the flag, so Dispose restores LAUNCHER_SITE only when this
        // instance changed it.
        if (_asLauncherSite = asLauncherSite) Environment.SetEnvironmentVariable("LAUNCHER_SITE", Site.Address);
    }

    public string Cdn => Site.Address + "cdn/";

    public ApiClient Api() => new(Site.Address + "api/launcher");

    /// <summary>
    /// Each profile reports a fixed Steam id; the second delegate always returns 0.
    /// </summary>
    public ProfileService Profile(ulong steamId) => new(Api(), Store, () => steamId, () => 0);

    /// <summary>
    /// Parses the JSON and stores it under the key inside Site.Locked.
    /// </summary>
    public void Set(string key, string json) => Site.Locked(() => Site.Data[key] = JsonNode.Parse(json));

    public void Dispose()
    {
        if (_asLauncherSite) Environment.SetEnvironmentVariable("LAUNCHER_SITE", _siteBefore);
        Site.Dispose();
        Directory.Delete(Dir, true);
    }
}
