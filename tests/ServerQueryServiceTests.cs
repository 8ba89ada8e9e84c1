/*
 * Tests ServerQueryService against a local query-port server that QueryPort.Start opens on a free
 * port. A mod list long enough to span several datagrams must come back decoded and in the
 * server's order. A silent port is skipped in favour of the next one, and when no port answers the
 * service throws ServerUnreachableException. Mods without a workshop number become CDN mods unless
 * their name loosely matches the project's build, which then takes the given current number. A
 * separate class reads workshop item details from the test site.
 */
using System.Net;
using System.Net.Sockets;
using DayZQueryPort;
using StalkerLauncher.Localization;
using StalkerLauncher.Models;
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

public class ServerQueryServiceTests
{
    private const ulong OurId = 3827154403;
    /// <summary>
    /// A short timeout keeps the tests that wait on silent ports quick.
    /// </summary>
    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(300);

    /// <summary>Encoded, ids and names hold the bytes 00, 01 and FF; long enough to be split.</summary>
    private static readonly (ulong id, string name)[] Long =
        [.. Enumerable.Range(0, 40).Select(i => ((ulong)0x01FF00FF01 << (i % 24), $"@Mod\0number\u0001{i} with a longer name"))];

    private static readonly (ulong id, string name)[] Mods =
        [(76561198000000001, "@CF"), (0, "@STALKER_RP"), (0, "@Локальный мод"), .. Long];

    private static int PortOf(UdpClient udp) => ((IPEndPoint)udp.Client.LocalEndPoint!).Port;

    /// <summary>
    /// A bound socket that never replies, so requests to its port wait out the timeout.
    /// </summary>
    private static UdpClient Silent() => new(new IPEndPoint(IPAddress.Loopback, 0));

    [Fact]
    public async Task ServerModsComeDecodedInTheServersOrder()
    {
        using var server = QueryPort.Start(0, Mods);

        var mods = await new ServerQueryService().GetServerModsAsync("127.0.0.1", [server.Port], [OurId, 42]);

        // More than one datagram shows that the list was split and reassembled.
        Assert.True(server.LastDatagrams > 1);
        // Our build listed without a number gets our current one; other number-less mods are the CDN's.
        Assert.Equal(
            [(76561198000000001UL, "@CF", ModSource.Workshop), (OurId, "@STALKER_RP", ModSource.Workshop),
             (0UL, "@Локальный мод", ModSource.Cdn), .. Long.Select(m => (m.id, m.name, ModSource.Workshop))],
            mods.Select(m => (m.Id, m.Name, m.Source)));
    }

    [Fact]
    public async Task SilentPortIsPassedOverForTheNextOne()
    {
        using var silent = Silent();
        using var server = QueryPort.Start(0, Mods);

        // The silent port comes first, so the service has to time out on it and then go on to the
        // next.
        var mods = await new ServerQueryService(Short).GetServerModsAsync("127.0.0.1", [PortOf(silent), server.Port], []);

        Assert.Equal(Mods.Length, mods.Count);
        // Without our numbers, our build listed without one stays a CDN mod.
        Assert.Equal((0UL, ModSource.Cdn), (mods[1].Id, mods[1].Source));
    }

    [Fact]
    public async Task NoPortAnsweringIsUnreachable()
    {
        using var a = Silent();
        using var b = Silent();

        var e = await Assert.ThrowsAsync<ServerUnreachableException>(() =>
            new ServerQueryService(Short).GetServerModsAsync("127.0.0.1", [PortOf(a), PortOf(b)], [OurId]));

        Assert.Equal(L.ServerUnreachable, e.Message);
    }

    /// <summary>
    /// Case, separators and a leading @ are ignored, but extra or missing characters are not.
    /// </summary>
    [Theory]
    [InlineData("@STALKER_RP", true)]
    [InlineData("stalker rp", true)]
    [InlineData("@Stalker-RP", true)]
    [InlineData("STALKER__R P", true)]
    [InlineData("@STALKER_RP2", false)]
    [InlineData("@STALKER", false)]
    [InlineData("", false)]
    public void OurBuildIsKnownByItsLoosenedName(string name, bool ours) =>
        Assert.Equal(ours, ServerQueryService.IsOurModName(name));
}

[Collection("env")]
public class ServerQueryWorkshopTests
{
    [Fact]
    public async Task WorkshopItemContentComesFromGetPublishedFileDetails()
    {
        // The static WorkshopItemContentAsync reaches this site through LAUNCHER_SITE, which
        // TempSite(true) sets; hence the env collection.
        using var t = new TempSite(true);
        t.Set("workshop", """
            {"3827154403": {"title": "STALKER RP", "file_size": 123456789012,
             "hcontent_file": "18000000000000000001", "time_updated": 1750000000}}
            """);

        // The content handle is above long.MaxValue, so it needs an unsigned value. The tuple is
        // the handle, the size and the update time.
        Assert.Equal((18000000000000000001UL, 123456789012L, 1750000000L),
            await ServerQueryService.WorkshopItemContentAsync(3827154403));
        // An id absent from the site's workshop data gives null.
        Assert.Null(await ServerQueryService.WorkshopItemContentAsync(1));
    }
}
