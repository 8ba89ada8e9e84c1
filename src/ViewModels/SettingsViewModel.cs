using Microsoft.Win32;
using StalkerLauncher.Localization;
using StalkerLauncher.Mvvm;
using StalkerLauncher.Services;

namespace StalkerLauncher.ViewModels;

/// <summary>Вариант в выпадающем списке: значение для настроек и его подпись.</summary>
public sealed record Choice(string Value, string Text);

/// <summary>
/// Страница «Параметры»: путь к игре, параметры запуска и графика. Каждое изменение
/// сохраняется сразу.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    private static readonly string[] CommonResolutions = ["1280x720", "1600x900", "1920x1080", "2560x1440", "3840x2160"];

    private readonly SettingsStore _store;

    public SettingsViewModel(SettingsStore store)
    {
        _store = store;
        BrowseGamePathCommand = new RelayCommand(BrowseGamePath);
        // Fills the three choice lists before the first binding reads them.
        ReloadVideo();
    }

    /// <summary>
    /// Reads _store.Settings on every access instead of caching it.
    /// </summary>
    private LauncherSettings S => _store.Settings;

    /// <summary>Ник меняется через сайт, здесь только показывается.</summary>
    public string Nick => S.Nick ?? string.Empty;

    public string GamePath
    {
        get => S.GamePath ?? string.Empty;
        // Every setter goes through Save, so each change is written to disk immediately.
        set => Save(() => S.GamePath = value);
    }

    public RelayCommand BrowseGamePathCommand { get; }

    private void BrowseGamePath()
    {
        var dialog = new OpenFolderDialog { Title = L.FieldGamePath, InitialDirectory = GamePath };
        // ShowDialog returns bool?, and only true means the player chose a folder.
        if (dialog.ShowDialog() == true) GamePath = dialog.FolderName;
    }

    // --- Параметры запуска ---
    public bool Window { get => S.Window; set => Save(() => S.Window = value); }
    public bool NoPause { get => S.NoPause; set => Save(() => S.NoPause = value); }
    public bool NoSplash { get => S.NoSplash; set => Save(() => S.NoSplash = value); }
    public bool NoBenchmark { get => S.NoBenchmark; set => Save(() => S.NoBenchmark = value); }
    public bool NoBattlEye { get => S.NoBattlEye; set => Save(() => S.NoBattlEye = value); }
    public bool RunAsAdmin { get => S.RunAsAdmin; set => Save(() => S.RunAsAdmin = value); }

    // --- Графика: пустое значение — «как в игре» ---
    public string DisplayMode { get => S.DisplayMode; set => Save(() => S.DisplayMode = value ?? string.Empty); }
    public string Resolution { get => S.Resolution; set => Save(() => S.Resolution = value ?? string.Empty); }
    public string VSync { get => S.VSync; set => Save(() => S.VSync = value ?? string.Empty); }

    public IReadOnlyList<Choice> DisplayModes { get; private set; } = [];
    public IReadOnlyList<Choice> Resolutions { get; private set; } = [];
    public IReadOnlyList<Choice> VSyncModes { get; private set; } = [];

    /// <summary>
    /// Перечитывает, что сейчас записано в конфиге игры, для подписи «Как в игре (сейчас: …)».
    /// </summary>
    public void ReloadVideo()
    {
        var now = DayZVideoConfig.Current();
        DisplayModes =
        [
            AsInGame(null),
            new("fullscreen", L.CfgFullscreen),
            new("window", L.CfgWindow),
        ];
        Resolutions =
        [
            AsInGame(now.Resolution.Length > 0 ? ResolutionText(now.Resolution) : null),
            .. CommonResolutions.Union(S.Resolution.Length > 0 ? [S.Resolution] : [])
                .Select(r => new Choice(r, ResolutionText(r))),
        ];
        VSyncModes =
        [
            AsInGame(now.VSync switch { "on" => L.CfgOn, "off" => L.CfgOff, _ => null }),
            new("on", L.CfgVSyncOn),
            new("off", L.CfgVSyncOff),
        ];
        // An empty name refreshes every binding, the lists included. Their private setters raise
        // no change notification of their own.
        OnPropertyChanged(string.Empty);
    }

    private static Choice AsInGame(string? now) => new(string.Empty, now is null ? L.CfgAsInGame : L.F(L.CfgAsInGameNow, now));

    /// <summary>
    /// Changes only the display text, so "1920x1080" is shown as "1920×1080". The stored Value
    /// keeps the 'x'.
    /// </summary>
    private static string ResolutionText(string value) => value.Replace('x', '×');

    /// <summary>Перечитывает настройки, которые поменял MainViewModel.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// CallerMemberName supplies the property's name, for example "Resolution". The change is
    /// applied, then saved, then announced.
    /// </summary>
    private void Save(Action change, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        change();
        _store.Save();
        OnPropertyChanged(name);
    }
}
