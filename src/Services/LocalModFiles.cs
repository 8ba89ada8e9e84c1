using System.Buffers;
using System.IO;

namespace StalkerLauncher.Services;

/// <summary>
/// Progress of a mod operation: which mod, its position in the run, its percentage and,
/// where known, the bytes done and in total. <paramref name="Verifying"/> is set while
/// files are being checked rather than written.
/// </summary>
public record struct ModProgress(string ModName, int Index, int Total, double Percent,
    ulong BytesDone = 0, ulong BytesTotal = 0, bool Verifying = false);

/// <summary>
/// Progress of moving the local folder to another drive. <paramref name="Done"/> and
/// <paramref name="Total"/> are bytes; the total is known up front, so the bar is
/// measured progress rather than a guess. <paramref name="Drive"/> is the drive being
/// written.
/// </summary>
public readonly record struct MoveProgress(string Drive, long Done, long Total);

/// <summary>
/// The result of moving the local folder. <paramref name="Bytes"/> is the size of the
/// data that was, or would have been, copied.
/// </summary>
public readonly record struct MoveResult(MoveOutcome Outcome, long Bytes, string? Error = null);

/// <summary>
/// The result of emptying the local folder. <paramref name="FreedBytes"/> is how much less
/// <see cref="LocalModFiles.Measure"/> counts afterwards; <paramref name="Failed"/> is the
/// number of files that could not be deleted.
/// </summary>
public readonly record struct ClearResult(ClearOutcome Outcome, long FreedBytes, int Failed);

/// <summary>
/// What the launcher keeps in its own folder: <c>mods</c> and <c>state</c>, side by side under
/// the mods home. The folder defaults to <c>%LOCALAPPDATA%\StalkerDayZLauncher</c> and can be
/// moved to the drive the game is installed on.
/// </summary>
public sealed class LocalModFiles
{
    /// <summary>
    /// 512 MiB, which is 536,870,912 bytes.
    /// </summary>
    private const long FreeSpaceMargin = 512L * 1024 * 1024;   // headroom kept free on the target
    private const int BufferSize = 1024 * 1024;

    /// <summary>The launcher's name for its folder. Appended to the game's drive when there is no
    /// <c>steamapps</c> folder to sit beside, and the folder name otherwise.</summary>
    public const string FolderName = "StalkerDayZLauncher";

    private readonly SettingsStore _store;
    private readonly string _defaultHome;
    private readonly Func<bool> _isGameRunning;
    private readonly Func<string, long?> _freeBytes;

    public LocalModFiles(SettingsStore store, string? defaultHome = null,
        Func<bool>? isGameRunning = null, Func<string, long?>? freeBytes = null)
    {
        _store = store;
        _defaultHome = defaultHome ?? DefaultHome;
        _isGameRunning = isGameRunning ?? GameProcess.IsRunning;
        _freeBytes = freeBytes ?? FreeBytesOnDrive;
    }

    /// <summary>The stored choice, or the default folder when none is stored.</summary>
    public string Home => string.IsNullOrWhiteSpace(_store.Settings.ModsHome) ? _defaultHome : _store.Settings.ModsHome!;
    public string ModsRoot => Path.Combine(Home, "mods");
    public string StateRoot => Path.Combine(Home, "state");

    /// <summary>The drive the folder is on, without the trailing separator (<c>D:</c>).</summary>
    public string? Drive => DriveOf(Home)?.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>Whether the game is running.</summary>
    public bool GameRunning => _isGameRunning();

    /// <summary>
    /// A launcher folder on the same drive as the game. When that is the default folder's drive,
    /// the default folder. Otherwise beside the <c>steamapps</c> folder that holds the game, when
    /// there is one, and failing that a folder of its own at the root of the game's drive.
    ///
    /// <c>null</c> for an empty path, one that cannot be parsed, or one without a drive letter.
    /// </summary>
    public static string? HomeFor(string? gamePath, string defaultHome)
    {
        if (string.IsNullOrWhiteSpace(gamePath)) return null;

        string path;
        try
        {
            // Trailing separators are dropped so the directory walk starts at the game folder
            // itself.
            path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gamePath.Trim()));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
        var drive = DriveOf(path);
        if (drive is null) return null;

