using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using StalkerLauncher.Localization;
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

/// <summary>
/// UpdateService against the site stand-in (LAUNCHER_SITE, hence the "env" collection), replacing an
/// exe in a temp folder. The archive's exe is xunit.core.dll, a real assembly whose file version is
/// announced as the new build.
/// </summary>
[Collection("env")]
public sealed class UpdateServiceTests : IDisposable
{
    private const string ExeName = "StalkerLauncher.exe";
    private static readonly byte[] OldExe = "old build"u8.ToArray();
    private static readonly string NewExePath = typeof(FactAttribute).Assembly.Location;
    private static readonly byte[] NewExe = File.ReadAllBytes(NewExePath);
    private static readonly string Build = BuildOf(NewExePath);

    private readonly string _root = Directory.CreateTempSubdirectory("update-test-").FullName;
    private readonly TempSite _t = new(true);
    private readonly string _exe;
    /// <summary>
    /// Paths that UpdateService asked to start, in order, in place of real process starts.
    /// </summary>
    private readonly List<string> _started = [];

    public UpdateServiceTests()
    {
        Directory.CreateDirectory(Path.Combine(_t.Site.CdnDir, "launcher"));
        Directory.CreateDirectory(Path.Combine(_root, "app"));
        _exe = Path.Combine(_root, "app", ExeName);
        // The current exe holds plain text, so any later difference in its bytes shows that it was
        // replaced.
        File.WriteAllBytes(_exe, OldExe);
    }

