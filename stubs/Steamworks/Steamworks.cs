// Stand-in for the Steam client API (Steamworks.NET) used by the launcher here,
// since that package is not served here. This is not Valve's code: it provides only
// the members the launcher's SteamService calls, under the same names and types, and
// does the "Steam client" work on a plain folder instead of talking to Steam.
//
// The folder is named by the environment variable LAUNCHER_STEAM. When the variable
// is unset or the folder does not exist, SteamAPI.InitEx reports NoSteamClient.
// Layout:
//
//   <LAUNCHER_STEAM>/
//     user.txt               SteamID64 of the signed-in user, decimal (GetSteamID; 0 if absent)
//     subscribed.txt         subscribed Workshop ids, one per line (Subscribe/UnsubscribeItem)
//     published/<id>/...     the Workshop's published items: one folder per id, with its files
//     installed/<id>/...     installed items; this full path is the install folder
//                            GetItemInstallInfo reports
//
// Item state (GetItemState):
//   Subscribed   - the id is listed in subscribed.txt
//   Installed    - installed/<id> exists
//   NeedsUpdate  - installed, and published/<id> holds a file (compared by relative path)
//                  that is missing from installed/<id>, differs in size, or has a later
//                  last-write time than the installed copy
//   Downloading / DownloadPending are never set: DownloadItem copies synchronously.
//
// DownloadItem replaces installed/<id> with a copy of published/<id> (file write times kept)
// and queues a DownloadItemResult_t (app 221100, OK); for an id with no published/<id> it
// queues FileNotFound and installs nothing. SteamAPI.RunCallbacks delivers queued results
// to every live Callback<DownloadItemResult_t>, on the calling thread.

using System.Globalization;

namespace Steamworks;

public enum ESteamAPIInitResult : int
{
    k_ESteamAPIInitResult_OK = 0,
    k_ESteamAPIInitResult_FailedGeneric = 1,
    k_ESteamAPIInitResult_NoSteamClient = 2,
    k_ESteamAPIInitResult_VersionMismatch = 3,
}

public enum EResult : int
{
    k_EResultOK = 1,
    k_EResultFail = 2,
    k_EResultFileNotFound = 9,
}

[Flags]
public enum EItemState : uint
{
    k_EItemStateNone = 0,
    k_EItemStateSubscribed = 1,
    k_EItemStateLegacyItem = 2,
    k_EItemStateInstalled = 4,
    k_EItemStateNeedsUpdate = 8,
    k_EItemStateDownloading = 16,
    k_EItemStateDownloadPending = 32,
    k_EItemStateDisabledLocally = 64,
}

public struct CSteamID
{
    public ulong m_SteamID;
    public CSteamID(ulong id) { m_SteamID = id; }
}

public struct PublishedFileId_t
{
    public ulong m_PublishedFileId;
    public PublishedFileId_t(ulong value) { m_PublishedFileId = value; }
    public override string ToString() => m_PublishedFileId.ToString(CultureInfo.InvariantCulture);
}

public struct AppId_t
{
    public uint m_AppId;
    public AppId_t(uint value) { m_AppId = value; }
}

public struct SteamAPICall_t
{
    public ulong m_SteamAPICall;
    public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
}

public struct DownloadItemResult_t
{
    public AppId_t m_unAppID;
    public PublishedFileId_t m_nPublishedFileId;
    public EResult m_eResult;
}

/// <summary>Registers a handler for callbacks of type <typeparamref name="T"/>; Dispose unregisters it.</summary>
public sealed class Callback<T> : IDisposable, ICallbackTarget where T : struct
{
    public delegate void DispatchDelegate(T param);

    private DispatchDelegate _func;

    private Callback(DispatchDelegate func) { _func = func ?? throw new ArgumentNullException(nameof(func)); }

    public static Callback<T> Create(DispatchDelegate func)
    {
        var cb = new Callback<T>(func);
        Client.Register(cb);
        return cb;
    }

    void ICallbackTarget.Deliver(object result)
    {
        var func = _func;
        if (func != null && result is T value) func(value);
    }

    public void Dispose()
    {
        _func = null;
        Client.Unregister(this);
    }
}