        // The folder the launcher has always used, where there is nothing better to move to.
        if (string.Equals(drive, DriveOf(defaultHome), StringComparison.OrdinalIgnoreCase))
            return defaultHome;

        // This walks up from the game path. D:\Games\steamapps\common\X gives
        // D:\Games\StalkerDayZLauncher. A steamapps folder at a drive root has no parent and is
        // not used.
        for (var d = new DirectoryInfo(path); d is not null; d = d.Parent)
            if (d.Parent is not null && d.Name.Equals("steamapps", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(d.Parent.FullName, FolderName);

        return Path.Combine(drive, FolderName);
    }

    /// <summary>
    /// Move the folder to <paramref name="gamePath"/>'s drive. Copy every file of <c>mods</c>
    /// and <c>state</c>, switch the setting to the copy only once all of it is there, then
    /// delete the old files. A failed copy leaves the old tree and the setting unchanged and
    /// removes what it had copied.
    /// </summary>
    public MoveResult MoveToGameDrive(string? gamePath,
        IProgress<MoveProgress>? progress = null, CancellationToken ct = default)
    {
        var current = Home;
        var target = HomeFor(gamePath, _defaultHome);
        // InPlace also covers a game path that gives no usable drive.
        if (target is null || SameDrive(current, target)) return new(MoveOutcome.InPlace, 0);
        if (_isGameRunning()) return new(MoveOutcome.GameRunning, 0);

        // If the folder beside steamapps cannot be written, this falls back to a folder at the
        // root of the same drive.
        var folder = Writable(target) ?? Writable(Path.Combine(DriveOf(target)!, FolderName));
        if (folder is null) return new(MoveOutcome.NotWritable, 0);
        // If the writable folder is the current one, nothing would be copied anywhere new.
        if (SamePath(current, folder)) return new(MoveOutcome.InPlace, 0);

        List<string> moved = [];
        var previous = _store.Settings.ModsHome;
        long total = 0;
        try
        {
            List<(string From, string To, long Bytes)> files = ListForMove(current, folder);
            total = files.Sum(f => f.Bytes);
            // The move needs the data plus 512 MiB free on the target: 10 GiB of files needs at
            // least 10.5 GiB free. When free space cannot be read (null), or there is nothing to
            // copy, the move goes ahead without this check.
            if (files.Count > 0 && _freeBytes(folder) is long free && free < total + FreeSpaceMargin)
            {
                // The write probe may have created the folder.
                PruneEmpty(folder);
                return new(MoveOutcome.NoSpace, total);
            }
            // Every source has to be readable before anything is copied.
            foreach (var (from, _, _) in files) new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read).Dispose();

            var drive = DriveOf(folder)!.TrimEnd(Path.DirectorySeparatorChar);
            long done = 0, reported = 0;
            if (files.Count > 0) progress?.Report(new(drive, 0, total));
            foreach (var (from, to, _) in files)
            {
                ct.ThrowIfCancellationRequested();
                // The target is recorded before the copy starts, so a half-written file is also
                // deleted when the copy fails.
                moved.Add(to);
                CopyFile(from, to, bytes =>
                {
                    done += bytes;
                    var tick = Environment.TickCount64;
                    // Progress is reported at most once every 100 ms. Because reported starts at
                    // 0, the first chunk always reports.
                    if (tick - reported >= 100) { reported = tick; progress?.Report(new(drive, done, total)); }
                }, ct);
            }
            // This final report brings the bar to the total even when the last chunks fell inside
            // the 100 ms window.
            if (files.Count > 0) progress?.Report(new(drive, total, total));

            // The default folder is stored as null, so Home falls back to it and Roots does not
            // list it twice.
            _store.Settings.ModsHome = SamePath(folder, _defaultHome) ? null : folder;
            _store.Save();
        }
        catch (Exception e)
        {
            // This restores the in-memory setting, which may already point at the new folder if
            // Save threw.
            _store.Settings.ModsHome = previous;
            foreach (var file in moved) TryDeleteFile(file);
            PruneEmpty(Path.Combine(folder, "mods"));
            PruneEmpty(Path.Combine(folder, "state"));
            PruneEmpty(folder);
            return new(MoveOutcome.Failed, total, e.Message);
        }

        // The setting now points at the new folder. Old files that cannot be removed are left behind.
        foreach (var old in new[] { Path.Combine(current, "mods"), Path.Combine(current, "state") })
        {
            // Cleanup only starts after the new setting is saved. A file that cannot be deleted
            // here is left behind rather than failing the move.
            DeleteContents(old);
            PruneEmpty(old);
        }
        PruneEmpty(current);
        return new(MoveOutcome.Moved, total);
    }

