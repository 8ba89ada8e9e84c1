using System.IO;
using System.Net;
using System.Net.Http;
using StalkerLauncher.Localization;

namespace StalkerLauncher.Services;

/// <summary>mods/index.json: какие моды есть на CDN.</summary>
public sealed class CdnIndex
{
    public int SchemaVersion { get; set; }
    public List<CdnIndexEntry> Mods { get; set; }
}

/// <summary>Мод в индексе: папка, слаг, другие его имена, манифест и сводка по версии.</summary>
public sealed class CdnIndexEntry
{
    public string Folder { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public List<string> Match { get; set; } = [];
    public string Manifest { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public long Size { get; set; }
    public int FileCount { get; set; }
}

/// <summary>Манифест версии мода: где лежат объекты и какие файлы собрать.</summary>
public sealed class CdnManifest
{
    public int SchemaVersion { get; set; }
    public string Version { get; set; } = string.Empty;
    public string Objects { get; set; } = string.Empty;
    public List<CdnFile> Files { get; set; }
}

public sealed class CdnFile
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>Что уже лежит в папке мода: версия и файлы, проверенные по хешу.</summary>
public sealed class LocalModState
{
    public string Folder { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public Dictionary<string, LocalFileState> Files { get; set; } = [];
}

public sealed class LocalFileState
{
    public long Size { get; set; }
    public long WriteTimeUtcTicks { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

public sealed partial class CdnModService
{
    // сравнение без регистра, '@', пробелов, '_' и '-'
    internal static string Loosen(string name) =>
        new string(name.Where(c => c is not ('@' or ' ' or '_' or '-')).ToArray()).ToLowerInvariant();

    // попытки идут по основам в порядке ответа; докачка продолжает тот же .part
    private async Task DownloadAsync(string relativeUrl, string target, CdnFile file, string[] bases,
        Action<long> onBytes, CancellationToken ct)
    {
        var part = PartPath(target, file);
        var missing = new HashSet<string>(StringComparer.Ordinal);
        Exception? last = null;
        for (var attempt = 0; attempt < AttemptsPerFile;)
        {
            var b = bases[attempt % bases.Length];
            try
            {
                await DownloadOnceAsync(b + relativeUrl, part, file, onBytes, ct);
                File.Move(part, target, true);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (HashMismatchException)
            {
                // испорченную часть не продолжаем
                TryDelete(part);
                throw;
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                last = ex;
                // файла нет ни на одной основе - повторять нечего
                if (missing.Add(b) && missing.Count == bases.Length)
                    throw new InvalidOperationException(L.F(L.CdnFileMissing, Path.GetFileName(file.Path)), ex);
            }
            catch (Exception ex)
            {
                last = ex;
            }

            attempt++;
            await PauseAsync(attempt, ct);
        }

        throw new InvalidOperationException(L.F(L.CdnDownloadFailed, Path.GetFileName(file.Path), last?.Message ?? string.Empty), last);
    }
}