internal interface ICallbackTarget
{
    void Deliver(object result);
}

public static class SteamAPI
{
    public static ESteamAPIInitResult InitEx(out string OutSteamErrMsg)
    {
        var folder = Environment.GetEnvironmentVariable("LAUNCHER_STEAM");
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            OutSteamErrMsg = "Steam client is not running (LAUNCHER_STEAM does not name an existing folder).";
            return ESteamAPIInitResult.k_ESteamAPIInitResult_NoSteamClient;
        }
        Client.Start(Path.GetFullPath(folder));
        OutSteamErrMsg = "";
        return ESteamAPIInitResult.k_ESteamAPIInitResult_OK;
    }

    public static void RunCallbacks() => Client.RunCallbacks();

    public static void Shutdown() => Client.Stop();
}

public static class SteamUser
{
    public static CSteamID GetSteamID()
    {
        var root = Client.Root;
        if (root == null) return default;
        try
        {
            var text = File.ReadAllText(Path.Combine(root, "user.txt")).Trim();
            return ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                ? new CSteamID(id) : default;
        }
        catch (IOException) { return default; }
    }
}

public static class SteamUGC
{
    public static uint GetItemState(PublishedFileId_t nPublishedFileID)
    {
        var root = Client.Root;
        if (root == null) return 0;
        var state = EItemState.k_EItemStateNone;
        lock (Client.Gate)
        {
            if (Client.ReadSubscribed(root).Contains(nPublishedFileID.m_PublishedFileId))
                state |= EItemState.k_EItemStateSubscribed;
            var installed = Client.InstalledDir(root, nPublishedFileID);
            if (Directory.Exists(installed))
            {
                state |= EItemState.k_EItemStateInstalled;
                if (Client.NeedsUpdate(Client.PublishedDir(root, nPublishedFileID), installed))
                    state |= EItemState.k_EItemStateNeedsUpdate;
            }
        }
        return (uint)state;
    }

    public static SteamAPICall_t SubscribeItem(PublishedFileId_t nPublishedFileID)
        => Client.SetSubscribed(nPublishedFileID.m_PublishedFileId, true);

    public static SteamAPICall_t UnsubscribeItem(PublishedFileId_t nPublishedFileID)
        => Client.SetSubscribed(nPublishedFileID.m_PublishedFileId, false);

    public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority)
    {
        var root = Client.Root;
        if (root == null) return false;
        EResult result;
        lock (Client.Gate)
        {
            var published = Client.PublishedDir(root, nPublishedFileID);
            if (Directory.Exists(published))
            {
                var installed = Client.InstalledDir(root, nPublishedFileID);
                if (Directory.Exists(installed)) Directory.Delete(installed, recursive: true);
                Client.CopyTree(published, installed);
                result = EResult.k_EResultOK;
            }
            else
            {
                result = EResult.k_EResultFileNotFound;
            }
        }
        Client.Enqueue(new DownloadItemResult_t
        {
            m_unAppID = new AppId_t(Client.AppId),
            m_nPublishedFileId = nPublishedFileID,
            m_eResult = result,
        });
        return true;
    }

    public static bool GetItemDownloadInfo(PublishedFileId_t nPublishedFileID, out ulong punBytesDownloaded, out ulong punBytesTotal)
    {
        punBytesDownloaded = punBytesTotal = 0;
        var root = Client.Root;
        if (root == null) return false;
        lock (Client.Gate)
        {
            var installed = Client.InstalledDir(root, nPublishedFileID);
            if (!Directory.Exists(installed)) return false;
            punBytesDownloaded = punBytesTotal = Client.TotalSize(installed);
            return true;
        }
    }

    /// <summary>The folder is returned whole; <paramref name="cchFolderSize"/> is not used to cut it.</summary>
    public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder,
        uint cchFolderSize, out uint punTimeStamp)
    {
        punSizeOnDisk = 0;
        pchFolder = null;
        punTimeStamp = 0;
        var root = Client.Root;
        if (root == null) return false;
        lock (Client.Gate)
        {
            var installed = Client.InstalledDir(root, nPublishedFileID);
            if (!Directory.Exists(installed)) return false;
            punSizeOnDisk = Client.TotalSize(installed);
            pchFolder = installed;
            var newest = Directory.GetLastWriteTimeUtc(installed);
            foreach (var f in Directory.EnumerateFiles(installed, "*", SearchOption.AllDirectories))
            {
                var t = File.GetLastWriteTimeUtc(f);
                if (t > newest) newest = t;
            }
            punTimeStamp = (uint)Math.Clamp(new DateTimeOffset(newest).ToUnixTimeSeconds(), 0, uint.MaxValue);
            return true;
        }
    }
}

