/*
 * Tests the game-side services against real files in a temp folder: launching the game with a
 * server, nick, mods and options, checking and repairing the BattlEye ini, finding the Steam
 * library that holds DayZ, rewriting the video config, and clearing a profile into a backup zip.
 * GameSideTest gives each test a fresh folder, and its Write helper creates any missing parent
 * folders before writing text. GameLauncherTests builds a game folder whose exes are shell
 * scripts, so each launch can be checked by reading back the arguments the script recorded.
 */
using System.IO.Compression;
using StalkerLauncher.Localization;
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

/// <summary>A temp folder per test, removed afterwards.</summary>
public abstract class GameSideTest : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    protected readonly string Root = Directory.CreateTempSubdirectory("gameside-").FullName;

    /// <summary>
    /// Writes text under Root at a relative path, creating the folders on the way, and returns the
    /// full path so the test can check or change the file.
    /// </summary>
    protected string Write(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The recursive delete also removes any backups, zips and records a test left behind.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}

public class GameLauncherTests : GameSideTest
{
    /// <summary>
    /// The default ini names DayZ and its 64-bit exe, which FindProblem accepts; tests pass another
    /// ini to get it reported as foreign. Both exes and BEClient_x64.dll exist, so no file is
    /// reported missing.
    /// </summary>
    private LauncherSettings GameFolder(string ini = "[Launcher]\r\nGameID=DayZ\r\n64BitExe=DayZ_x64.exe\r\nBEArg=\r\n")
    {
        // Each exe is a script that records its name, working folder and arguments, one a line.
        foreach (var exe in new[] { "DayZ_BE.exe", "DayZ_x64.exe" })
        {
            // The script writes args.tmp and then renames it to args.txt, so the test, which polls
            // for args.txt, never reads a half-written list.
            var path = Write(Path.Combine("DayZ", exe),
                "#!/bin/sh\nprintf '%s\\n' \"$(basename \"$0\")\" \"$PWD\" \"$@\" > args.tmp && mv args.tmp args.txt\n");
            // On Unix the scripts need the execute bits (octal 755) before they can be started;
            // Windows has no such mode.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, (UnixFileMode)Convert.ToInt32("755", 8));
        }
        Write(Path.Combine("DayZ", "BattlEye", "BEClient_x64.dll"), "");
        Write(Path.Combine("DayZ", "BattlEye", "BELauncher.ini"), ini);
        return new LauncherSettings { GamePath = Path.Combine(Root, "DayZ") };
    }

    /// <summary>
    /// Case one: BattlEye is on, so DayZ_BE.exe runs, and Window set by the options gives -window.
    /// Case two: without BattlEye the x64 exe runs directly, and display mode "window" alone adds
    /// -window. Case three: fullscreen suppresses -window even though Window is true.
    /// </summary>
    [Theory]
    [InlineData(false, true, "", "DayZ_BE.exe", true)]
    [InlineData(true, false, "window", "DayZ_x64.exe", true)]
    [InlineData(false, true, "fullscreen", "DayZ_BE.exe", false)]
    public async Task Launch_RunsTheExeWithServerModsAndOptions(bool noBattlEye, bool options, string displayMode, string exe, bool window)
    {
        var s = GameFolder();
        (s.NoBattlEye, s.DisplayMode) = (noBattlEye, displayMode);
        s.Window = s.NoPause = s.NoSplash = s.NoBenchmark = options;
        // A mod path containing a space must still arrive inside one -mod argument.
        var spaced = Path.Combine(Root, "my mods", "@CF");
        Directory.CreateDirectory(spaced);
        // Created under the game folder so that the relative name @Stalker finds a folder and is
        // not reported missing.
        Directory.CreateDirectory(Path.Combine(s.GamePath, "@Stalker"));

        new GameLauncher().Launch(s, "Strelok Mk 2", [spaced, "@Stalker"], "127.0.0.1", 2302);

        var record = Path.Combine(s.GamePath, "args.txt");
        // Launch does not wait for the game, so the test polls up to 200 times at 50 ms, about 10
        // seconds, for the record.
        for (int i = 0; i < 200 && !File.Exists(record); i++) await Task.Delay(50);
        // The second recorded line is the script's working folder, so the exe must start in the
        // game folder; the mods are joined with semicolons in the order given.
        List<string> expected = [exe, s.GamePath, "-connect=127.0.0.1", "-port=2302", "-name=Strelok Mk 2", "-mod=" + spaced + ";@Stalker"];
        if (window) expected.Add("-window");
        if (options) expected.AddRange(["-noPause", "-nosplash", "-noBenchmark"]);
        Assert.Equal(expected, File.ReadAllLines(record));
    }