    public void Dispose()
    {
        _t.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task Check_FindsANewerBuild_NotTheCurrentOrAnOlderOne()
    {
        Announce(Build, Zip(ExeName, NewExe));
        var update = await Service().CheckAsync();
        Assert.Equal(Build, update!.Version);
        // The relative url in the update entry is resolved against the site's address.
        Assert.Equal(_t.Site.Address + "cdn/launcher/StalkerLauncher.zip", update.Url);
        Assert.Null(update.Blocked);

        // AppConfig.LauncherVersion is 1.0.0; "1.0.0.0" is the same version.
        foreach (var version in new[] { "1.0.0", "1.0.0.0", "0.9.9" })
        {
            Announce(version, Zip(ExeName, NewExe));
            Assert.Null(await Service().CheckAsync());
        }
    }

    [Fact]
    public async Task Check_MalformedAnswerOrSiteDown_ThrowsServerUnreachable()
    {
        // An unparseable version counts as a bad answer and is reported the same way as an
        // unreachable site.
        Announce("not a version", Zip(ExeName, NewExe));
        await Assert.ThrowsAsync<ServerUnreachableException>(() => Service().CheckAsync());

        _t.Site.Dispose();
        var e = await Assert.ThrowsAsync<ServerUnreachableException>(() => Service().CheckAsync());
        Assert.Equal(L.ServerUnreachable, e.Message);
    }

    [Fact]
    public async Task Apply_PutsTheNewExeInPlace_AndAsksForTheRestart()
    {
        Announce(Build, Zip(ExeName, NewExe));
        var update = await Service().CheckAsync();
        var progress = new LastValue();

        await Service().DownloadAndApplyAsync(update!, progress);

        // Progress ends at 100 once the download and the swap are done.
        Assert.Equal(100, progress.Value);
        Assert.Equal(NewExe, File.ReadAllBytes(_exe));
        // The restart target is the exe's own path, which now holds the new build.
        Assert.Equal([_exe], _started);
        // The old exe waits aside until the new one starts and checks for updates.
        Assert.Equal(OldExe, File.ReadAllBytes(_exe + ".old"));
        // Only the exe and its .old copy remain, so no download or unpacked files are left in the
        // folder.
        Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(_exe)!).Length);
        // A later check, as the new exe would run one, deletes the .old file.
        await Service().CheckAsync();
        Assert.False(File.Exists(_exe + ".old"));
    }

    [Theory]
    [InlineData("hash")]
    [InlineData("archive")]
    [InlineData("no exe")]
    [InlineData("build")]
    public async Task FailedUpdate_LeavesTheFolderAsItWas_AndGivesUpAfterThreeTries(string fault)
    {
        // For "build", 9.9.9 is announced while the archive's exe carries Build, so the check
        // after unpacking fails.
        var version = fault == "build" ? "9.9.9" : Build;
        var archive = fault switch
        {
            "archive" => "not a zip"u8.ToArray(),
            "no exe" => Zip("Other.exe", NewExe),
            _ => Zip(ExeName, NewExe),
        };
        // For "hash", the announced digest is 64 zeros, which differs from the archive's SHA-256.
        Announce(version, archive, fault == "hash" ? new string('0', 64) : null);
        var expected = fault switch
        {
            "hash" => L.UpdateHashMismatch,
            "archive" => L.UpdateBrokenArchive,
            "no exe" => L.UpdateNoExe,
            _ => L.F(L.UpdateWrongBuild, Build, version),
        };

        // Blocked stays null through all three tries, so each one is allowed and each fails with
        // the same message.
        for (var i = 0; i < 3; i++)
        {
            var update = await Service().CheckAsync();
            Assert.Null(update!.Blocked);
            var e = await Assert.ThrowsAsync<InvalidOperationException>(
                () => Service().DownloadAndApplyAsync(update, new LastValue()));
            Assert.Equal(expected, e.Message);
        }

        Assert.Equal(OldExe, File.ReadAllBytes(_exe));
        // update-failures.txt is the only file added; it keeps the failure count across service
        // instances.
        Assert.Equal([_exe, Path.Combine(_root, "app", "update-failures.txt")],
            Directory.GetFiles(Path.GetDirectoryName(_exe)!).Order());
        Assert.Empty(_started);
        // After the third failure, the same version is reported as blocked with the give-up
        // message.
        Assert.Equal(L.F(L.UpdateGaveUp, version), (await Service().CheckAsync())!.Blocked);
    }

    /// <summary>
    /// Extraction folders of archive viewers count as temporary: a 7zO folder under Temp, a path
    /// through a .zip, and the Rar$EX and Temp1_ prefixes. An ordinary games folder does not.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Games\Stalker\StalkerLauncher.exe", false)]
    [InlineData(@"C:\Users\me\AppData\Local\Temp\7zO1A2B\StalkerLauncher.exe", true)]
    [InlineData(@"C:\Users\me\Downloads\Launcher.zip\StalkerLauncher.exe", true)]
    [InlineData(@"D:\Rar$EXa1234.5678\StalkerLauncher.exe", true)]
    [InlineData(@"D:\Temp1_Launcher\StalkerLauncher.exe", true)]
    public void IsTemporaryFolder_KnowsTempAndArchiveViewerFolders(string path, bool temporary)
    {
        Assert.Equal(temporary, UpdateService.IsTemporaryFolder(path));
        // Any path under the system temp folder counts, on any platform.
        Assert.True(UpdateService.IsTemporaryFolder(Path.Combine(Path.GetTempPath(), "x", ExeName)));
    }

    /// <summary>
    /// Each call builds a service on the same exe path; its restart callback only records the path.
    /// </summary>
    private UpdateService Service() => new(_exe, _started.Add);

    private void Announce(string version, byte[] archive, string? sha256 = null)
    {
        File.WriteAllBytes(Path.Combine(_t.Site.CdnDir, "launcher", "StalkerLauncher.zip"), archive);
        _t.Site.Data["update"] = new JsonObject
        {
            ["version"] = version,
            ["url"] = "cdn/launcher/StalkerLauncher.zip",
            ["sha256"] = sha256 ?? Convert.ToHexString(SHA256.HashData(archive)).ToLowerInvariant(),
            ["mandatory"] = false,
            ["changelog"] = "test",
        };
    }

    /// <summary>
    /// leaveOpen keeps the MemoryStream usable after the archive is disposed; disposing writes the
    /// zip's central directory, so ToArray must come after it.
    /// </summary>
    private static byte[] Zip(string entryName, byte[] content)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        using (var entry = zip.CreateEntry(entryName).Open())
            entry.Write(content);
        return stream.ToArray();
    }

    /// <summary>
    /// Builds the four-part version from the file's FileVersionInfo parts.
    /// </summary>
    private static string BuildOf(string path)
    {
        var i = FileVersionInfo.GetVersionInfo(path);
        return $"{i.FileMajorPart}.{i.FileMinorPart}.{i.FileBuildPart}.{i.FilePrivatePart}";
    }

    /// <summary>
    /// Keeps only the last reported progress value.
    /// </summary>
    private sealed class LastValue : IProgress<double>
    {
        public double Value;
        public void Report(double value) => Value = value;
    }
}
