using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using StalkerLauncher.Localization;
using StalkerLauncher.Models;

namespace StalkerLauncher.Services
{
    /// <summary>
    /// The player's website account as the launcher works with it: the registration
    /// fields, nickname changes, promo codes, and the nickname and skin kept locally
    /// for the game start.
    /// </summary>
    public sealed class ProfileService
    {
        public const int NickMin = 4;
        public const int NickMax = 32;

        /// <summary>The site's nickname rule: letters and spaces.</summary>
        private static readonly Regex NickChars = new Regex(@"^[A-Za-z ]+$", RegexOptions.CultureInvariant);

        private readonly ApiClient _api;
        private readonly SettingsStore _store;
        private readonly Func<ulong> _steamId;
        private readonly Func<ulong> _discordId;

        // The site's token for the nickname change flow, the Steam account it was
        // issued for, and until when it is good (the site's ttl minus 30 seconds).
        // In memory only.
        private string _token;
        private ulong _tokenSteam;
        private DateTime _tokenUntil;

        public ProfileService(ApiClient api, SettingsStore store,
                              Func<ulong> steamId, Func<ulong> discordId)
        {
            _api = api;
            _store = store;
            _steamId = steamId;
            _discordId = discordId;
        }

        /// <summary>The last profile that came back from the site; null before one was asked for.</summary>
        public PlayerProfile Current { get; private set; }

        /// <summary>
        /// The length and character rules for a nickname. Null if it is acceptable.
        /// </summary>
        public static string NickProblem(string nick)
        {
            // Null counts as empty and fails. The value is trimmed first, so "  Abcd  " passes at
            // length 4. Inner runs of spaces pass here; ChangeNickAsync collapses them before
            // asking.
            var value = nick?.Trim() ?? string.Empty;
            return value.Length < NickMin || value.Length > NickMax || !NickChars.IsMatch(value)
                ? L.NickRules : null;
        }

        /// <summary>
        /// Asks the site for this launcher's Steam account; a good answer also updates
        /// the local nickname and skin.
        /// </summary>
        public async Task<ProfileReply> RefreshAsync()
        {
            var steamId = _steamId();
            // A Steam ID of 0 means no account, and nothing is sent to the site.
            if (steamId == 0)
                return new ProfileReply(null, ProfileError.NoSteam, null);

            var reply = await _api.GetProfileAsync(steamId);
            Remember(reply);
            return reply;
        }

        /// <summary>
        /// The nickname to send with the game start: the fresh one from the site
        /// when that is reachable, falling back to the locally saved one.
        /// </summary>
        public async Task<(string nick, ProfileReply reply)> NickForLaunchAsync()
        {
            var reply = await RefreshAsync();
            // An unregistered profile gives null even when a nickname is saved locally; the saved
            // one is used only when the site call fails.
            if (reply.Ok)
                return (reply.Profile.IsRegistered ? reply.Profile.Nick.Trim() : null, reply);
            var saved = _store.Settings.Nick;
            return (string.IsNullOrWhiteSpace(saved) ? null : saved.Trim(), reply);
        }

        /// <summary>Sends the registration fields to the site; the nickname change path is its own, below.</summary>
        public async Task<ProfileReply> RegisterAsync(string nick, string skin, string promo = null)
        {
            var steamId = _steamId();
            if (steamId == 0)
                return new ProfileReply(null, ProfileError.NoSteam, null);

            var reply = await _api.PostProfileAsync(steamId, _discordId(), nick.Trim(), skin, promo);
            Remember(reply);
            return reply;
        }

        /// <summary>
        /// Changes the nickname through the site, using its own verification flow:
        /// the launcher asks the server for a browser page, the player confirms
        /// there, and the server hands the launcher a token once approved.
        /// </summary>
        public async Task<NickChange> ChangeNickAsync(string nick,
            Action<string> waitingForBrowser, Action wrongSteamInBrowser, CancellationToken ct)
        {
            var steamId = _steamId();
            if (steamId == 0)
                return new NickChange(false, L.SteamNeeded);
            // Runs of spaces collapse to one, so "Big   Boss" is checked and sent as "Big Boss".
            var asked = Regex.Replace(nick.Trim(), " {2,}", " ");
            var problem = NickProblem(asked);
            if (problem != null)
                return new NickChange(false, problem);

            // No answer just means the check could not be made; the site will
            // refuse later if the name is taken.
            var check = await _api.CheckNickAsync(asked, steamId, ct);
            // Only an explicit false stops here; a null check or a null Available carries on.
            if (check != null && check.Available == false)
                return new NickChange(false, check.Reason
                    ?? L.NickRejectedPlain);

            // One retry when a kept token is refused by the site.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                var fresh = false;
                // A kept token is reused only for the same Steam account and before its margin
                // runs out.
                var token = _token != null && _tokenSteam == steamId && DateTime.UtcNow < _tokenUntil
                    ? _token : null;
                if (token == null)
                {
                    var (got, help) = await AuthorizeAsync(steamId, waitingForBrowser, wrongSteamInBrowser, ct);
                    token = got;
                    if (token == null)
                        return new NickChange(false, help ?? L.NickAuthFailed);
                    fresh = true;
                }

                var reply = await _api.ChangeNickAsync(steamId, token, asked);
                // A refused fresh token ends the change. A refused kept token is dropped and the
                // loop runs once more, so the browser flow happens at most once per call.
                if (reply.Error == ProfileError.AuthRequired)
                {
                    _token = null;
                    if (fresh)
                        return new NickChange(false, L.NickAuthFailed);
                    continue;
                }
                Remember(reply);
                return reply.Ok
                    ? new NickChange(true, L.NickSaved)
                    : new NickChange(false, MessageFor(reply));
            }
            return new NickChange(false, L.NickAuthFailed);
        }

