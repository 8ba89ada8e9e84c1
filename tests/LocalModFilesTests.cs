/*
 * Tests LocalModFiles, which measures and deletes downloaded mod files in both the current mods
 * home and the default folder. The settings store points ModsHome at a moved folder while the
 * default folder still holds older files, so Measure and Clear must count both places. A delegate
 * reports whether the game is running, and Clear refuses while it returns true. The second test
 * makes one file undeletable and checks that Clear reports a partial result.
 */
using System.Diagnostics;
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

public sealed class LocalModFilesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mods-").FullName;
    private readonly SettingsStore _store;

    public LocalModFilesTests()
    {
        _store = new SettingsStore(Path.Combine(_dir, "settings.json"));
        _store.Settings.ModsHome = Path.Combine(_dir, "moved");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private string Put(string relative, int bytes)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public void Clear_RefusesWhileGameRuns_ThenEmptiesBothFolders()
    {
        Put("moved/mods/@A/addons/a.pbo", 100);
        Put("moved/state/s.json", 10);
        Put("default/mods/@Old/old.pbo", 1000);    // left behind by a move
        bool running = true;
        // The third argument is the game-running check, read on each call, so flipping running
        // changes the outcome. The sizes add up to 100 + 10 + 1000 = 1110.
        var files = new LocalModFiles(_store, Path.Combine(_dir, "default"), () => running, _ => null);

        Assert.Equal(1110, files.Measure());
        Assert.Equal(new ClearResult(ClearOutcome.GameRunning, 0, 0), files.Clear());
        Assert.Equal(1110, files.Measure());

        running = false;
        // The result holds the outcome, the bytes removed and the count of files that could not be
        // deleted.
        Assert.Equal(new ClearResult(ClearOutcome.Done, 1110, 0), files.Clear());
        Assert.Equal(0, files.Measure());
        Assert.False(Directory.Exists(Path.Combine(_dir, "moved/mods/@A")));
        Assert.False(Directory.Exists(Path.Combine(_dir, "default/mods/@Old")));
    }

    [Fact]
    public void Clear_CountsFileThatWontGo()
    {
        var locked = Put("moved/mods/@B/locked.pbo", 50);
        Put("moved/state/s.json", 20);
        var folder = Path.GetDirectoryName(locked)!;
        var files = new LocalModFiles(_store, Path.Combine(_dir, "default"), () => false, _ => null);
        try
        {
            // Windows refuses to delete an open file; elsewhere a read-only folder stops a user,
            // and root only an immutable file (chattr, ext4 and the like).
            using var hold = OperatingSystem.IsWindows() ? File.Open(locked, FileMode.Open, FileAccess.Read, FileShare.None) : null;
            if (!OperatingSystem.IsWindows())
            {
                // Removing write permission on the folder makes deleting fail for a normal user;
                // root is not stopped by it, hence the immutable flag.
                File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserExecute);
                if (Environment.IsPrivilegedProcess && Chattr("+i", locked) != 0) return;   // no way to keep a file here
            }

            // Only the 20-byte state file goes; the held file counts as one failure.
            Assert.Equal(new ClearResult(ClearOutcome.Partial, 20, 1), files.Clear());
            Assert.True(File.Exists(locked));
        }
        finally
        {
            if (!OperatingSystem.IsWindows())
            {
                if (Environment.IsPrivilegedProcess) Chattr("-i", locked);
                // Write access is restored so Dispose can delete the temp folder.
                File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
        }
    }

    /// <summary>
    /// Returns chattr's exit code, or -1 when the tool cannot be started.
    /// </summary>
    private static int Chattr(string flag, string path)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("chattr", [flag, path]) { RedirectStandardError = true })!;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception) { return -1; }   // no chattr
    }
}
