/*
 * Keeps local mod folders in step with a static CDN. The CDN index lists mods, each entry points
 * to a manifest of paths, sizes and SHA-256 hashes, and file bodies are fetched as objects keyed
 * by hash. EnsureModAsync drives the work: it resolves the index entry and tries a quick
 * size-and-timestamp check against a per-slug state file. Failing that, it validates the manifest,
 * rehashes doubtful files, downloads the rest in parallel, prunes files outside the manifest and
 * saves state. The index and the probed order of bases stay cached on the instance until
 * BeginLaunch clears them, so BeginLaunch belongs before each launch's calls.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using StalkerLauncher.Localization;
using StalkerLauncher.Models;

namespace StalkerLauncher.Services;

/// <summary>
/// Получение модов со статического CDN: индекс, манифесты и объекты, адресованные SHA-256.
/// Моды раскладываются по папкам <c>mods\@Имя</c>; повторный запуск докачивает только
/// отсутствующие или изменившиеся файлы. Если основ несколько, первыми идут ответившие.
/// </summary>
public sealed partial class CdnModService : IDisposable
{
    /// <summary>
    /// Highest schemaVersion accepted: GetIndexAsync throws on a newer index, and IsValid rejects a
    /// newer manifest.
    /// </summary>
    public const int SupportedSchema = 1;

    /// <summary>
    /// Lowercase hex only, so a manifest hash must be lowercase to pass IsValid even though later
    /// comparisons ignore case.
    /// </summary>
    private static readonly Regex Sha256Re = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The slug becomes a state file name: 1 to 64 lowercase letters, digits or hyphens, starting
    /// with a letter or digit.
    /// </summary>
    private static readonly Regex SlugRe = new("^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Shared by index, manifest and state JSON; camelCase names are written, and any casing is
    /// accepted on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Limits the wait for response headers and each single body read in DownloadOnceAsync, not the
    /// time for a whole file.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Upper bound on files downloaded at the same time in EnsureModAsync.
    /// </summary>
    private const int Parallelism = 4;
    /// <summary>
    /// PauseAsync stops waiting once this many attempts have been made.
    /// </summary>
    private const int AttemptsPerFile = 5;
    /// <summary>
    /// 1 &lt;&lt; 20 = 1,048,576 bytes, used for pooled read buffers and FileStream buffers.
    /// </summary>
    private const int BufferSize = 1 << 20;
    /// <summary>
    /// 512L &lt;&lt; 20 = 536,870,912 bytes of headroom demanded on top of the bytes still to
    /// download.
    /// </summary>
    private const long FreeSpaceMargin = 512L << 20;

    // meta.cpp пакета хранит номер мастерской в строке publishedid
    private static readonly Regex PublishedIdRe = new(
        @"^\s*publishedid\s*=\s*(\d+)\s*;",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Derives from IOException, so a handler for IOException also catches it unless this type is
    /// caught first.
    /// </summary>
    private sealed class HashMismatchException(string message) : IOException(message);  // повтором не лечится

    // зовут из разных потоков; сравнение-с-заменой вместо lock
    private sealed class Throttle
    {
        /// <summary>
        /// Tick count of the last accepted report; starting at 0 makes the first call due.
        /// </summary>
        private long _last;

        /// <summary>
        /// Two threads may read the same last value, but only one CompareExchange can swap it.
        /// Example: last = 1000 and both see now = 1200; the first swaps in 1200 and gets true, and
        /// the second finds 1200 instead of 1000 and gets false.
        /// </summary>
        public bool Due(long intervalMs = 150)
        {
            var now = Environment.TickCount64;
            var last = Interlocked.Read(ref _last);
            return now - last >= intervalMs && Interlocked.CompareExchange(ref _last, now, last) == last;
        }
    }

    private string _modsRoot;
    private string _stateRoot;

    /// <summary>
    /// Replaces both roots for later paths and state files; the cached index and bases are left as
    /// they are.
    /// </summary>
    public void UseFolders(string modsRoot, string stateRoot)
    {
        _modsRoot = modsRoot;
        _stateRoot = stateRoot;
    }

    /// <summary>
    /// Each base is joined to relative paths by plain concatenation, so it must end with its own
    /// separator.
    /// </summary>
    private readonly string[] _configuredBases;
    /// <summary>
    /// Client for small requests (index, manifests, ping.txt, meta.cpp), each bounded by a
    /// 20-second total timeout.
    /// </summary>
    private readonly HttpClient _meta = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly HttpClient _files = new() { Timeout = Timeout.InfiniteTimeSpan };  // заминку чтения ограничивает ReadTimeout

    /// <summary>
    /// Bases that the next probe in GetBasesAsync will use; BeginLaunch can replace them for one
    /// launch.
    /// </summary>
    private string[] _launchBases;

    // кэш на запуск; сбрасывает BeginLaunch
    private CdnIndex? _index;
    /// <summary>
    /// Probe result in preferred order; null means GetBasesAsync hasn't run since the last
    /// BeginLaunch.
    /// </summary>
    private string[]? _bases;

    /// <summary>
    /// A null or empty bases array falls back to AppConfig.CdnBases.
    /// </summary>
    public CdnModService(string? modsRoot = null, string[]? bases = null, string? stateRoot = null)
    {
        _configuredBases = bases is { Length: > 0 } b ? b : AppConfig.CdnBases;
        _launchBases = _configuredBases;
        _modsRoot = modsRoot ?? Path.Combine(LocalModFiles.DefaultHome, "mods");
        _stateRoot = stateRoot ?? Path.Combine(LocalModFiles.DefaultHome, "state");
    }

    public string ModsRoot => _modsRoot;
    public string StateRoot => _stateRoot;

    /// <summary>
    /// Clears the cached index and base order so the next call fetches them again. A non-empty list
    /// is copied into a new array for this launch, and null or empty restores the configured bases.
    /// </summary>
    public void BeginLaunch(IReadOnlyList<string>? bases = null)
    {
        _index = null;
        _bases = null;
        _launchBases = bases is { Count: > 0 } ? [.. bases] : _configuredBases;
    }

    /// <summary>
    /// One WorkshopMod per index entry whose folder is a usable single path segment; Id stays 0 and
    /// Name carries the folder.
    /// </summary>
    public async Task<IReadOnlyList<WorkshopMod>> GetPublishedModsAsync(CancellationToken ct = default)
    {
        var index = await GetIndexAsync(ct);
        return [.. index.Mods
            .Where(e => IsSafeName(e.Folder))
            .Select(e => new WorkshopMod
            {
                Id = 0,
                Name = e.Folder,
                Source = ModSource.Cdn,
            })];
    }

    /// <summary>
    /// Resolves the name through FindEntry and returns that entry's folder, or null when nothing
    /// matches; index errors propagate.
    /// </summary>
    public async Task<string?> FolderOfAsync(WorkshopMod mod, CancellationToken ct = default)
    {
        var index = await GetIndexAsync(ct);
        return FindEntry(index, mod.Name)?.Folder;
    }

    // номер мастерской из meta.cpp пакета; при любой ошибке - null
    public async Task<ulong?> PublishedWorkshopIdAsync(string folder, CancellationToken ct = default)
    {
        // Any failure other than the caller's own cancellation ends as null.
        try
        {
            var index = await GetIndexAsync(ct);
            var entry = FindEntry(index, folder);
            if (entry is null || !IsSafeRelative(entry.Manifest)) return null;

            var bases = await GetBasesAsync(ct);
            var manifest = await GetJsonAsync<CdnManifest>(entry.Manifest, bases, ct);
            if (manifest is null || !IsValid(manifest, entry)) return null;

            // Only a root-level meta.cpp matches, because the whole path is compared;
            // "sub/meta.cpp" does not.
            var meta = manifest.Files.FirstOrDefault(f => string.Equals(f.Path, "meta.cpp", StringComparison.OrdinalIgnoreCase));
            // The 64 << 10 = 65,536-byte cap bounds the blob, which is read whole into memory and
            // decoded as text.
            if (meta is null || meta.Size <= 0 || meta.Size > (64 << 10) || !Sha256Re.IsMatch(meta.Sha256))
                return null;

            // объект адресован хешем: годится первая основа, отдавшая целую копию
            foreach (var b in bases)
                try
                {
                    // URL = base + objects prefix + key; with prefix "objects/" and hash "ab12…"
                    // the key part is "ab/ab12…".
                    var blob = await _meta.GetByteArrayAsync(b + manifest.Objects + ObjectKey(meta.Sha256), ct);
                    // ToHexString yields uppercase, hence the case-insensitive compare; a copy
                    // with the wrong hash moves on to the next base.
                    if (!string.Equals(Convert.ToHexString(SHA256.HashData(blob)), meta.Sha256, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var match = PublishedIdRe.Match(Encoding.UTF8.GetString(blob));
                    // The blob was intact, so a missing, zero or overflowing number returns null
                    // here instead of trying another base.
                    return match.Success
                           && ulong.TryParse(match.Groups[1].Value, out var id)
                           && id > 0
                        ? id
                        : null;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch
                {
                    // следующая основа
                }

            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // номер не узнать - не страшно
            return null;
        }
    }

    /// <summary>
    /// Quick check with no hashing. It passes keepRootExtras as true, so foreign files at the root
    /// of modDir don't make the folder count as stale.
    /// </summary>
    public async Task<bool> HoldsCurrentVersionAsync(string folder, string modDir, CancellationToken ct = default)
    {
        var index = await GetIndexAsync(ct);
        var entry = FindEntry(index, folder);
        if (entry is null || !SlugRe.IsMatch(entry.Slug)) return false;

        var state = LoadState(entry.Slug);
        // The token only stops the walk from starting; once running it goes to the end.
        return await Task.Run(() => IsIntact(modDir, state, entry, true), ct);
    }

    /// <summary>
    /// When the caller passes folder, files at that folder's root that aren't in the manifest are
    /// left alone both in checks and in cleanup.
    /// </summary>
    public async Task<string> EnsureModAsync(WorkshopMod mod, int index, int total,
        IProgress<ModProgress> progress, CancellationToken ct = default, string? folder = null)
    {
        progress.Report(new ModProgress(mod.Name, index, total, 0, 0, 0, false));

        var cdn = await GetIndexAsync(ct);
        var entry = FindEntry(cdn, mod.Name)
                    ?? throw new InvalidOperationException(L.F(L.CdnModUnknown, mod.Name));

        // Validated before any path or state file name is built from the entry.
        if (!IsSafeName(entry.Folder) || !SlugRe.IsMatch(entry.Slug) || !IsSafeRelative(entry.Manifest))
            throw new InvalidOperationException(L.F(L.CdnManifestBroken, mod.Name));

        var modDir = folder ?? Path.Combine(_modsRoot, entry.Folder);
        var keepRootExtras = folder is not null;
        Directory.CreateDirectory(modDir);

        // Loaded once, then updated during selection and downloads and saved in the finally block
        // and at the end.
        var state = LoadState(entry.Slug);

        // всё на месте - манифест не нужен
        if (await Task.Run(() => IsIntact(modDir, state, entry, keepRootExtras), ct))
        {
            progress.Report(new ModProgress(mod.Name, index, total, 100,
                (ulong)entry.Size, (ulong)entry.Size, false));
            return modDir;
        }

        // Bases are probed only when the fast path fails.
        var bases = await GetBasesAsync(ct);
        var manifest = await GetJsonAsync<CdnManifest>(entry.Manifest, bases, ct)
                       ?? throw new InvalidOperationException(L.F(L.CdnManifestUnavailable, entry.Folder));
        if (!IsValid(manifest, entry))
            throw new InvalidOperationException(L.F(L.CdnManifestBroken, entry.Folder));

        // сверка по хешам занимает время, поэтому о ней тоже сообщаем
        var checkTotal = Math.Max(1L, manifest.Files.Sum(f => f.Size));
        var checkThrottle = new Throttle();
        // Check reports carry true as the last flag and zero byte counts; with 300 of 1200 MB
        // checked the report shows 25%.
        var toDownload = await Task.Run(() => SelectFilesToDownload(manifest, modDir, state,
            done =>
            {
                if (checkThrottle.Due())
                    progress.Report(new ModProgress(mod.Name, index, total,
                        done * 100.0 / checkTotal,
                        0, 0, true));
            }, ct), ct);
        // Counts whole file sizes, while the per-file counts in received can start at a resume
        // offset supplied through the callback.
        var totalBytes = toDownload.Sum(f => f.Size);

        if (toDownload.Count > 0) EnsureFreeSpace(modDir, entry.Folder, toDownload);

        // One slot per manifest path holding that file's latest byte count; report sums the slots.
        var received = new ConcurrentDictionary<string, long>(StringComparer.Ordinal);
        var throttle = new Throttle();
        var stateGate = new object();

        // Throttled unless always is set; the sum is clamped to totalBytes, and zero totalBytes
        // reports 100%.
        void report(bool always = false)
        {
            if (!always && !throttle.Due()) return;
            var sum = Math.Min(received.Values.Sum(), totalBytes);
            progress.Report(new ModProgress(mod.Name, index, total,
                totalBytes > 0 ? sum * 100.0 / totalBytes : 100,
                (ulong)sum, (ulong)totalBytes, false));
        }

        try
        {
            // Largest files first so long transfers start early; cancelling ct stops new files
            // from being started.
            await Parallel.ForEachAsync(toDownload.OrderByDescending(f => f.Size),
                new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = ct },
                async (file, token) =>
                {
                    // LocalPath throws if the manifest path would land outside modDir.
                    var target = LocalPath(modDir, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Uses the same key layout as the meta.cpp lookup: objects prefix plus
                    // ObjectKey of the file hash.
                    await DownloadAsync($"{manifest.Objects}{ObjectKey(file.Sha256)}", target, file, bases,
                        b =>
                        {
                            received[file.Path] = b;
                            report();
                        }, token);

                    // Pins the slot to the full size so the sum is exact even if the last callback
                    // reported less.
                    received[file.Path] = file.Size;
                    lock (stateGate)  // state.Files не потокобезопасен
                        state.Files[file.Path] = Describe(target, file.Sha256);
                    report();
                });
        }
        finally
        {
            // уже скачанное запоминаем и при обрыве
            lock (stateGate) SaveState(entry.Slug, state);
        }

        // Runs only after every download succeeded. If it throws on a busy file, Folder and
        // Version below are not updated, so the next run can't take the fast path.
        RemoveStrays(modDir, manifest, state, keepRootExtras);
        state.Folder = entry.Folder;
        // Version is written after files and strays are settled, and IsIntact requires it to match
        // the index.
        state.Version = entry.Version;
        SaveState(entry.Slug, state);

        // Forced so the final byte count gets past the throttle, then an exact 100% follows.
        report(always: true);
        progress.Report(new ModProgress(mod.Name, index, total, 100,
            (ulong)totalBytes, (ulong)totalBytes, false));
        return modDir;
    }

    // быстрая проверка по размеру и времени записи, без хешей
    private static bool IsIntact(string modDir, LocalModState state, CdnIndexEntry entry, bool keepRootExtras)
    {
        // The index's FileCount must equal the number of tracked files, and the recorded version
        // must match.
        if (state.Version != entry.Version || state.Files.Count != entry.FileCount
            || !Directory.Exists(modDir)) return false;

        foreach (var (relative, local) in state.Files)
        {
            // A state key that isn't a safe relative path fails the check instead of being
            // resolved.
            if (!IsSafeRelative(relative)) return false;
            var info = new FileInfo(LocalPath(modDir, relative));
            // Write time must match to the exact tick; touching or copying a file sends the mod
            // down the slow path.
            if (!info.Exists || info.Length != local.Size || info.LastWriteTimeUtc.Ticks != local.WriteTimeUtcTicks)
                return false;
        }

        // Also rejects untracked files. If state tracks 10 files and the disk holds 11 including a
        // root "readme.txt", keepRootExtras yields 10 and passes, otherwise 11 fails.
        var root = Path.GetFullPath(modDir).TrimEnd(Path.DirectorySeparatorChar);
        return Directory.EnumerateFiles(modDir, "*", SearchOption.AllDirectories)
                   .Count(f => !keepRootExtras || !IsSteamsRootFile(root, f, state.Files.Keys))
               == state.Files.Count;
    }

    // посторонний файл в самом корне папки мода
    private static bool IsSteamsRootFile(string root, string path, IEnumerable<string> known)
    {
        // True only for a file directly in root whose name isn't a tracked key. Tracked keys use
        // '/', so only root-level keys can equal a bare name.
        var full = Path.GetFullPath(path);
        if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase))
            return false;

        var name = Path.GetFileName(full);
        return !known.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A file that is missing or has the wrong size goes straight to download without hashing. A
    /// right-sized file that state doesn't vouch for is hashed; on a match its state entry is
    /// refreshed instead of downloading. onChecked gets cumulative manifest sizes, skipped files
    /// included.
    /// </summary>
    private static List<CdnFile> SelectFilesToDownload(CdnManifest manifest, string modDir, LocalModState state,
        Action<long> onChecked, CancellationToken ct)
    {
        var toDownload = new List<CdnFile>();
        long done = 0;

        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var target = LocalPath(modDir, file.Path);
            var info = new FileInfo(target);

            if (!info.Exists || info.Length != file.Size) toDownload.Add(file);
            else if (!state.Files.TryGetValue(file.Path, out var local) || local.Size != info.Length
                     || local.WriteTimeUtcTicks != info.LastWriteTimeUtc.Ticks
                     || !string.Equals(local.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // HashFile returns an empty string on I/O failure, which never equals a valid
                // hash, so an unreadable file is downloaded again.
                if (string.Equals(HashFile(target, ct), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    state.Files[file.Path] = Describe(target, file.Sha256);
                else toDownload.Add(file);
            }

            done += file.Size;
            onChecked(done);
        }

        return toDownload;
    }

    // убирает файлы, которых нет в манифесте; при keepRootExtras файлы в корне папки не трогает
    private static void RemoveStrays(string modDir, CdnManifest manifest, LocalModState state,
        bool keepRootExtras)
    {
        // Case-insensitive set of manifest paths in '/' form, compared against relative paths
        // built below.
        var expected = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var root = Path.GetFullPath(modDir).TrimEnd(Path.DirectorySeparatorChar);

        string? blocked = null;
        Exception? cause = null;

        // ToList takes a snapshot before deleting, so the walk isn't disturbed by its own
        // deletions.
        foreach (var path in Directory.EnumerateFiles(modDir, "*", SearchOption.AllDirectories).ToList())
        {
            // Cuts off root and its separator, then normalises: "C:\mods\@X\addons\a.pbo" becomes
            // "addons/a.pbo".
            var relative = Path.GetFullPath(path)[(root.Length + 1)..].Replace('\\', '/');
            if (expected.Contains(relative)) continue;
            // Root-level names have no '/', so with keepRootExtras they are kept.
            if (keepRootExtras && !relative.Contains('/')) continue;

            // A failed delete doesn't stop the loop; only the first blocked path and its exception
            // are kept for the error thrown below.
            try
            {
                DeleteFile(path);
                state.Files.Remove(relative);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                blocked ??= relative;
                cause ??= ex;
            }
        }

        // пустые папки, от вложенных к внешним
        foreach (var dir in Directory.EnumerateDirectories(modDir, "*", SearchOption.AllDirectories)
                     .OrderByDescending(d => d.Length))
            try
            {
                // Longer paths come first, so a child folder goes before its parent and a parent
                // it empties can still be removed in this pass.
                if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            }
            catch
            {
                // не удалилась - не страшно
            }

        // в состоянии остаются только файлы манифеста
        foreach (var key in state.Files.Keys.Where(k => !expected.Contains(k)).ToList())
            state.Files.Remove(key);

        // Thrown only after every other delete, the folder cleanup and the state pruning have run.
        if (blocked is not null)
            throw new InvalidOperationException(L.F(L.CdnFileBusy, blocked), cause);
    }

    /// <summary>
    /// Only read-only files get a second try; other access errors, or a failed retry, propagate to
    /// RemoveStrays.
    /// </summary>
    private static void DeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (UnauthorizedAccessException) when (File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly))
        {
            // файл только для чтения - снимаем атрибут и пробуем снова
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            File.Delete(path);
        }
    }

    // место проверяем заранее; уже скачанная часть .part из требуемого вычитается
    private static void EnsureFreeSpace(string modDir, string folder, IReadOnlyCollection<CdnFile> needed)
    {
        // Partial downloads count against the need. A 800 MB file with a 300 MB part needs 500 MB,
        // and a part longer than its file counts as complete.
        long required = 0;
        foreach (var file in needed)
        {
            // The part name includes the first 12 hash characters, so a part left from a different
            // hash isn't counted.
            var target = PartPath(LocalPath(modDir, file.Path), file);
            required += file.Size - (File.Exists(target) ? Math.Min(new FileInfo(target).Length, file.Size) : 0);
        }

        try
        {
            // The drive is taken from the root of modDir's full path.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(modDir))!);
            if (drive.AvailableFreeSpace >= required + FreeSpaceMargin) return;
            // InvalidOperationException isn't in the filter below, so this error reaches the
            // caller while drive errors are swallowed.
            throw new InvalidOperationException(L.F(L.CdnNoSpace, drive.Name, folder,
                FormatGigabytes(required + FreeSpaceMargin), FormatGigabytes(drive.AvailableFreeSpace)));
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // диск, который DriveInfo не понял: проверку пропускаем
        }
    }

    /// <summary>
    /// Waits 2 &lt;&lt; attemptsMade seconds, capped at 30: after 1 attempt 4 s, 2 → 8 s, 3 → 16 s,
    /// 4 → 30 s. At 5 or more there is no wait.
    /// </summary>
    private static Task PauseAsync(int attemptsMade, CancellationToken ct) =>
        attemptsMade >= AttemptsPerFile
            ? Task.CompletedTask
            : Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 << attemptsMade)), ct);

    // одна попытка: докачивает файл с места обрыва и сверяет SHA-256
    private async Task DownloadOnceAsync(string url, string part, CdnFile file, Action<long> onBytes, CancellationToken ct)
    {
        // Fed first with the bytes already on disk and then with new ones, so the final digest
        // covers the whole file.
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A part longer than the file can't be a prefix of it, so it is dropped and the download
        // starts over.
        if (offset > file.Size) { File.Delete(part); offset = 0; }

        // The prefix is rehashed from disk, so a resumed file is checked as a whole.
        if (offset > 0)
            await HashPrefixAsync(part, offset, hasher, ct);
        onBytes(offset);

        // A part already at full size sends no request; only the hash check below runs.
        if (offset < file.Size)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Asks for "bytes=offset-", i.e. from offset to the end.
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);

            // The headers get the same limit as a read, or a base that never answers would hold
            // the download for good.
            using var headersLimit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            headersLimit.CancelAfter(ReadTimeout);
            using var response = await _files.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headersLimit.Token);

            // A 416, or a 206 starting anywhere but offset, means the part can't be continued. For
            // example, offset 1000 with Content-Range starting at 0 deletes the part.
            if (response.StatusCode is HttpStatusCode.RequestedRangeNotSatisfiable
                || (response.StatusCode == HttpStatusCode.PartialContent
                    && response.Content.Headers.ContentRange?.From != offset))
            {
                // сервер не может продолжить с нашего места - начатое выбрасываем
                File.Delete(part);
                throw new IOException(L.F(L.CdnCutShort, Path.GetFileName(file.Path)));
            }

            // Other error statuses throw HttpRequestException.
            response.EnsureSuccessStatusCode();

            // A 200 answer to a range request carries the whole body, so the part is recreated
            // with FileMode.Create.
            bool append = response.StatusCode == HttpStatusCode.PartialContent;
            if (offset > 0 && !append)
            {
                // сервер прислал файл целиком: начатый хеш и прогресс сбрасываем
                hasher.GetHashAndReset();
                offset = 0;
                onBytes(0);
            }

            var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                await using var body = await response.Content.ReadAsStreamAsync(ct);
                await using (var stream = new FileStream(part, append ? FileMode.Append : FileMode.Create,
                                  FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
                {
                    while (true)
                    {
                        int read;
                        // A fresh linked source per read makes the timer measure a single stalled
                        // read.
                        using (var perRead = CancellationTokenSource.CreateLinkedTokenSource(ct))
                        {
                            perRead.CancelAfter(ReadTimeout);
                            try
                            {
                                read = await body.ReadAsync(new Memory<byte>(buffer, 0, BufferSize), perRead.Token);
                            }
                            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                            {
                                throw new IOException(L.CdnStalled); // обрыв, а не отмена: докачка сама разберётся
                            }
                        }

                        if (read == 0) break;
                        // More bytes than the declared size can never match, so it fails at once.
                        if (offset + read > file.Size)
                            throw new HashMismatchException(L.F(L.CdnHashMismatch, Path.GetFileName(file.Path)));
                        hasher.AppendData(buffer, 0, read);
                        await stream.WriteAsync(buffer.AsMemory(0, read), ct);

                        offset += read;
                        onBytes(offset);
                    }
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        // The stream ended early; thrown as IOException, not as a hash mismatch.
        if (offset != file.Size)
            throw new IOException(L.F(L.CdnCutShort, Path.GetFileName(file.Path)));

        // The digest is lowercased and compared ignoring case against the manifest hash.
        if (!string.Equals(Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant(),
                file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new HashMismatchException(L.F(L.CdnHashMismatch, Path.GetFileName(file.Path)));
    }

    /// <summary>
    /// Reads exactly length bytes; if the file ends sooner it throws IOException.
    /// </summary>
    private static async Task HashPrefixAsync(string path, long length, IncrementalHash hasher, CancellationToken ct)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var left = length;
            while (left > 0)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(BufferSize, left)), ct);
                if (read == 0) throw new IOException(L.F(L.CdnCutShort, Path.GetFileName(path)));
                hasher.AppendData(buffer, 0, read);
                left -= read;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// The result is cached until BeginLaunch. With a single base there is no probe; otherwise
    /// every base is pinged in parallel with a 2.5-second limit.
    /// </summary>
    private async Task<string[]> GetBasesAsync(CancellationToken ct)
    {
        if (_bases is not null) return _bases;

        var bases = _launchBases;
        if (bases.Length <= 1) return _bases = bases;

        var rounds = await Task.WhenAll(bases.Select(async b =>
        {
            var clock = Stopwatch.StartNew();
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(2500);
                using var response = await _meta.GetAsync($"{b}ping.txt", HttpCompletionOption.ResponseHeadersRead, cts.Token);
                // A response with an error status counts the same as no response.
                return (Base: b, Ms: response.IsSuccessStatusCode ? clock.ElapsedMilliseconds : long.MaxValue);
            }
            catch
            {
                return (Base: b, Ms: long.MaxValue);
            }
        }));

        // Only answered versus unanswered decides the order. OrderBy is stable, so each group
        // keeps the configured order of its bases.
        return _bases = [.. rounds.OrderBy(r => r.Ms == long.MaxValue ? 1 : 0).Select(r => r.Base)];
    }

    /// <summary>
    /// Cached until BeginLaunch; a missing index or one with a newer schema throws.
    /// </summary>
    private async Task<CdnIndex> GetIndexAsync(CancellationToken ct)
    {
        if (_index is not null) return _index;

        var bases = await GetBasesAsync(ct);
        var index = await GetJsonAsync<CdnIndex>("mods/index.json", bases, ct)
                    ?? throw new InvalidOperationException(L.CdnIndexUnavailable);
        if (index.SchemaVersion > SupportedSchema)
            throw new InvalidOperationException(L.CdnIndexNewer);

        // A null mod list becomes empty so callers can enumerate it.
        index.Mods ??= [];
        return _index = index;
    }

    // ответ первой основы, отдавшей JSON без ошибки
    private async Task<T?> GetJsonAsync<T>(string relativePath, string[] bases, CancellationToken ct) where T : class
    {
        // Bases are tried in order, and an HTTP error, timeout or malformed JSON moves on to the
        // next. A body that is the JSON literal null returns null at once.
        foreach (var b in bases)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var response = await _meta.GetAsync(b + relativePath, ct);
                response.EnsureSuccessStatusCode();
                return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(ct), JsonOpts);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // следующая основа
            }
        }

        return null;
    }

    /// <summary>
    /// Two passes. First a trimmed, case-insensitive match on folder, slug or a Match alias, then
    /// the same fields compared after Loosen. Any exact match in a later entry beats a loose match
    /// in an earlier one.
    /// </summary>
    internal static CdnIndexEntry? FindEntry(CdnIndex index, string name)
    {
        var entry = index.Mods.FirstOrDefault(e => Same(e.Folder, name)
                                                   || Same(e.Slug, name)
                                                   || e.Match.Any(m => Same(m, name)));
        if (entry is not null) return entry;

        var loose = Loosen(name);
        return index.Mods.FirstOrDefault(e => Loosen(e.Folder) == loose
                                              || Loosen(e.Slug) == loose
                                              || e.Match.Any(m => Loosen(m) == loose));
    }

    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Objects must end in '/' and be a safe relative path once trimmed: "objects/" passes, while
    /// "objects" and "/objects/" fail. Paths differing only in case count as duplicates.
    /// </summary>
    internal static bool IsValid(CdnManifest m, CdnIndexEntry entry) =>
        m.SchemaVersion <= SupportedSchema && m.Version == entry.Version
        && m.Files is { Count: > 0 } && m.Objects.EndsWith('/') && IsSafeRelative(m.Objects.TrimEnd('/'))
        && m.Files.All(f => IsSafeRelative(f.Path) && f.Size >= 0 && Sha256Re.IsMatch(f.Sha256))
        && m.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == m.Files.Count;

    /// <summary>
    /// A single name with no invalid file-name characters, and not "." or "..".
    /// </summary>
    private static bool IsSafeName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name != "." && name != ".." && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// Splits on both separators; "a//b" or a trailing slash yields an empty segment and fails.
    /// </summary>
    internal static bool IsSafeRelative(string path) =>
        !string.IsNullOrWhiteSpace(path) && !Path.IsPathRooted(path) && path.Split('/', '\\').All(IsSafeName);

    private static string LocalPath(string modDir, string relative)
    {
        // Comparing with a trailing separator keeps a sibling such as "@Mod2" from passing as
        // inside "@Mod".
        var root = Path.GetFullPath(modDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(L.F(L.CdnManifestBroken, Path.GetFileName(modDir)));
        return path;
    }

    /// <summary>
    /// The first two hash characters become a directory: "ab12…" maps to "ab/ab12…".
    /// </summary>
    private static string ObjectKey(string sha256) => $"{sha256[..2]}/{sha256}";

    /// <summary>
    /// Sits next to the target with 12 hash characters in its name, so parts of different contents
    /// never share a file.
    /// </summary>
    private static string PartPath(string target, CdnFile file) => target + "." + file.Sha256[..12] + ".part";

    /// <summary>
    /// Divides by 1 &lt;&lt; 30, so 1,610,612,736 bytes shows as 1.5.
    /// </summary>
    private static string FormatGigabytes(long bytes) => L.F(L.Gigabytes, bytes / (double)(1 << 30));

    private string StatePath(string slug) => Path.Combine(_stateRoot, slug + ".json");

    /// <summary>
    /// A missing, unreadable or malformed file gives an empty state. That fails IsIntact and makes
    /// selection hash every file whose size already matches.
    /// </summary>
    private LocalModState LoadState(string slug)
    {
        try
        {
            var path = StatePath(slug);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<LocalModState>(File.ReadAllText(path), JsonOpts) ?? new()
                : new();
        }
        catch
        {
            return new();
        }
    }

    private void SaveState(string slug, LocalModState state)
    {
        try
        {
            Directory.CreateDirectory(_stateRoot);
            File.WriteAllText(StatePath(slug), JsonSerializer.Serialize(state, JsonOpts));
        }
        catch
        {
            // состояние только ускорение: не вышло записать, сверим файлы по хешам заново
        }
    }

    /// <summary>
    /// A missing file is recorded with zero size and zero ticks.
    /// </summary>
    private static LocalFileState Describe(string path, string sha256)
    {
        var info = new FileInfo(path);
        return new()
        {
            Size = info.Exists ? info.Length : 0,
            WriteTimeUtcTicks = info.Exists ? info.LastWriteTimeUtc.Ticks : 0,
            Sha256 = sha256,
        };
    }

    /// <summary>
    /// Reads synchronously, checks cancellation once per buffer, and returns lowercase hex. I/O and
    /// access errors give an empty string.
    /// </summary>
    private static string HashFile(string path, CancellationToken ct)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, BufferSize, FileOptions.SequentialScan);
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                int read;
                while ((read = stream.Read(buffer, 0, BufferSize)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    hasher.AppendData(buffer, 0, read);
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
            return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
        }
        catch (IOException)
        {
            return string.Empty;
        }
        catch (UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch { /* не удалился - не страшно */ }
    }

    /// <summary>
    /// Disposes both HTTP clients; the instance can't download afterwards.
    /// </summary>
    public void Dispose()
    {
        _meta.Dispose();
        _files.Dispose();
    }
}
