using System.Diagnostics;
using System.Globalization;
using System.IO;
using StalkerLauncher.Localization;
using StalkerLauncher.Models;
using Steamworks;

namespace StalkerLauncher.Services;

/// <summary>
/// Steam Workshop over the Steam client. The launcher asks the running
/// client to subscribe to and download each mod, then reads the install
/// folder Steam reports.
///
/// Three ways this goes wrong that look like a launcher bug and aren't:
/// Steam not running; Steam running elevated while we aren't; and Steam
/// refusing the connection with a ConnectToGlobalUser message.
/// </summary>
public sealed class SteamService : ISteamService, IDisposable
{
    /// <summary>
    /// Why Steam could not be initialised, in the user's words; null once
    /// Steam is ready.
    /// </summary>
    public string Problem { get; private set; }

    /// <summary>A quiet download isn't a dead one — a 4 GB mod on a slow line can take minutes to move a byte.</summary>
    private static readonly TimeSpan StallLimit = TimeSpan.FromMinutes(2);

    /// <summary>Steam reports the remote size while it's writing local copies — generous.</summary>
    private static readonly TimeSpan CommitLimit = TimeSpan.FromMinutes(15);

    /// <summary>How long to wait for Steam's answer to "anything newer?" before using what's installed. Better a workable old copy than a launch that never comes.</summary>
    private static readonly TimeSpan UpdateCheckLimit = TimeSpan.FromSeconds(30);

