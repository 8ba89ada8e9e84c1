namespace StalkerLauncher.Services;

/// <summary>
/// Связывает на сайте аккаунт Steam с аккаунтом Discord, как только известны оба.
/// Каждая пара отправляется один раз; неудачная — снова при следующем TryLink.
/// </summary>
public sealed class AccountLinkService
{
    private readonly ApiClient _api;
    private readonly ISteamService _steam;
    private readonly Func<ulong> _discordId;

    /// <summary>Pairs sent and not failed: in flight or linked.</summary>
    private readonly HashSet<(ulong Steam, ulong Discord)> _pairs = new();

    public AccountLinkService(ApiClient api, ISteamService steam, Func<ulong> discordId)
    {
        _api = api;
        _steam = steam;
        _discordId = discordId;
    }

    /// <summary>Starts the link in the background when both ids are known and the pair is new; never throws.</summary>
    public void TryLink()
    {
        var pair = (Steam: _steam.IsReady ? _steam.SteamId : 0, Discord: _discordId());
        if (pair.Steam == 0 || pair.Discord == 0) return;
        lock (_pairs)
        {
            if (!_pairs.Add(pair)) return;
        }
        _ = LinkAsync(pair);
    }

    private async Task LinkAsync((ulong Steam, ulong Discord) pair)
    {
        // LinkAccountsAsync never throws; a refused or failed call frees the pair for the next try.
        if (!await _api.LinkAccountsAsync(pair.Steam, pair.Discord))
        {
            lock (_pairs) _pairs.Remove(pair);
        }
    }
}
