/*
 * Checks that ApiClient's readers turn the JSON served by TempSite into server, news, skin and mod
 * models, and that they accept several response shapes and skip entries they cannot read.
 */
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

/// <summary>ApiClient's list readers over the site stand-in; AppConfig follows LAUNCHER_SITE.</summary>
[Collection("env")]
public sealed class ApiClientReadersTests : IDisposable
{
    /// <summary>
    /// game_port is expected as Port, port as QueryPort, and players with max_players as the
    /// Population text "5/60".
    /// </summary>
    private const string Server =
        """{"name": "Zone", "ip": "127.0.0.1", "game_port": 2302, "port": 27016, "players": 5, "max_players": 60}""";

    private readonly TempSite _t = new(true);

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Each case must give exactly one server: a bare array, an object whose "servers" array sits
    /// beside another key, and a lone object outside any array.
    /// </summary>
    [Theory]
    [InlineData("[S]")]
    [InlineData("""{"data": "none", "servers": [S]}""")]
    [InlineData("S")]
    public async Task Servers_InEveryShape(string shape)
    {
        // Replace is case-sensitive, so the lowercase "servers" key is left alone and only the
        // capital placeholder becomes the server JSON.
        _t.Set("servers", shape.Replace("S", Server));
        var s = Assert.Single(await _t.Api().GetServersAsync());
        Assert.Equal(("Zone", "127.0.0.1", 2302, 27016, "5/60"), (s.Name, s.Ip, s.Port, s.QueryPort, s.Population));
    }

    [Fact]
    public async Task NewsSkinsAndMods()
    {
        _t.Set("news", """
            [{"id": 2, "title": "Blowout", "date": "2026-12-10T18:00:00+03:00", "markdown": "**soon**", "images": ["a.png", 1]},
             {"id": "1", "title": "Open", "date": "not a date"}]
            """);
        _t.Set("mods", """
            [{"id": "1559212036", "name": "@CF"}, {"id": 1564026768, "name": "@Trader"},
             {"id": "cf", "name": "@Bad"}, {"id": null, "name": "@Null"}, {"name": "@NoId"}]
            """);
        using var api = _t.Api();

        // An argument of 1 returns one item and 5 returns both, so the argument caps the count.
        var news = Assert.Single(await api.GetNewsAsync(1));
        Assert.Equal((2L, "Blowout", "**soon**"), (news.Id, news.Title, news.Markdown));
        // 18:00 at +03:00 is 15:00 UTC, and the number 1 in the images array is dropped, leaving
        // only "a.png".
        Assert.Equal(new DateTimeOffset(2026, 12, 10, 15, 0, 0, TimeSpan.Zero), news.Date);
        Assert.Equal(["a.png"], news.Images);
        var open = (await api.GetNewsAsync(5))[1];
        // The string id "1" reads as 0, and the unparseable date reads as null instead of failing
        // the item.
        Assert.Equal((0L, "Open", null), (open.Id, open.Title, open.Date));

        var skins = await api.GetSkinsAsync();
        Assert.Equal(["m1:male", "f1:female"], skins.Select(s => s.Id + ":" + s.Gender));

        var mods = await api.GetModsAsync();
        // Ids given as numbers or digit strings are kept, while "cf", null and missing ids are
        // dropped without error.
        Assert.Equal(["1559212036 @CF", "1564026768 @Trader"], mods.Select(m => $"{m.Id} {m.Name}"));
    }
}
