/*
 * Hooks three unhandled-exception sources to CrashReporter, then builds the services, finds the
 * Steam and game paths on first run, and hands everything to MainViewModel, which becomes the
 * window's DataContext. Four of the services go into _owned and are disposed when the app exits.
 */
using System.Windows;
using System.Windows.Threading;
using StalkerLauncher.Services;
using StalkerLauncher.ViewModels;

namespace StalkerLauncher;

/// <summary>
/// Точка входа: собирает службы, главную модель и окно. Любой сбой записывается
/// в журнал CrashReporter и показывается игроку.
/// </summary>
public partial class App : Application
{
    private readonly List<IDisposable> _owned = [];

    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnDispatcherException;
        // ExceptionObject need not be an Exception; the as-cast then hands Report a null.
        AppDomain.CurrentDomain.UnhandledException += (_, a) => CrashReporter.Report(a.ExceptionObject as Exception, "AppDomain");
        TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            CrashReporter.Report(a.Exception, "TaskScheduler");
            // Marks the task exception observed once it has been reported.
            a.SetObserved();
        };
        base.OnStartup(e);

        var store = new SettingsStore();
        var api = new ApiClient(AppConfig.ApiBase);
        var steam = new SteamService();
        steam.Initialize();
        var paths = new SteamPathResolver();
        // Первый запуск: пути Steam и игры находим сами.
        if (store.IsFirstRun)
        {
            // Saved at once so the resolved paths persist even if a later startup step fails.
            paths.Resolve(store.Settings);
            store.Save();
        }
        var discord = new DiscordService();
        var localFiles = new LocalModFiles(store);
        var cdn = new CdnModService(localFiles.ModsRoot, null, localFiles.StateRoot);
        var link = new AccountLinkService(api, steam, () => discord.UserId);
        var profile = new ProfileService(api, store, () => steam.SteamId, () => discord.UserId);
        // The order of this list is the order OnExit disposes them in, so api goes last.
        _owned.AddRange([steam, discord, cdn, api]);

        var vm = new MainViewModel(store, api, steam, new GameLauncher(), paths, new UpdateService(),
            new ServerQueryService(), discord, cdn, link, profile, new SkinImageLoader(), localFiles,
            new MirrorService(api, store), store.IsFirstRun);
        var window = new MainWindow { DataContext = vm };
        // Lets the view model minimize the window without holding a reference to it.
        vm.MinimizeRequested += () => window.WindowState = WindowState.Minimized;
        MainWindow = window;
        window.Show();
    }

    private void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        CrashReporter.Report(e.Exception, "Dispatcher");
        // Окно остаётся: игрок уже увидел сообщение и может продолжить. Сбой до показа окна
        // завершает приложение.
        e.Handled = MainWindow is { IsVisible: true };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        foreach (var owned in _owned)
        {
            // Each object is disposed in its own try, so one that throws does not stop the rest.
            try { owned.Dispose(); }
            catch { /* на выходе не страшно */ }
        }
        base.OnExit(e);
    }
}