    [Fact]
    public void Launch_MissingModFolder_ThrowsNamingIt()
    {
        var s = GameFolder();
        var e = Assert.Throws<InvalidOperationException>(() => new GameLauncher().Launch(s, "N", ["@Gone"], "127.0.0.1", 2302));
        Assert.Equal(L.F(L.WorkshopModsMissing, "@Gone"), e.Message);
    }

    [Theory]
    [InlineData("[Launcher]\r\nGameID=DayZ\r\n64BitExe=Arma3_x64.exe\r\nBEArg=\r\n")]
    [InlineData("[Launcher]\r\nGameID=DayZ\r\nBEArg=\r\n")]
    public void RepairBattlEye_FixesTheExeEntry_KeepsTheRest(string ini)
    {
        var s = GameFolder(ini);
        var path = Path.Combine(s.GamePath, "BattlEye", "BELauncher.ini");
        // A wrong exe name and a missing 64BitExe line both make FindProblem name the ini file.
        Assert.Equal(L.F(L.BattlEyeForeign, path), GameLauncher.FindProblem(s));

        // RepairBattlEye returns the name of the file it rewrote, or null when nothing needed
        // changing.
        Assert.Equal("BELauncher.ini", GameLauncher.RepairBattlEye(s));
        var lines = File.ReadAllLines(path);
        Assert.Contains("64BitExe=DayZ_x64.exe", lines);
        Assert.DoesNotContain(lines, l => l.Contains("Arma3"));
        // The lines other than 64BitExe keep their place and their text.
        Assert.Equal(["[Launcher]", "GameID=DayZ"], lines[..2]);
        Assert.Contains("BEArg=", lines);
        Assert.Null(GameLauncher.FindProblem(s));
        Assert.Null(GameLauncher.RepairBattlEye(s));   // already right: nothing to do
    }

    [Fact]
    public void FindProblem_NamesTheMissingFile()
    {
        var s = GameFolder();
        Assert.Null(GameLauncher.FindProblem(s));

        var client = Path.Combine(s.GamePath, "BattlEye", "BEClient_x64.dll");
        File.Delete(client);
        Assert.Equal(L.F(L.GameFileMissing, client), GameLauncher.FindProblem(s));
        s.NoBattlEye = true;   // without BattlEye its files are not needed
        Assert.Null(GameLauncher.FindProblem(s));

        // A game folder that does not exist is reported by its own path.
        s.GamePath = Path.Combine(Root, "nowhere");
        Assert.Equal(L.F(L.GameFileMissing, s.GamePath), GameLauncher.FindProblem(s));
    }
}

public class SteamPathResolverTests : GameSideTest
{
    [Fact]
    public void Resolve_PicksTheLibraryListingDayZ()
    {
        // A backslash is a plain name character here, so the vdf's "\\" escape is put to the test.
        var lib = Path.Combine(Root, @"Lib\2");
        Directory.CreateDirectory(lib);
        // The default library has a DayZ_x64.exe, but the second library is the one whose apps
        // list holds 221100. Because the second library is chosen, the listing takes precedence
        // over the presence of files.
        Write(Path.Combine("Steam", "steamapps", "common", "DayZ", "DayZ_x64.exe"), "");
        Write(Path.Combine("Steam", "steamapps", "libraryfolders.vdf"), $$"""
            "libraryfolders"
            {
                "0" { "path" "{{Root}}/Steam" "label" "" "apps" { "228980" "1" } }
                "1" { "path" "{{lib.Replace(@"\", @"\\")}}" "contentid" "5" "apps" { "221100" "15000000000" } }
            }
            """);
        var s = new LauncherSettings();

        // The resolver is given the Steam folder directly, so the test needs no installed Steam.
        new SteamPathResolver(Path.Combine(Root, "Steam")).Resolve(s);

        Assert.Equal(Path.Combine(lib, "steamapps", "common", "DayZ"), s.GamePath);
        // The workshop path follows the chosen library: steamapps/workshop/content/221100 under
        // it.
        Assert.Equal(Path.Combine(lib, "steamapps", "workshop", "content", "221100"), s.WorkshopPath);
    }