    /// <summary>
    /// Bytes in <c>mods</c> and <c>state</c>, in this folder and, when the folder is not the
    /// default one, in the default folder too.
    /// </summary>
    public long Measure()
    {
        long n = 0;
        foreach (var root in Roots())
        {
            if (!Directory.Exists(root)) continue;
            foreach (var f in Directory.EnumerateFiles(root, "*", Everything))
            {
                try { n += new FileInfo(f).Length; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* moved or locked away mid-walk */ }
            }
        }
        return n;
    }

    /// <summary>
    /// Empty both folders, files and folders, here and in the default folder. Nothing is deleted
    /// while the game is running. A file that will not go is left as it is and counted rather
    /// than treated as an error.
    /// </summary>
    public ClearResult Clear()
    {
        // The check runs before anything is measured or deleted.
        if (_isGameRunning()) return new(ClearOutcome.GameRunning, 0, 0);

        var before = Measure();
        int failed = 0;
        foreach (var root in Roots()) failed += DeleteContents(root);
        // Measure can grow between the two calls if files are written meanwhile, so the result is
        // floored at 0.
        var freed = Math.Max(0, before - Measure());
        return new(failed == 0 ? ClearOutcome.Done : ClearOutcome.Partial, freed, failed);
    }

    private IEnumerable<string> Roots()
    {
        yield return ModsRoot;
        yield return StateRoot;
        // After a move the default folder may still hold leftovers, so it is measured and cleared
        // as well.
        if (!SamePath(Home, _defaultHome))
        {
            yield return Path.Combine(_defaultHome, "mods");
            yield return Path.Combine(_defaultHome, "state");
        }
    }

    /// <summary>
    /// Every file of both folders, with where it goes and its size. <c>mods</c> first, then
    /// <c>state</c>.
    /// </summary>
    private static List<(string From, string To, long Bytes)> ListForMove(string from, string to)
    {
        List<(string, string, long)> result = [];
        foreach (var name in new[] { "mods", "state" })
        {
            var root = Path.Combine(from, name);
            if (!Directory.Exists(root)) continue;
            // The prefix ends in a separator so the slice is the relative path: C:\H\mods\ taken
            // from C:\H\mods\a\b.pak leaves a\b.pak.
            var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
            foreach (var path in Directory.EnumerateFiles(root, "*", Everything))
            {
                var source = Path.GetFullPath(path);
                // Sizes are read once, here, so the total is fixed before copying starts.
                result.Add((source, Path.Combine(to, name, source[prefix.Length..]), new FileInfo(source).Length));
            }
        }
        return result;
    }

