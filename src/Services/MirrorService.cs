using System;
using System.Threading;
using System.Threading.Tasks;
using StalkerLauncher.Models;

namespace StalkerLauncher.Services
{
    /// <summary>
    /// Which repository the game is copied from, in the order tried.
    ///
    /// The site publishes a pair; the launcher adopts it, keeps it as the fallback
    /// for whenever the site is unreachable, and otherwise walks the built-in list.
    /// An address is only used when it is an https address on our own domain,
    /// without user info, query string or fragment.
    /// </summary>
    public sealed class MirrorService
    {
        private const string SiteHost = "gamehub.example";
        private static readonly TimeSpan AskTimeout = TimeSpan.FromSeconds(5);

        private readonly ApiClient _api;
        private readonly SettingsStore _store;
        private readonly string[] _builtIn;
        private readonly Func<Uri, bool> _allowed;

        /// <summary>Where the list returned by the last ResolveAsync came from; BuiltIn beforehand.</summary>
        public MirrorSource LastSource { get; private set; } = MirrorSource.BuiltIn;

        public MirrorService(ApiClient api, SettingsStore store,
                             string[] builtIn = null, Func<Uri, bool> allowed = null)
        {
            _api = api;
            _store = store;
            // An empty array counts as none, so the built-in step falls back to
            // AppConfig.CdnBases.
            _builtIn = builtIn != null && builtIn.Length > 0 ? builtIn : AppConfig.CdnBases;
            // A caller may replace the domain rule, for example to allow other hosts.
            _allowed = allowed ?? IsOurs;
        }

        /// <summary>True for an https address on the site's domain (or a subdomain of it).</summary>
        public static bool IsOurs(Uri uri)
        {
            if (uri.Scheme != Uri.UriSchemeHttps)
                return false;
            // Exact host or a subdomain after a dot; a host that only ends in the same letters,
            // with no dot before them, is refused.
            if (!uri.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase)
                && !uri.Host.EndsWith("." + SiteHost, StringComparison.OrdinalIgnoreCase))
                return false;
            // Any user info, query or fragment refuses the whole address rather than having it
            // stripped.
            return string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query)
                                                      && string.IsNullOrEmpty(uri.Fragment);
        }

        public async Task<string[]> ResolveAsync(CancellationToken ct = default)
        {
            // Always a linked source, so the 5 s ceiling also applies when the
            // caller passes a token of its own.
            (string primary, string backup)? announced;
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(AskTimeout);
                announced = await _api.GetMirrorsAsync(cts.Token);
            }
            // A null answer goes straight to the saved pair.
            if (announced.HasValue)
            {
                var (siteP, siteB) = announced.Value;
                // A site pair whose primary is unusable is dropped whole, even when its backup
                // would pass.
                var usable = Usable(siteP, siteB);
                if (usable != null)
                {
                    // Only a usable site pair is stored, so a bad announcement never overwrites
                    // the kept fallback.
                    Remember(usable);
                    LastSource = MirrorSource.Site;
                    return usable;
                }
            }

            var saved = _store.Settings;
            var kept = Usable(saved.MirrorPrimary, saved.MirrorBackup);
            if (kept != null)
            {
                LastSource = MirrorSource.Saved;
                return kept;
            }
            LastSource = MirrorSource.BuiltIn;
            return _builtIn;
        }

        /// <summary>Normalized primary [+ backup]; same address twice stays one.</summary>
        private string[] Usable(string primary, string backup)
        {
            var p = Normalize(primary);
            if (p == null)
                return null;
            var b = Normalize(backup);
            // Compared ignoring case, so a backup differing from the primary only in letter case
            // becomes a single entry.
            return b != null && !string.Equals(b, p, StringComparison.OrdinalIgnoreCase)
                ? new[] { p, b } : new[] { p };
        }

        /// <summary>Trimmed, and with exactly one trailing slash; null if not one of ours.</summary>
        private string Normalize(string address)
        {
            if (string.IsNullOrWhiteSpace(address)
                || !Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri)
                || !_allowed(uri))
                return null;
            var root = uri.GetLeftPart(UriPartial.Path);
            return root.EndsWith('/') ? root : root + "/";
        }

        private void Remember(string[] bases)
        {
            var settings = _store.Settings;
            var hasBackup = bases.Length > 1;
            // Saves only on a change; a single address compares against a null backup.
            if (settings.MirrorPrimary == bases[0]
                && settings.MirrorBackup == (hasBackup ? bases[1] : null))
                return;
            settings.MirrorPrimary = bases[0];
            settings.MirrorBackup = hasBackup ? bases[1] : null;
            _store.Save();
        }
    }
}