/// <summary>The simulated Steam client's state: its folder, the callback queue and the registered handlers.</summary>
internal static class Client
{
    internal const uint AppId = 221100;

    /// <summary>Guards file work on the folder.</summary>
    internal static readonly object Gate = new();

    private static readonly object StateGate = new();
    private static readonly Queue<object> Pending = new();
    private static readonly List<ICallbackTarget> Targets = new();
    private static long _callCounter;
    private static volatile string _root;

    /// <summary>The LAUNCHER_STEAM folder while initialised, otherwise null.</summary>
    internal static string Root => _root;

    internal static void Start(string root) => _root = root;

    internal static void Stop()
    {
        _root = null;
        lock (StateGate)
        {
            Pending.Clear();
            Targets.Clear();
        }
    }

    internal static void Register(ICallbackTarget target) { lock (StateGate) Targets.Add(target); }

    internal static void Unregister(ICallbackTarget target) { lock (StateGate) Targets.Remove(target); }

    internal static void Enqueue(object result) { lock (StateGate) Pending.Enqueue(result); }

    internal static void RunCallbacks()
    {
        while (true)
        {
            object result;
            ICallbackTarget[] targets;
            lock (StateGate)
            {
                if (Pending.Count == 0) return;
                result = Pending.Dequeue();
                targets = Targets.ToArray();
            }
            // Handlers run outside the lock, so they may register, dispose or call back in.
            foreach (var t in targets) t.Deliver(result);
        }
    }

    internal static string PublishedDir(string root, PublishedFileId_t id) => Path.Combine(root, "published", id.ToString());

    internal static string InstalledDir(string root, PublishedFileId_t id) => Path.Combine(root, "installed", id.ToString());

    private static string SubscribedFile(string root) => Path.Combine(root, "subscribed.txt");

    internal static HashSet<ulong> ReadSubscribed(string root)
    {
        var ids = new HashSet<ulong>();
        var path = SubscribedFile(root);
        if (!File.Exists(path)) return ids;
        foreach (var line in File.ReadAllLines(path))
            if (ulong.TryParse(line.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                ids.Add(id);
        return ids;
    }

    internal static SteamAPICall_t SetSubscribed(ulong id, bool subscribed)
    {
        var root = Root;
        if (root == null) return default;
        lock (Gate)
        {
            var ids = ReadSubscribed(root);
            var changed = subscribed ? ids.Add(id) : ids.Remove(id);
            if (changed)
                File.WriteAllLines(SubscribedFile(root),
                    ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));
        }
        return new SteamAPICall_t((ulong)Interlocked.Increment(ref _callCounter));
    }

    internal static bool NeedsUpdate(string published, string installed)
    {
        if (!Directory.Exists(published)) return false;
        foreach (var src in Directory.EnumerateFiles(published, "*", SearchOption.AllDirectories))
        {
            var dst = new FileInfo(Path.Combine(installed, Path.GetRelativePath(published, src)));
            var pub = new FileInfo(src);
            if (!dst.Exists || dst.Length != pub.Length || pub.LastWriteTimeUtc > dst.LastWriteTimeUtc) return true;
        }
        return false;
    }

    internal static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (var src in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var dst = Path.Combine(to, Path.GetRelativePath(from, src));
            File.Copy(src, dst, overwrite: true);
            File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(src));
        }
    }

    internal static ulong TotalSize(string dir)
    {
        ulong total = 0;
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            total += (ulong)new FileInfo(f).Length;
        return total;
    }
}
