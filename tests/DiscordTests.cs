/*
 * Runs DiscordService against a local Discord server reached through XDG_RUNTIME_DIR and checks
 * that presence shows the launcher, then the game, and that the user id is learned. It also checks
 * that AccountLinkService posts each Steam and Discord pair to the TempSite site only once. The
 * environment variable is process-wide, so the class joins the "env" collection and Dispose
 * restores the previous value.
 */
using System.Diagnostics;
using DiscordClient;
using StalkerLauncher.Models;
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

/// <summary>
/// DiscordService against the Discord stand-in in a temp folder that XDG_RUNTIME_DIR names (the
/// package looks there first), and AccountLinkService against the site stand-in.
/// </summary>
[Collection("env")]
public sealed class DiscordTests : IDisposable
{
    private const ulong UserId = 123456789012345678;
    private readonly string _dir = Directory.CreateTempSubdirectory("discord-").FullName;
    /// <summary>
    /// The previous value may be null, and setting null on restore unsets the variable.
    /// </summary>
    private readonly string? _before = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");

    public DiscordTests() => Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", _before);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Polls every 50 ms for up to 10 seconds and fails with "timed out" after that.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(50);
        }
    }

    [Fact]
    public void ShowsLauncherThenGameAndLearnsTheUser()
    {
        using var discord = Discord.Start(_dir, UserId);
        using var service = new DiscordService();
        Until(() => service.UserId != 0 && discord.Activities.Count > 0);
        Assert.Equal(UserId, service.UserId);
        // The first activity's buttons must hold the site and download URLs in this order.
        Assert.Equal([DiscordService.SiteUrl, DiscordService.DownloadUrl],
            discord.Activities[0]!["buttons"]!.AsArray().Select(b => (string?)b!["url"]));
        // The final assertion expects exactly two activities, so this refresh must not send one.
        service.RefreshActivity(); // unchanged: nothing is sent

        // A process under the game's name: a copy of sleep.
        var exe = Path.Combine(_dir, GameProcess.Name);
        // Copying /bin/sleep ties this test to systems that have that binary.
        File.Copy("/bin/sleep", exe);
        using var game = Process.Start(exe, "30");
        try
        {
            service.RefreshActivity();
            Until(() => discord.Activities.Count > 1);
        }
        finally
        {
            // Killing the process and waiting for it to exit ensures nothing holds the copy when
            // Dispose deletes the folder.
            game.Kill();
            game.WaitForExit();
        }
        Assert.Equal(["launcher", "game"], discord.Activities.Select(a => (string?)a!["assets"]!["large_image"]));
    }

    /// <summary>
    /// Only SteamId matters to linking, and the mod method throws if it is reached.
    /// </summary>
    private sealed class FakeSteam : ISteamService
    {
        public ulong SteamId { get; set; }
        public bool IsReady => true;
        public string Problem => "";
        public bool Initialize() => true;
        public Task<IReadOnlyList<string>> EnsureModsAsync(IReadOnlyList<WorkshopMod> mods, IProgress<ModProgress> progress,
            CancellationToken cancellationToken = default, bool checkForUpdate = false) => throw new NotSupportedException();
        public bool IsInstalled(ulong id) => false;
        public void Unsubscribe(ulong id) { }
        public void Dispose() { }
    }

    [Fact]
    public void TryLink_PostsEachPairOnce()
    {
        using var t = new TempSite();
        using var api = t.Api();
        var steam = new FakeSteam { SteamId = TempSite.Strelok };
        var link = new AccountLinkService(api, steam, () => UserId);
        // The profile's discord_id is read under the site's lock, keyed by the SteamID64 text.
        string? Stored(string steamId) => t.Site.Locked(() => (string?)t.Site.Data["profiles"]?[steamId]?["discord_id"]);

        link.TryLink();
        // TryLink posts in the background, so the stored value is polled for.
        Until(() => Stored("76561198000000001") != null);
        Assert.Equal(UserId.ToString(), Stored("76561198000000001"));

        // A second post of the same pair would write the id back over the mark.
        t.Site.Locked(() => t.Site.Data["profiles"]!["76561198000000001"]!["discord_id"] = "mark");
        link.TryLink();
        steam.SteamId = 76561198000000002;
        link.TryLink();
        // Waiting for the new id's post also gives a repeated post of the first pair time to land,
        // which makes the "mark" check meaningful.
        Until(() => Stored("76561198000000002") != null);
        Assert.Equal("mark", Stored("76561198000000001"));
    }
}
