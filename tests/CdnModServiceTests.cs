/*
 * Lays out a CDN on disk and checks CdnModService.EnsureModAsync against it. Each file body is
 * stored under objects/<first two hex digits>/<sha256>, a versioned manifest lists path, size and
 * hash for each file, and an index maps the mod's folder to that manifest. Each test gets its own
 * TempSite and builds a service writing into a temp mods folder with a separate state folder. The
 * cases are a fresh download with stray cleanup, resuming a .part file, rejecting a bad hash,
 * moving past a stalled base, and reading the published id from meta.cpp.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using StalkerLauncher.Localization;
using StalkerLauncher.Models;
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

/// <summary>CdnModService.EnsureModAsync over the site stand-in's CDN, one base, temp folders.</summary>
public sealed class CdnModServiceTests : IDisposable
{
    /// <summary>
    /// The service finds the index entry through this folder name.
    /// </summary>
    private static readonly WorkshopMod Mod = new() { Name = "@STALKER_RP", Source = ModSource.Cdn };

    /// <summary>
    /// The pbo is 5000 bytes of i*7 cut to a byte, which repeats every 256 bytes, and it is large
    /// enough for the resume test to split at byte 2000.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Files = new()
    {
        ["meta.cpp"] = "protocol = 1;\npublishedid = 3827154403;\n"u8.ToArray(),
        ["mod.cpp"] = "name = \"STALKER RP\";\n"u8.ToArray(),
        ["addons/stalker.pbo"] = [.. Enumerable.Range(0, 5000).Select(i => (byte)(i * 7))],
    };

    private readonly TempSite _t = new();

    public CdnModServiceTests()
    {
        foreach (var bytes in Files.Values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ObjectPath(bytes))!);
            File.WriteAllBytes(ObjectPath(bytes), bytes);
        }
        // Anonymous members serialise with lowercase names, which the manifest reader is expected
        // to accept.
        var files = Files.Select(f => new { path = f.Key, size = f.Value.Length, sha256 = Sha(f.Value) });
        Write("mods/rp/1.json", new { schemaVersion = 1, version = "1", objects = "objects/", files });
        // The entry's version "1" matches the manifest's, and size and fileCount are totals over
        // all three files.
        var entry = new { folder = "@STALKER_RP", slug = "stalker-rp", manifest = "mods/rp/1.json", version = "1",
                          size = Files.Values.Sum(b => b.Length), fileCount = Files.Count };
        Write("mods/index.json", new { schemaVersion = 1, mods = new[] { entry } });
    }

    public void Dispose() => _t.Dispose();

    private string ModDir => Path.Combine(_t.Dir, "mods", "@STALKER_RP");

    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// The first two hex digits make up the shard folder, so a hash beginning "ab" is stored at
    /// objects/ab/&lt;hash&gt;.
    /// </summary>
    private string ObjectPath(byte[] bytes) => Path.Combine(_t.Site.CdnDir, "objects", Sha(bytes)[..2], Sha(bytes));

    private void Write(string path, object json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_t.Site.CdnDir, path))!);
        File.WriteAllText(Path.Combine(_t.Site.CdnDir, path), JsonSerializer.Serialize(json));
    }

    /// <summary>
    /// This uses a single base, the TempSite CDN, and keeps the state folder outside the mods
    /// folder.
    /// </summary>
    private CdnModService Service() => new(Path.Combine(_t.Dir, "mods"), [_t.Cdn], Path.Combine(_t.Dir, "state"));

    /// <summary>
    /// The list is locked on each report in case reports arrive from more than one thread.
    /// </summary>
    private sealed class Sink : IProgress<ModProgress>
    {
        public readonly List<ModProgress> All = [];
        public void Report(ModProgress p) { lock (All) All.Add(p); }
    }

    [Fact]
    public async Task Ensure_DownloadsDropsStraysThenFindsTheModIntact()
    {
        // old/stray.pbo is not in the manifest, so the run must remove the whole old folder.
        Directory.CreateDirectory(Path.Combine(ModDir, "old"));
        File.WriteAllText(Path.Combine(ModDir, "old", "stray.pbo"), "left over");
        var progress = new Sink();
        using (var cdn = Service())
            Assert.Equal(ModDir, await cdn.EnsureModAsync(Mod, 0, 1, progress));
        foreach (var (path, bytes) in Files)
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(ModDir, path)));
        Assert.False(Directory.Exists(Path.Combine(ModDir, "old")));
        var total = (ulong)Files.Values.Sum(b => b.Length);
        // The final report must show 100% with bytes done and total both equal to the sum of the
        // three file lengths.
        Assert.Equal((100.0, total, total), (progress.All[^1].Percent, progress.All[^1].BytesDone, progress.All[^1].BytesTotal));

        // Without its manifest on the CDN, the second run can only pass on what it kept.
        File.Delete(Path.Combine(_t.Site.CdnDir, "mods/rp/1.json"));
        using var again = Service();
        Assert.Equal(ModDir, await again.EnsureModAsync(Mod, 0, 1, new Sink()));
    }

    [Fact]
    public async Task Ensure_ResumesAPartFromWhereItStopped()
    {
        var pbo = Files["addons/stalker.pbo"];
        var target = Path.Combine(ModDir, "addons", "stalker.pbo");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A partial file is named after its target plus the first 12 hex digits of its hash, and
        // here it holds the first 2000 correct bytes.
        File.WriteAllBytes($"{target}.{Sha(pbo)[..12]}.part", pbo[..2000]);
        // The CDN's copy now starts with other bytes: only a ranged request for the rest ends right.
        var spoiled = (byte[])pbo.Clone();
        Array.Fill(spoiled, (byte)1, 0, 2000);
        File.WriteAllBytes(ObjectPath(pbo), spoiled);

        using var cdn = Service();
        await cdn.EnsureModAsync(Mod, 0, 1, new Sink());
        Assert.Equal(pbo, File.ReadAllBytes(target));
        // After completion no .part file may remain anywhere under the mod folder.
        Assert.Empty(Directory.GetFiles(ModDir, "*.part", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Ensure_RefusesAnObjectFailingItsHash()
    {
        // The reversed bytes keep the same length but give a different hash, so only the hash
        // check can catch them.
        File.WriteAllBytes(ObjectPath(Files["mod.cpp"]), [.. Files["mod.cpp"].Reverse()]);
        using var cdn = Service();
        var e = await Assert.ThrowsAnyAsync<IOException>(() => cdn.EnsureModAsync(Mod, 0, 1, new Sink()));
        // The error carries the localised hash-mismatch text naming the file, and the bad file
        // must not be placed.
        Assert.Equal(L.F(L.CdnHashMismatch, "mod.cpp"), e.Message);
        Assert.False(File.Exists(Path.Combine(ModDir, "mod.cpp")));
    }

    /// <summary>
    /// The 180-second timeout bounds how long the service may wait on the stalled base before
    /// trying the next.
    /// </summary>
    [Fact(Timeout = 180_000)]
    public async Task Ensure_LeavesABaseThatNeverAnswersAnObject()
    {
        // The first base sends everything but objects on to the site, and holds object requests unanswered.
        var stuck = new TcpListener(IPAddress.Loopback, 0);
        stuck.Start();
        var held = new List<TcpClient>();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await stuck.AcceptTcpClientAsync();
                var buffer = new byte[4096];
                // Only the first read is parsed, and the request target is the second token of the
                // request line.
                var path = Encoding.ASCII.GetString(buffer, 0, await client.GetStream().ReadAsync(buffer)).Split(' ')[1];
                // Clients are kept referenced so that unanswered connections stay open until the
                // finally block disposes them.
                lock (held) held.Add(client);
                if (!path.Contains("/objects/"))
                    await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 302 Found\r\nLocation: {_t.Cdn}{path[1..]}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            }
        });
        try
        {
            // The stalled base is listed first, so it is tried before the working one.
            using var cdn = new CdnModService(Path.Combine(_t.Dir, "mods"), [$"http://{stuck.LocalEndpoint}/", _t.Cdn],
                Path.Combine(_t.Dir, "state"));
            Assert.Equal(ModDir, await cdn.EnsureModAsync(Mod, 0, 1, new Sink()));
            Assert.Equal(Files["mod.cpp"], File.ReadAllBytes(Path.Combine(ModDir, "mod.cpp")));
        }
        finally
        {
            // Stopping the listener makes the accept loop throw, and that discarded task simply
            // ends.
            stuck.Stop();
            lock (held) held.ForEach(c => c.Dispose());
        }
    }

    [Fact]
    public async Task PublishedWorkshopId_FromMetaCpp()
    {
        using var cdn = Service();
        // The expected value is the publishedid line written into meta.cpp.
        Assert.Equal(3827154403UL, await cdn.PublishedWorkshopIdAsync("@STALKER_RP"));
    }
}
