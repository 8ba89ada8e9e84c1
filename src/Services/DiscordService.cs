using DiscordRPC;
using StalkerLauncher.Localization;

namespace StalkerLauncher.Services;

/// <summary>
/// Статус игрока в Discord — в лаунчере или в игре, с кнопками сайта и загрузки лаунчера — и id
/// вошедшего пользователя Discord. Без запущенного Discord ничего не показывается, id остаётся 0.
/// </summary>
public sealed class DiscordService : IDisposable
{
    internal const string SiteUrl = "https://community.example/";
    internal const string DownloadUrl = "https://community.example/launcher";

    /// <summary>How often the game process is looked for between RefreshActivity calls.</summary>
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(15);

    private readonly DiscordRpcClient _client = new(AppConfig.DiscordApplicationId);
    private readonly Timer _timer;
    private readonly object _gate = new();
    private DiscordActivity? _shown;
    private bool _disposed;
    private ulong _userId;

    /// <summary>Connects in the background (the package retries until Discord is up) and starts the polling.</summary>
    public DiscordService()
    {
        // The package raises its events on its own thread.
        _client.OnReady += (_, e) => Volatile.Write(ref _userId, e.User.ID);
        _client.Initialize();
        _timer = new Timer(_ => RefreshActivity(), null, TimeSpan.Zero, PollEvery);
    }

    /// <summary>The signed-in Discord user's id; 0 until Discord has answered.</summary>
    public ulong UserId => Volatile.Read(ref _userId);

    /// <summary>Looks for the game now and sends the presence if the activity has changed.</summary>
    public void RefreshActivity()
    {
        lock (_gate)
        {
            var now = GameProcess.IsRunning() ? DiscordActivity.InGame : DiscordActivity.InLauncher;
            if (_disposed || _shown == now) return;
            _shown = now;
            // The package keeps the last presence and sends it once Discord connects.
            _client.SetPresence(new RichPresence
            {
                // The image keys are the Discord application's art assets; the elapsed time
                // starts over with each activity.
                Assets = new Assets { LargeImageKey = now == DiscordActivity.InGame ? "game" : "launcher" },
                Timestamps = Timestamps.Now,
                Buttons =
                [
                    new Button { Label = L.DiscordButtonSite, Url = SiteUrl },
                    new Button { Label = L.DiscordButtonDownload, Url = DownloadUrl },
                ],
            });
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _timer.Dispose();
        _client.Dispose();
    }
}
