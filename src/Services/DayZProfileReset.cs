using System.IO;
using System.IO.Compression;

namespace StalkerLauncher.Services;

/// <summary>
/// Сброс профиля игры на этом ПК: папка профиля сохраняется в один zip рядом с ней, затем её
/// файлы удаляются. Игра создаст их заново при следующем старте.
/// </summary>
public static class DayZProfileReset
{
    /// <param name="folder">The profile folder; null is DayZ's own (DayZLastServer.ProfileFolder).</param>
    /// <param name="isGameRunning">Null asks <see cref="GameProcess.IsRunning"/>.</param>
    public static ProfileResetResult Clear(string? folder = null, Func<bool>? isGameRunning = null)
    {
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder ?? DayZLastServer.ProfileFolder));
        if (!Directory.Exists(folder) || !Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any())
            return new(ProfileResetOutcome.NothingThere, 0, 0, null);
        if ((isGameRunning ?? GameProcess.IsRunning)())
            return new(ProfileResetOutcome.GameRunning, 0, 0, null);

        // Beside the folder, e.g. Documents\DayZ-backup-20250131-184500.zip.
        var backup = folder + "-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip";
        bool created = false;
        try
        {
            // CreateNew: an archive already there is never overwritten, nor deleted below.
            using var zip = new FileStream(backup, FileMode.CreateNew);
            created = true;
            ZipFile.CreateFromDirectory(folder, zip);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A half-written archive is no backup; nothing has been deleted.
            if (created) try { File.Delete(backup); } catch (Exception d) when (d is IOException or UnauthorizedAccessException) { }
            return new(ProfileResetOutcome.BackupFailed, 0, 0, null);
        }

        int deleted = 0, failed = 0;
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList())
        {
            try { File.Delete(file); deleted++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { failed++; }
        }
        return new(failed == 0 ? ProfileResetOutcome.Done : ProfileResetOutcome.Partial, deleted, failed, backup);
    }
}
