/*
 * Tests SteamService against a Steam replacement found through the LAUNCHER_STEAM folder, where
 * published/<id> holds each item's files. EnsureModsAsync subscribes to and downloads each item
 * into installed/<id>, then returns the folders in the order the mods were given. An unpublished
 * item makes it fail with an error that names the mod. The environment variable is set in the
 * constructor and restored in Dispose.
 */
using StalkerLauncher.Models;
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

/// <summary>Runs against the Steam stand-in, which lives in the folder LAUNCHER_STEAM names.</summary>
[Collection("env")]
public sealed class SteamServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("steam-").FullName;
    private readonly string? _before = Environment.GetEnvironmentVariable("LAUNCHER_STEAM");

    public SteamServiceTests()
    {
        // Item 111 keeps its file in a subfolder, so the test checks that nested paths are copied.
        foreach (var (id, file) in new[] { ("111", "addons/a.pbo"), ("222", "b.pbo") })
        {
            var path = Path.Combine(_dir, "published", id, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, id);
        }
        Environment.SetEnvironmentVariable("LAUNCHER_STEAM", _dir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LAUNCHER_STEAM", _before);
        Directory.Delete(_dir, true);
    }

    private static async Task<IReadOnlyList<string>> Ensure(params WorkshopMod[] mods)
    {
        using var steam = new SteamService();
        // Initialize has to succeed before EnsureModsAsync; Problem supplies the failure text for
        // the assertion.
        Assert.True(steam.Initialize(), steam.Problem);
        return await steam.EnsureModsAsync(mods, new Progress<ModProgress>());
    }

    [Fact]
    public async Task EnsureMods_SubscribesDownloadsAndKeepsOrder()
    {
        var folders = await Ensure(new WorkshopMod { Id = 222, Name = "B" }, new WorkshopMod { Id = 111, Name = "A" });

        Assert.Equal([Path.Combine(_dir, "installed", "222"), Path.Combine(_dir, "installed", "111")], folders);
        Assert.Equal("111", File.ReadAllText(Path.Combine(folders[1], "addons", "a.pbo")));
        // The subscriptions are sorted before comparing, since only the set is checked.
        Assert.Equal(["111", "222"], File.ReadAllLines(Path.Combine(_dir, "subscribed.txt")).Order());
    }

    [Fact]
    public async Task EnsureMods_UnpublishedItemFailsNamingTheMod()
    {
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Ensure(new WorkshopMod { Id = 111, Name = "A" }, new WorkshopMod { Id = 333, Name = "Пропавший" }));
        Assert.Contains("«Пропавший»", e.Message);
        // The message names the mod in guillemets and carries the failure's result name.
        Assert.Contains("FileNotFound", e.Message);
    }

    [Fact]
    public void Initialize_WithoutSteamExplainsWhy()
    {
        // With the variable unset, Initialize fails and leaves a non-empty Problem.
        Environment.SetEnvironmentVariable("LAUNCHER_STEAM", null);
        using var steam = new SteamService();
        Assert.False(steam.Initialize());
        Assert.False(string.IsNullOrWhiteSpace(steam.Problem));
    }
}
