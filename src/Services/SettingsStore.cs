using System.IO;
using System.Text.Json;
using StalkerLauncher.Models;

namespace StalkerLauncher.Services;

/// <summary>Всё, что лаунчер помнит между запусками.</summary>
public sealed class LauncherSettings
{
    public string? Nick { get; set; }
    public string? Skin { get; set; }
    public string? GamePath { get; set; }
    public string? WorkshopPath { get; set; }
    public string? ModsHome { get; set; }
    public string? SelectedServer { get; set; }
    public List<ServerInfo>? CachedServers { get; set; }
    public long LastSeenNewsId { get; set; }

    // последний список модов сервера, на случай когда сервер не отвечает
    public List<WorkshopMod>? CachedMods { get; set; }
    public string? CachedModsUtc { get; set; }
    public string? CachedModsServer { get; set; }

    // наша сборка в Workshop: текущий номер, прежние и передача в учёт Steam
    public ulong OurWorkshopId { get; set; }
    public List<ulong>? OurWorkshopIdsBefore { get; set; }
    public ulong OurWorkshopHandedOver { get; set; }
    public ulong OurWorkshopHandOverFailed { get; set; }
    public string? OurModFolder { get; set; }

    public string? MirrorPrimary { get; set; }
    public string? MirrorBackup { get; set; }

    // параметры запуска
    public bool Window { get; set; }
    public bool NoPause { get; set; }
    public bool NoSplash { get; set; }
    public bool NoBenchmark { get; set; }
    public bool NoBattlEye { get; set; }
    public bool RunAsAdmin { get; set; }

    // видео; пустая строка — «как в игре»
    /// <summary>"", "fullscreen" or "window".</summary>
    public string DisplayMode { get; set; } = string.Empty;
    /// <summary>"" or "1920x1080".</summary>
    public string Resolution { get; set; } = string.Empty;
    /// <summary>"", "on" or "off".</summary>
    public string VSync { get; set; } = string.Empty;
}

/// <summary>
/// Настройки в <c>settings.json</c> в папке лаунчера. Файла нет — это первый запуск.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly object _gate = new();
    private readonly string _path;

    public SettingsStore(string? path = null)
    {
        _path = path ?? Path.Combine(LocalModFiles.DefaultHome, "settings.json");
        IsFirstRun = !File.Exists(_path);
        try
        {
            if (!IsFirstRun)
                Settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(_path), JsonOpts) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // испорченный файл - начинаем с чистых настроек
        }
        Settings ??= new();
    }

    public LauncherSettings Settings { get; }

    public bool IsFirstRun { get; }

    /// <summary>Пишет через временный файл; не вышло записать — не страшно, запишем в следующий раз.</summary>
    public void Save()
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                var temp = _path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(Settings, JsonOpts));
                File.Move(temp, _path, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
