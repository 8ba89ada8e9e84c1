using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using StalkerLauncher.Localization;
using StalkerLauncher.Models;

namespace StalkerLauncher.Services;

/// <summary>
/// Обновление лаунчера: документ версии с сайта, zip-архив с новым exe, проверка SHA-256 и сборки,
/// замена exe рядом с собой. Старый exe уходит в <c>.old</c> и удаляется, когда новый уже
/// запущен (при его проверке обновлений). Неудачные установки после загрузки записываются в
/// <c>update-failures.txt</c> рядом с exe, по строке с версией на каждую.
/// </summary>
public sealed class UpdateService
{
    /// <summary>После стольких неудачных установок одной версии она только показывается карточкой.</summary>
    private const int MaxFailures = 3;
    private const int BufferSize = 1 << 16;

    /// <summary>A read that brings nothing for this long counts as a stalled download.</summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(60);

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Folders that archive viewers unpack into: Temp itself, WinRAR's Rar$*, Explorer's
    /// Temp1_*.zip and any folder named like an archive.</summary>
    private static readonly Regex ViewerFolder = new(@"^(temp|rar\$.*|temp\d+_.*|.*\.zip)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The timeout covers the version document and the archive's headers; with ResponseHeadersRead
    /// the body is limited per read by ReadTimeout instead.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _exePath;
    private readonly Action<string> _start;

    /// <param name="exePath">The exe to replace; its folder is the one updated.</param>
    /// <param name="start">Starts the new exe.</param>
    public UpdateService(string? exePath = null, Action<string>? start = null)
    {
        _exePath = exePath ?? CurrentExePath;
        _start = start ?? (path => Process.Start(path)?.Dispose());
    }

    public static string CurrentExePath => Environment.ProcessPath!;

    private string OldPath => _exePath + ".old";
    private string FailuresPath => Path.Combine(Path.GetDirectoryName(_exePath)!, "update-failures.txt");

    /// <summary>
    /// Whether the full path lies in a temporary folder: under %TEMP%, or in a folder an archive
    /// viewer unpacks into (also when that is another user's or the system's Temp).
    /// </summary>
    public static bool IsTemporaryFolder(string path)
    {
        return path.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)
            || path.Split('\\', '/').Any(ViewerFolder.IsMatch);
    }

    /// <summary>
    /// The announced update, or null when this build is current or newer. Blocked tells why an
    /// update can't be applied now. Deletes the <c>.old</c> exe an earlier update left.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        try { File.Delete(OldPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* next start */ }

        UpdateInfo update;
        Version version;
        try
        {
            update = JsonSerializer.Deserialize<UpdateInfo>(await _http.GetStringAsync(AppConfig.ApiVersion), JsonOpts)!;
            version = Normalize(Version.Parse(update.Version));
            _ = new Uri(update.Url, UriKind.Absolute);
        }
        catch
        {
            // Network, HTTP status, JSON, a bad version or url: all read as an unreachable server.
            throw new ServerUnreachableException(L.ServerUnreachable);
        }
        if (version <= Normalize(Version.Parse(AppConfig.LauncherVersion))) return null;

