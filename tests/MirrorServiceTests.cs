/*
 * Checks the order in which MirrorService picks its CDN addresses: a valid pair from the site,
 * else the pair saved in settings, else the built-in list. LastSource shows which source answered
 * each call. A site pair that is accepted is also written to the settings file, which a second
 * store reads back.
 */
using StalkerLauncher.Models;
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

/// <summary>MirrorService.ResolveAsync: the site's pair, then the saved pair, then the built-in list.</summary>
public sealed class MirrorServiceTests : IDisposable
{
    private static readonly string[] BuiltIn = ["https://gamehub.example/cdn/"];
    private readonly TempSite _t = new();

    public void Dispose() => _t.Dispose();

    [Fact]
    public async Task Resolve_SitePairThenSavedThenBuiltIn()
    {
        var mirrors = new MirrorService(_t.Api(), _t.Store, BuiltIn);
        // The addresses are trimmed and given a trailing slash, as the expected pair shows.
        _t.Set("mirrors", """{"primary": " https://cdn.gamehub.example/a ", "backup": "https://gamehub.example/b/"}""");
        string[] pair = ["https://cdn.gamehub.example/a/", "https://gamehub.example/b/"];
        Assert.Equal(pair, await mirrors.ResolveAsync());
        Assert.Equal(MirrorSource.Site, mirrors.LastSource);
        var saved = new SettingsStore(Path.Combine(_t.Dir, "settings.json")).Settings;
        Assert.Equal((pair[0], pair[1]), (saved.MirrorPrimary, saved.MirrorBackup));

        // With a primary on a host other than the built-in one, the site pair is not taken: the
        // saved pair is returned and the saved primary stays as it was.
        _t.Set("mirrors", """{"primary": "https://gamehub.example.evil/cdn/", "backup": "https://gamehub.example/b/"}""");
        Assert.Equal(pair, await mirrors.ResolveAsync());
        Assert.Equal((MirrorSource.Saved, pair[0]), (mirrors.LastSource, _t.Store.Settings.MirrorPrimary));

        _t.Site.Dispose();
        Assert.Equal(pair, await mirrors.ResolveAsync());
        Assert.Equal(MirrorSource.Saved, mirrors.LastSource);

        // A store over a file that does not exist has no saved pair, and the site is already down,
        // so only the built-in list remains.
        var fresh = new MirrorService(_t.Api(), new SettingsStore(Path.Combine(_t.Dir, "none.json")), BuiltIn);
        Assert.Equal(BuiltIn, await fresh.ResolveAsync());
        Assert.Equal(MirrorSource.BuiltIn, fresh.LastSource);
    }
}
