using System.Text.Json.Nodes;
using LauncherSite;
using StalkerLauncher.Services;

namespace StalkerLauncher.Tests;

/// <summary>The site stand-in on a free port over a temp data folder, with settings beside it.</summary>
internal sealed class TempSite : IDisposable
{
    public const ulong Strelok = 76561198000000001, Other = 76561198000000002;

    private const string Json = """
        {"key": "LAUNCHER_API_KEY_PLACEHOLDER", "nick_taken": "taken by another stalker",
         "skins": [{"id": "m1", "name": "Stalker", "gender": "male"}, {"id": "f1", "name": "Scout", "gender": "female"}],
         "promos": {"ZONE": {"owner": "Sidorovich"}, "OLD": {"reason": "code expired"}}}
        """;

    public readonly string Dir = Directory.CreateTempSubdirectory("site").FullName;
    public readonly Site Site;
    public readonly SettingsStore Store;

    public TempSite()
    {
        File.WriteAllText(Path.Combine(Dir, "site.json"), Json);
        Site = Site.Start(Dir);
        Store = new SettingsStore(Path.Combine(Dir, "settings.json"));
    }

    public string Cdn => Site.Address + "cdn/";

    public ApiClient Api() => new(Site.Address + "api/launcher");

    public ProfileService Profile(ulong steamId) => new(Api(), Store, () => steamId, () => 0);

    public void Set(string key, string json) => Site.Locked(() => Site.Data[key] = JsonNode.Parse(json));

    public void Dispose()
    {
        Site.Dispose();
        Directory.Delete(Dir, true);
    }
}
