/*
 * Declares Steam access: readiness, id, problem text, initialization, ensuring workshop mods with
 * progress and cancellation, install checks and unsubscribing. Implementations are disposable.
 */
using System.Collections.Concurrent;
using Steamworks;
using StalkerLauncher.Models;

namespace StalkerLauncher.Services;

public interface ISteamService : IDisposable
{
    bool IsReady { get; }
    ulong SteamId { get; }
    string Problem { get; }
    bool Initialize();
    Task<IReadOnlyList<string>> EnsureModsAsync(
        IReadOnlyList<WorkshopMod> mods,
        IProgress<ModProgress> progress,
        CancellationToken cancellationToken = default,
        bool checkForUpdate = false);
    bool IsInstalled(ulong id);
    void Unsubscribe(ulong id);
}