        /// <summary>Starts one verification, opens the system browser, and polls the site until it approves, refuses, or the window closes.</summary>
        private async Task<(string token, string help)> AuthorizeAsync(ulong steamId,
            Action<string> waitingForBrowser, Action wrongSteamInBrowser, CancellationToken ct)
        {
            // The code verifier never leaves this machine until polling; only its
            // base64url-encoded SHA-256 hash is sent when starting.
            var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            // The 32 random bytes give a 43-character verifier, and the challenge is the base64url
            // SHA-256 of its ASCII bytes, also 43 characters.
            var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            var (start, startError) = await _api.StartAuthAsync(steamId, challenge, ct);
            if (start == null)
                return (null, MessageFor(new ProfileReply(null, startError, null)));
            // The page must be https on the site's own host; subdomains are not accepted here,
            // unlike mirror addresses.
            if (!Uri.TryCreate(start.Url, UriKind.Absolute, out var page)
                || page.Scheme != Uri.UriSchemeHttps
                || !page.Host.Equals(new Uri("https://gamehub.example/").Host, StringComparison.OrdinalIgnoreCase))
                return (null, L.SiteUnreachable);

            // The code is shown before the browser opens so the player can compare it on the page.
            waitingForBrowser(start.Code);
            try
            {
                // UseShellExecute is needed for an address to open in the default browser instead
                // of being run as a program.
                Process.Start(new ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
                return (null, L.NickBrowserFailed);
            }

            // The site's lifetime is held between 1 and 15 minutes, and the poll interval between
            // 1 and 10 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(Math.Clamp(start.ExpiresIn, 60, 900));
            var interval = Math.Clamp(start.Interval, 1, 10);
            var toldMismatch = false;
            while (DateTime.UtcNow < deadline)
            {
                // Cancelling ct throws out of the delay, and out of ChangeNickAsync with it.
                await Task.Delay(TimeSpan.FromSeconds(interval), ct);
                var poll = await _api.PollAuthAsync(verifier, ct);
                // Any status not listed simply polls again.
                switch (poll.Status)
                {
                    case AuthPollStatus.Approved:
                        _token = poll.Token;
                        _tokenSteam = steamId;
                        // The site's life minus a 30-second margin — slightly
                        // early in the worst case, never late.
                        _tokenUntil = DateTime.UtcNow.AddSeconds(Math.Clamp(poll.ExpiresIn, 60, 1800) - 30);
                        return (poll.Token, null);
                    case AuthPollStatus.Pending:
                        // The wrong-account notice is raised once per authorization, however many
                        // polls report it.
                        if (poll.Mismatch && !toldMismatch)
                        {
                            toldMismatch = true;
                            wrongSteamInBrowser();
                        }
                        break;
                    case AuthPollStatus.Expired:
                        return (null, L.NickAuthExpired);
                    case AuthPollStatus.Unauthorized:
                        return (null, L.SiteRefusedKey);
                    case AuthPollStatus.TooManyRequests:
                        // Backs off by doubling up to 10 seconds, for example 3, 6, 10.
                        interval = Math.Min(interval * 2, 10);
                        break;
                }
            }
            return (null, L.NickAuthExpired);
        }

        /// <summary>
        /// Standard base64 with '+' and '/' replaced and the '=' padding removed.
        /// </summary>
        private static string Base64Url(byte[] bytes)
            => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>The entered code as the site sees it, with this launcher's Steam ID attached.</summary>
        public Task<PromoResult> CheckPromoAsync(string code, CancellationToken ct)
        {
            return _api.CheckPromoAsync(code, _steamId(), ct);
        }

        /// <summary>A good answer replaces the local nickname and skin.</summary>
        private void Remember(ProfileReply reply)
        {
            // A failed reply leaves Current and the saved nickname and skin unchanged.
            if (!reply.Ok)
                return;
            Current = reply.Profile;
            // An unregistered profile keeps the saved nickname, and a null skin keeps the saved
            // skin.
            var nick = reply.Profile.IsRegistered ? reply.Profile.Nick.Trim() : _store.Settings.Nick;
            var skin = reply.Profile.Skin ?? _store.Settings.Skin;
            // Writes settings only when something changed.
            if (_store.Settings.Nick == nick && _store.Settings.Skin == skin)
                return;
            _store.Settings.Nick = nick;
            _store.Settings.Skin = skin;
            _store.Save();
        }

        /// <summary>The window's line for each way the save did not happen — site reasons passed on verbatim.</summary>
        public static string MessageFor(ProfileReply reply)
        {
            // Every error not listed, including a site that did not answer, shows the unreachable
            // line.
            return reply.Error switch
            {
                ProfileError.NoSteam => L.SteamNeeded,
                ProfileError.NickInvalid => L.NickRejectedRules,
                ProfileError.NickRejected => reply.Reason ?? L.NickRejectedPlain,
                ProfileError.SkinInvalid => L.SkinRejected,
                ProfileError.Unauthorized => L.SiteRefusedKey,
                ProfileError.TooManyRequests => L.SiteTooMany,
                ProfileError.AuthRequired => L.NickAuthFailed,
                ProfileError.BadSteamId => L.SiteRefusedSteam,
                _ => L.SiteUnreachable,
            };
        }
    }
}