        update.Blocked = OtherCopyRuns() ? L.UpdateOtherCopy
            : Failures(update.Version) >= MaxFailures ? L.F(L.UpdateGaveUp, update.Version)
            : null;
        return update;
    }

    /// <summary>
    /// Downloads the archive with progress 0–100, checks it, puts its exe in place of the running
    /// one and starts it. Every failure throws with the text the player sees; a failure after the
    /// download is counted against this version.
    /// </summary>
    public async Task DownloadAndApplyAsync(UpdateInfo update, IProgress<double> progress)
    {
        var zip = Path.GetTempFileName();
        try
        {
            var hash = await DownloadAsync(update.Url, zip, progress);
            try
            {
                Apply(update, zip, hash);
            }
            catch
            {
                try { File.AppendAllText(FailuresPath, update.Version + Environment.NewLine); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* not counted */ }
                throw;
            }
        }
        finally
        {
            File.Delete(zip);
        }
    }

    /// <summary>Writes the archive to the file and returns its SHA-256 in hex.</summary>
    private async Task<string> DownloadAsync(string url, string target, IProgress<double> progress)
    {
        try
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var body = await response.Content.ReadAsStreamAsync();
            await using var file = File.Create(target);
            var buffer = new byte[BufferSize];
            long done = 0;
            while (true)
            {
                int read;
                using (var stall = new CancellationTokenSource(ReadTimeout))
                {
                    try { read = await body.ReadAsync(buffer, stall.Token); }
                    catch (OperationCanceledException) { throw Fail(L.UpdateStalled); }
                    catch (IOException) { throw Fail(L.UpdateCutShort); }
                }
                if (read == 0) break;
                hasher.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (total > 0) progress.Report(100.0 * done / total.Value);
            }
            if (total is { } length && done != length) throw Fail(L.UpdateCutShort);
            progress.Report(100);
            return Convert.ToHexString(hasher.GetHashAndReset());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw Fail(L.F(L.UpdateDownloadFailed, e.Message));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw Explain(e, target);
        }
    }

    private void Apply(UpdateInfo update, string zip, string hash)
    {
        if (!string.Equals(hash, update.Sha256, StringComparison.OrdinalIgnoreCase))
            throw Fail(L.UpdateHashMismatch);

        var fresh = _exePath + ".new";
        try
        {
            using var archive = ZipFile.OpenRead(zip);
            var name = Path.GetFileName(_exePath);
            var entry = archive.Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                        ?? throw Fail(L.UpdateNoExe);
            entry.ExtractToFile(fresh, true);
        }
        catch (InvalidDataException)
        {
            File.Delete(fresh);
            throw Fail(L.UpdateBrokenArchive);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            File.Delete(fresh);
            throw Explain(e, fresh);
        }

        var info = FileVersionInfo.GetVersionInfo(fresh);
        var build = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        if (build != Normalize(Version.Parse(update.Version)))
        {
            File.Delete(fresh);
            throw Fail(L.F(L.UpdateWrongBuild, build, update.Version));
        }

        // Windows lets a running exe be renamed, not deleted: it waits as .old for the new one.
        try
        {
            File.Move(_exePath, OldPath, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            File.Delete(fresh);
            throw Explain(e, _exePath);
        }
        try
        {
            File.Move(fresh, _exePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            File.Move(OldPath, _exePath);
            File.Delete(fresh);
            throw Explain(e, _exePath, L.UpdateNotApplied);
        }

        try { _start(_exePath); }
        catch (Exception e) { throw Fail(L.F(L.UpdateRestartFailed, e.Message)); }
    }

    private bool OtherCopyRuns()
    {
        var copies = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_exePath));
        try { return copies.Any(p => p.Id != Environment.ProcessId); }
        finally { foreach (var p in copies) p.Dispose(); }
    }

    private int Failures(string version) =>
        File.Exists(FailuresPath) ? File.ReadLines(FailuresPath).Count(l => l == version) : 0;

    /// <summary>1.2 and 1.2.0.0 compare equal.</summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static InvalidOperationException Fail(string text) => new(text);

    /// <summary>
    /// The player's text for a file error at the path: no rights, no space, a busy file, or
    /// <paramref name="otherwise"/> (by default the error's own text).
    /// </summary>
    private static InvalidOperationException Explain(Exception e, string path, string? otherwise = null)
    {
        var folder = Path.GetDirectoryName(path)!;
        // Win32 codes in the low word: 32/33 sharing and lock violation, 39/112 disk full.
        var text = (e, e.HResult & 0xFFFF) switch
        {
            (UnauthorizedAccessException, _) => L.F(L.UpdateNoRights, folder),
            (IOException, 39 or 112) => L.F(L.UpdateNoSpace, folder),
            (IOException, 32 or 33) => L.F(L.UpdateFileBusy, Path.GetFileName(path)),
            _ => otherwise ?? L.F(L.UpdateFailed, e.Message),
        };
        return new InvalidOperationException(text, e);
    }
}

/// <summary>
/// Site is zero, so default(MirrorSource) is Site.
/// </summary>
public enum MirrorSource
{
    Site,
    Saved,
    BuiltIn,
}

public enum MoveOutcome
{
    InPlace,
    Moved,
    GameRunning,
    NoSpace,
    NotWritable,
    Failed
}