    private static void CopyFile(string from, string to, Action<long> onBytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        // An earlier copy may be read-only; it has to be writable to be replaced.
        if (File.Exists(to)) File.SetAttributes(to, FileAttributes.Normal);
        // The source timestamp is read before copying and applied after both streams are closed,
        // so the writes do not overwrite it.
        var timestamp = File.GetLastWriteTimeUtc(from);
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            using var source = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
            // Create truncates a partial copy left from an earlier attempt.
            using var target = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize);
            int n;
            while ((n = source.Read(buffer, 0, BufferSize)) > 0)
            {
                // Cancellation is checked once per chunk of up to 1 MiB.
                ct.ThrowIfCancellationRequested();
                target.Write(buffer, 0, n);
                onBytes(n);
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
        File.SetLastWriteTimeUtc(to, timestamp);
    }

    private static int DeleteContents(string root)
    {
        if (!Directory.Exists(root)) return 0;
        int failed = 0;
        // ToList: the walk is over the tree as it was.
        foreach (var f in Directory.EnumerateFiles(root, "*", Everything).ToList())
        {
            // Read-only files are made writable first, otherwise Delete refuses them.
            try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { failed++; }
        }
        DeleteEmptyFolders(root);
        return failed;
    }

    private static void DeleteEmptyFolders(string dir)
    {
        List<string> subs;
        try { subs = Directory.EnumerateDirectories(dir).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        foreach (var sub in subs)
            try
            {
                // A linked folder is removed as a link. Its target is never walked or emptied.
                if (new DirectoryInfo(sub).Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    Directory.Delete(sub);     // the link, not what it points at
                    continue;
                }
                DeleteEmptyFolders(sub);
                // A folder is deleted only if the files below it actually went. A folder holding a
                // failed file stays.
                if (!Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* next time */ }
    }

    /// <summary>Delete a folder's empty subfolders, and the folder itself if nothing is left in it.</summary>
    private static void PruneEmpty(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            DeleteEmptyFolders(dir);
            // The folder itself goes only if it is empty once its empty subfolders are removed.
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* left where it is */ }
    }

    /// <summary>
    /// The folder if the launcher can write to it, creating it if it does not exist. A folder
    /// that already existed is not removed when the probe fails.
    /// </summary>
    private static string? Writable(string folder)
    {
        var existed = Directory.Exists(folder);
        try
        {
            Directory.CreateDirectory(folder);
            // The probe name is random, so it cannot collide with a file already in the folder.
            var probe = Path.Combine(folder, ".write-test-" + Guid.NewGuid().ToString("N")[..8]);
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return Path.GetFullPath(folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            // Only a folder the probe itself created is removed. An existing folder is kept even
            // if it is empty.
            if (!existed) PruneEmpty(folder);
            return null;
        }
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* left where it is */ }
    }

    private static long? FreeBytesOnDrive(string folder)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace; }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The drive root of a path (<c>D:\</c>), or null where it is not a drive letter.</summary>
    private static string? DriveOf(string path)
    {
        string? root;
        try { root = Path.GetPathRoot(Path.GetFullPath(path)); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        // Only the X:\ form counts as a drive, so UNC and device paths give null. The root is
        // upper-cased so Drive and later comparisons see a single spelling.
        return root is { Length: 3 } && char.IsAsciiLetter(root[0]) && root[1] == ':' && root[2] == Path.DirectorySeparatorChar
            ? root.ToUpperInvariant()
            : null;
    }

    private static bool SameDrive(string a, string b)
    {
        var drive = DriveOf(a);
        // Two paths without a drive letter are never treated as the same drive.
        return drive is not null && string.Equals(drive, DriveOf(b), StringComparison.OrdinalIgnoreCase);
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                                 Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>%LOCALAPPDATA%\StalkerDayZLauncher.</summary>
    public static string DefaultHome { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);

    /// <summary>
    /// Linked files and folders are neither listed nor followed, so they are never moved, measured
    /// or deleted through this walk.
    /// </summary>
    private static readonly EnumerationOptions Everything = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,                       // folders that cannot be read are skipped
        AttributesToSkip = FileAttributes.ReparsePoint,  // links are not followed
    };
}