    /// <summary>Download diagnostics, written next to the executable.</summary>
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "mod_download.log");
    /// <summary>Steam's download results, filed per item as they arrive.</summary>
    private readonly Dictionary<ulong, EResult> _downloadResults = new();

    private static void Log(string msg)
    {
        // Logging failures are swallowed so that diagnostics never break a download.
        try { File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff}  {msg}{Environment.NewLine}"); }
        catch { }
    }

    private bool _initialized;
    private Callback<DownloadItemResult_t> _downloadResultCallback;

    public bool IsReady => _initialized;

    /// <summary>64-bit Steam ID of the logged-in user, or 0 while Steam isn't ready.</summary>
    public ulong SteamId => _initialized ? SteamUser.GetSteamID().m_SteamID : 0;

    public bool Initialize()
    {
        // Safe to call repeatedly. Once ready, Steam is not initialised twice.
        if (_initialized) return true;

        // SteamAPI looks for steam_appid.txt next to the exe; a fresh
        // install of this launcher won't have one — write it ourselves.
        EnsureAppIdFile();

        try
        {
            var res = SteamAPI.InitEx(out var desc);
            _initialized = res == ESteamAPIInitResult.k_ESteamAPIInitResult_OK;
            Problem = _initialized ? null : Explain(res, desc);
            if (!_initialized) Log($"SteamAPI.InitEx={res} '{desc}' -> {Problem}");
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            // BadImageFormat/EntryPointNotFound are what a wrong-architecture
            // or damaged steam_api64.dll throws — the same "can't use Steam"
            // as a missing one, for a player who doesn't know a DLL exists.
            _initialized = false;
            Problem = L.SteamApiMissing;
            Log("steam_api64.dll unusable: " + ex.GetType().Name + ": " + ex.Message);
        }
        catch (Exception ex)
        {
            _initialized = false;
            Problem = L.F(L.SteamInitFailed, ex.Message);
            Log("SteamAPI.InitEx threw " + ex.GetType().Name + ": " + ex.Message);
        }
        // Register only after a successful init. The callback needs a live Steam API.
        if (_initialized)
            _downloadResultCallback = Callback<DownloadItemResult_t>.Create(r =>
            {
                // Only results for the app id written to steam_appid.txt are kept.
                if (r.m_unAppID.m_AppId != 221100u) return; // Steam relays every item's result to every client
                // These entries are filled only while RunCallbacks is pumped here. A later result
                // for the same item replaces the earlier one.
                _downloadResults[r.m_nPublishedFileId.m_PublishedFileId] = r.m_eResult;
            });
        return _initialized;
    }

    /// <summary>
    /// GetItemState returns raw bits; casting them lets HasFlag test a single flag.
    /// </summary>
    private static bool HasState(PublishedFileId_t id, EItemState flag)
        => ((EItemState)SteamUGC.GetItemState(id)).HasFlag(flag);

    /// <summary>
    /// Polls a Steam condition, pumping Steam callbacks while it waits, and
    /// gives up quietly after the time limit.
    /// </summary>
    private static async Task WaitForAsync(Func<bool> condition, CancellationToken ct, int timeoutMs = 60_000)
    {
        var waited = 0;
        while (!condition())
        {
            ct.ThrowIfCancellationRequested();
            SteamAPI.RunCallbacks();
            await Task.Delay(100, ct);
            // Running out of time returns without throwing. The caller then goes on with whatever
            // state Steam reports.
            if ((waited += 100) >= timeoutMs) break;
        }
    }

    /// <summary>
    /// Subscribes to and downloads every mod, or asks Steam for updates of
    /// installed ones, pumping Steam callbacks on our own.
    ///
    /// Returns one install folder per mod, in the same order. The order is
    /// the integrity: DayZ takes `-mod=` by position, so a reordered folder
    /// list loads the wrong mods.
    /// </summary>
    public async Task<IReadOnlyList<string>> EnsureModsAsync(IReadOnlyList<WorkshopMod> mods,
        IProgress<ModProgress> progress, CancellationToken cancellationToken = default, bool checkForUpdate = false)
    {
        if (!_initialized) throw new InvalidOperationException("Steam не запущен. Запусти Steam и попробуй снова.");

        var folders = new List<string>(mods.Count);
        // Items whose "is there something newer?" question we already asked.
        var askedForUpdate = new HashSet<ulong>();

        var total = Stopwatch.StartNew();
        // Update checks are all issued up front; the per-mod loop below
        // then waits for their answers.
        if (checkForUpdate)
        {
            foreach (var mod in mods)
            {
                var id = new PublishedFileId_t(mod.Id);
                // Only items we already have: a missing one needs a
                // download, not a question.
                if (HasState(id, EItemState.k_EItemStateInstalled)
                    && !HasState(id, EItemState.k_EItemStateNeedsUpdate))
                {
                    // Clear the slot before asking, so the per-mod loop only sees the answer to
                    // this request.
                    _downloadResults.Remove(mod.Id);
                    if (SteamUGC.DownloadItem(id, false)) askedForUpdate.Add(mod.Id);
                }
            }
            Log($"asked Steam for updates of {askedForUpdate.Count}/{mods.Count} installed mods");
        }

        for (var i = 0; i < mods.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var mod = mods[i];
            var pid = new PublishedFileId_t(mod.Id);
            Log($"[{i + 1}/{mods.Count}] «{mod.Name}» id={mod.Id} startState={(int)SteamUGC.GetItemState(pid)}");

            if (!HasState(pid, EItemState.k_EItemStateSubscribed))
            {
                progress.Report(new ModProgress(mod.Name, i, mods.Count, 0, 0, 0, false));
                SteamUGC.SubscribeItem(pid);
                // The wait is up to 60 s and ends silently. The state checks below still decide
                // what happens next.
                await WaitForAsync(() => HasState(pid, EItemState.k_EItemStateSubscribed), cancellationToken);
                Log($"  after subscribe state={(int)SteamUGC.GetItemState(pid)}");
            }

            // NeedsUpdate covers the case Installed alone misses: the mod is
            // on disk but Steam already knows a newer version is behind it.
            var installed = HasState(pid, EItemState.k_EItemStateInstalled);
            var needsUpdate = HasState(pid, EItemState.k_EItemStateNeedsUpdate);
            var itemBytes = 0UL;
            // Without an update check an installed, current item is used as is.
            if (installed && !needsUpdate && !checkForUpdate)
            {
                Log("  already installed");
            }
            else
            {
                // Only reached with checkForUpdate set or with the item missing or outdated. True
                // here means the copy is current and this is just a check.
                var onlyCheck = installed && !needsUpdate;
                // Already asked in the up-front pass. A second request would reset Steam's work
                // for nothing.
                if (onlyCheck && askedForUpdate.Contains(mod.Id))
                    Log($"  asked {total.Elapsed.TotalSeconds:F1}s ago, onlyCheck={onlyCheck}");
                else
                {
                    // Drop any result left from an earlier request. Otherwise a leftover OK or
                    // failure would end this wait as soon as the loop reads it.
                    _downloadResults.Remove(mod.Id); // a stale verdict would end this wait on arrival
                    // true asks for high priority. The up-front checks pass false so they don't
                    // push ahead of the downloads.
                    var issued = SteamUGC.DownloadItem(pid, true);
                    Log($"  DownloadItem returned={issued} onlyCheck={onlyCheck}");
                }

                // For a mod whose update check was issued up front, the check limit counts from
                // the start of the whole run, not from this mod. If mod 5 is reached 40 s in, its
                // 30 s are already spent and a landed copy is taken on the first tick.
                var all = onlyCheck && askedForUpdate.Contains(mod.Id) ? total : Stopwatch.StartNew();
                var stall = Stopwatch.StartNew();
                var lastState = (EItemState)SteamUGC.GetItemState(pid);
                var maxBytes = 0UL;
                var reissued = false;
                var steamSaidOk = false;
                for (var tick = 0; ; tick++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Callbacks don't arrive on their own from a plain .NET
                    // process — we pump them here.
                    SteamAPI.RunCallbacks();

                    var state = (EItemState)SteamUGC.GetItemState(pid);
                    var committing = state.HasFlag(EItemState.k_EItemStateDownloading)
                                  || state.HasFlag(EItemState.k_EItemStateDownloadPending);
                    var landed = state.HasFlag(EItemState.k_EItemStateInstalled)
                              && !state.HasFlag(EItemState.k_EItemStateNeedsUpdate)
                              && !committing;

                    // Steam answers the question it was asked; a failed
                    // result ends the wait at once.
                    if (_downloadResults.Remove(mod.Id, out var result))
                    {
                        Log($"  DownloadItemResult={result} state={(int)state}");
                        if (result != EResult.k_EResultOK)
                            throw new InvalidOperationException(
                                $"Steam не смог скачать мод «{mod.Name}» ({result}). Проверь место на диске и " +
                                "загрузки в Steam, затем попробуй снова.");
                        steamSaidOk = true;
                    }

                    // An item can look landed before Steam has answered the update question. For a
                    // check, wait for an OK result or the check limit; a real download is done
                    // once it lands.
                    if (landed && (!onlyCheck || steamSaidOk || all.Elapsed > UpdateCheckLimit))
                    {
                        Log($"  downloaded, state={(int)SteamUGC.GetItemState(pid)} steamSaidOk={steamSaidOk}");
                        break;
                    }
                    var info = SteamUGC.GetItemDownloadInfo(pid, out var current, out var totalBytes);
                    // All bytes are in but the item hasn't landed yet: Steam is
                    // still writing the local copy, which gets the longer limit.
                    var allBytesIn = info && totalBytes > 0 && current >= totalBytes;
                    if (info && totalBytes > 0)
                    {
                        itemBytes = totalBytes;
                        // Example: 1,500,000,000 of 3,000,000,000 bytes reports 50.
                        progress.Report(new ModProgress(mod.Name, i, mods.Count, current * 100.0 / totalBytes, current, totalBytes, allBytesIn));
                    }

                    // Any new high-water byte count or any change of state counts as progress. A
                    // reported count that drops below maxBytes does not.
                    if (current > maxBytes || state != lastState) stall.Restart();
                    maxBytes = Math.Max(maxBytes, current);
                    lastState = state;

                    if (tick % 5 == 0) Log($"  state={(int)state} dlinfo={info} cur={current} total={totalBytes}");

                    // A download can be accepted but never queued. One
                    // re-issue after 10 s of nothing on this mod.
                    if (!reissued && maxBytes == 0 && !committing && stall.Elapsed > TimeSpan.FromSeconds(10))
                    {
                        Log("  re-issuing DownloadItem (no bytes yet)");
                        SteamUGC.DownloadItem(pid, true);
                        reissued = true;
                    }

                    // With 3 GB of 3 GB in but not landed, the quiet period may last 15 minutes.
                    // Mid-transfer it may last only 2.
                    if (stall.Elapsed > (allBytesIn ? CommitLimit : StallLimit))
                    {
                        Log($"  STALLED, giving up. finalState={(int)state} committing={allBytesIn}");
                        throw new InvalidOperationException(
                            $"Steam не качает мод «{mod.Name}». Проверь, что загрузки в Steam не на паузе " +
                            "и на диске есть место, затем попробуй снова.");
                    }

                    await Task.Delay(200, cancellationToken);
                }

            }

            // itemBytes stays 0 for an item used as is, so this last report shows 100 % with no
            // byte counts.
            progress.Report(new ModProgress(mod.Name, i, mods.Count, 100, itemBytes, itemBytes, false));
            // 4096 is the size of the buffer for the folder path. A false return or an empty path
            // ends the whole run, because a gap would shift every later mod.
            if (!SteamUGC.GetItemInstallInfo(pid, out _, out var installFolder, 4096, out _) || string.IsNullOrEmpty(installFolder))
            {
                Log("  GetItemInstallInfo FAILED (no folder)");
                throw new InvalidOperationException(
                    $"Steam скачал мод «{mod.Name}», но не сообщил, куда именно. Перезапусти Steam и попробуй снова.");
            }
            folders.Add(installFolder);
            Log("  folder=" + installFolder);
        }

        // A shorter result would hand DayZ a shifted mod list — a wrong
        // position for every later mod and no error of our own to show.
        if (folders.Count != mods.Count)
            throw new InvalidOperationException(L.F(L.SteamModsShort, folders.Count, mods.Count));

        Log($"all {folders.Count}/{mods.Count} mods ready");
        return folders;
    }

    public bool IsInstalled(ulong id) => _initialized
        && HasState(new PublishedFileId_t(id), EItemState.k_EItemStateInstalled);

    /// <summary>
    /// Drops the subscription to a Workshop item our mod has moved away
    /// from. Only the subscription: Steam removes the files itself.
    /// </summary>
    public void Unsubscribe(ulong id)
    {
        if (!_initialized) return;
        var pid = new PublishedFileId_t(id);
        if (!HasState(pid, EItemState.k_EItemStateSubscribed)) return;
        SteamUGC.UnsubscribeItem(pid);
        Log($"unsubscribed {id}: our mod moved to another Workshop item");
    }

    private static string Explain(ESteamAPIInitResult result, string steamMessage)
    {
        // Outdated shouldn't sit behind the no-client check below: "launch
        // Steam" is no prescription for a client that's open.
        if (result == ESteamAPIInitResult.k_ESteamAPIInitResult_VersionMismatch) return L.SteamOutdated;
        // The elevation test runs only when a Steam process exists. An elevated Steam is only
        // reported for a client that is actually running.
        if (!SteamRuns(out var barred)) return L.SteamNotRunning;
        if (barred) return L.SteamElevated;
        if (result == ESteamAPIInitResult.k_ESteamAPIInitResult_FailedGeneric
            && steamMessage.Contains("ConnectToGlobalUser", StringComparison.OrdinalIgnoreCase))
            return L.SteamNoDayZ;
        return L.F(L.SteamInitFailed, string.IsNullOrWhiteSpace(steamMessage) ? result.ToString() : steamMessage.Trim());
    }

    /// <summary>
    /// Whether a Steam process runs, and whether one of them is out of our
    /// reach: a non-elevated launcher that can't open an elevated Steam's
    /// main module gets an access error.
    /// </summary>
    private static bool SteamRuns(out bool barred)
    {
        barred = false;
        var all = Process.GetProcessesByName("steam");
        foreach (var p in all)
        {
            try
            {
                // An elevated launcher can open any process, so it skips the probe. MainModule is
                // read only to provoke the access error.
                if (!Environment.IsPrivilegedProcess) _ = p.MainModule;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                barred = true;
            }
            catch (InvalidOperationException)
            {
                // exited since we snapshotted
            }
            finally
            {
                p.Dispose();
            }
        }
        // Counts the snapshot. A process that exited before the probe still makes this true.
        return all.Length > 0;
    }

    private static void EnsureAppIdFile()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "steam_appid.txt");
        try
        {
            // An existing file is left untouched, whatever id it holds.
            if (!File.Exists(path))
                File.WriteAllText(path, 221100u.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: a folder we can't write to is no reason to refuse.
        }
    }

    public void Dispose()
    {
        if (_initialized)
        {
            // The callback goes before Shutdown, so nothing stays registered against a closed API.
            _downloadResultCallback?.Dispose();
            SteamAPI.Shutdown();
            _initialized = false;
        }
    }
}