    [Fact]
    public void Resolve_NoLibraryListsDayZ_TakesTheOneWithTheGameFolder_NoSteamLeavesSettings()
    {
        var lib = Path.Combine(Root, "D");
        Directory.CreateDirectory(Path.Combine(lib, "steamapps", "common", "DayZ"));
        // Neither library lists 221100 and E does not exist, so the resolver falls back to D, the
        // library that has a steamapps/common/DayZ folder.
        Write(Path.Combine("Steam", "steamapps", "libraryfolders.vdf"), $$"""
            "libraryfolders" { "1" { "path" "{{Root}}/E" } "2" { "path" "{{lib}}" "apps" { "228980" "1" } } }
            """);
        var s = new LauncherSettings();
        new SteamPathResolver(Path.Combine(Root, "Steam")).Resolve(s);
        Assert.Equal(Path.Combine(lib, "steamapps", "common", "DayZ"), s.GamePath);

        var kept = new LauncherSettings { GamePath = "G", WorkshopPath = "W" };
        // With no Steam folder there is nothing to read, and paths already set are left as they
        // were.
        new SteamPathResolver(Path.Combine(Root, "no steam")).Resolve(kept);
        Assert.Equal(("G", "W"), (kept.GamePath, kept.WorkshopPath));
    }
}

public class DayZVideoConfigTests : GameSideTest
{
    [Fact]
    public void Apply_RewritesTheChosenKeys_KeepsOtherLines()
    {
        // Current reads 800x600 from the two resolution keys and returns an empty vsync, since the
        // file has no vsync line.
        var cfg = Write("DayZ_X64.cfg", "language=\"Russian\";\r\nResolution_W=800;\r\nResolution_H=600;\r\nrefresh=60;\r\n");
        Assert.Equal(("800x600", ""), DayZVideoConfig.Current(Root));
        // The existing resolution keys are rewritten where they stand; vsync "off" becomes
        // vsync=0, appended because the file had no such line.
        var s = new LauncherSettings { DisplayMode = "window", Resolution = "1920x1080", VSync = "off" };

        DayZVideoConfig.Apply(s, Root);

        Assert.Equal(["language=\"Russian\";", "Resolution_W=1920;", "Resolution_H=1080;", "refresh=60;", "vsync=0;"],
            File.ReadAllLines(cfg));
        Assert.Equal(("1920x1080", "off"), DayZVideoConfig.Current(Root));
        // Apply keeps the previous content in a .launcher-backup file beside the config.
        Assert.Contains("Resolution_W=800;", File.ReadAllText(cfg + ".launcher-backup"));
        // The display mode goes to the game as -window, and "as in game" writes nothing.
        Assert.Empty(DayZVideoConfig.Wanted(new LauncherSettings { DisplayMode = "fullscreen" }));
    }
}

public class DayZProfileResetTests : GameSideTest
{
    [Fact]
    public void Clear_BacksUpIntoOneZip_ThenDeletesTheFiles()
    {
        var profile = Path.Combine(Root, "DayZ");
        Write(Path.Combine("DayZ", "Survivor.DayZProfile"), "a");
        Write(Path.Combine("DayZ", "DayZ_X64.cfg"), "b");
        Write(Path.Combine("DayZ", "Screenshots", "1.png"), "c");

        // While the game-running check returns true, Clear does nothing and all three files stay.
        Assert.Equal(ProfileResetOutcome.GameRunning, DayZProfileReset.Clear(profile, () => true).Outcome);
        Assert.Equal(3, Directory.GetFiles(profile, "*", SearchOption.AllDirectories).Length);

        var result = DayZProfileReset.Clear(profile, () => false);

        Assert.Equal((ProfileResetOutcome.Done, 3, 0), (result.Outcome, result.Deleted, result.Failed));
        // The backup zip is placed in the profile's parent folder, not inside the folder being
        // cleared.
        Assert.Equal(Root, Path.GetDirectoryName(result.Backup));
        Assert.Empty(Directory.GetFiles(profile, "*", SearchOption.AllDirectories));
        using var zip = ZipFile.OpenRead(result.Backup);
        // Entry paths are relative to the profile; separators are normalized because they vary by
        // platform, and the names are sorted because zip order is not what is checked.
        Assert.Equal(["DayZ_X64.cfg", "Screenshots/1.png", "Survivor.DayZProfile"],
            zip.Entries.Select(e => e.FullName.Replace('\\', '/')).Order());
    }

    [Fact]
    public void Clear_NothingThere()
    {
        Assert.Equal(ProfileResetOutcome.NothingThere, DayZProfileReset.Clear(Path.Combine(Root, "none"), () => false).Outcome);
        Directory.CreateDirectory(Path.Combine(Root, "empty", "sub"));
        Assert.Equal(ProfileResetOutcome.NothingThere, DayZProfileReset.Clear(Path.Combine(Root, "empty"), () => false).Outcome);
        // Root holds only the "empty" folder, so no zip was written for either a missing profile
        // or one without files.
        Assert.Single(Directory.GetFileSystemEntries(Root));   // and no backup taken
    }
}
