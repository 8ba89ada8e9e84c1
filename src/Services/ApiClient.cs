using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using StalkerLauncher.Models;

namespace StalkerLauncher.Services;

/// <summary>
/// HTTP client for the launcher API.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private const string LauncherApiKey = "LAUNCHER_API_KEY_PLACEHOLDER";

    private readonly string _base;
    /// <summary>
    /// One client serves the whole instance, and the 15-second timeout covers every call, polling
    /// included. When it expires, the call is cancelled without the caller's token being set, so
    /// the filtered catch clauses let it fall through to the general catch.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public ApiClient(string? apiBase = null)
    {
        _base = apiBase ?? "https://launcher-api.example/api/launcher";
    }

    /// <summary>
    /// GET <c>?mirrors</c> returns the pair
    /// <c>{"primary": "&lt;primary apiBase&gt;", "backup": "&lt;backup apiBase&gt;"}</c>.
    /// </summary>
    /// <returns>(primary, backup) — primary non-empty — or null when the pair
    /// is unreachable/invalid.</returns>
    public async Task<(string Primary, string? Backup)?> GetMirrorsAsync(
        CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.GetAsync(_base + "?mirrors", ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // A non-string primary or backup is treated as absent.
            var primary = root.TryGetProperty("primary", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;
            var backup = root.TryGetProperty("backup", out var b) && b.ValueKind == JsonValueKind.String
                ? b.GetString() : null;
            // Only primary is checked. A blank primary discards the whole pair even when a backup
            // is present, and backup may come back null or blank.
            return !string.IsNullOrWhiteSpace(primary) ? (primary!, backup) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The current launcher version, or an empty string when the key is absent.</summary>
    public async Task<string> GetVersionAsync()
    {
        using var doc = JsonDocument.Parse(await _http.GetStringAsync(AppConfig.ApiVersion));
        return doc.RootElement.TryGetProperty("version", out var version)
            ? version.GetString() ?? ""
            : "";
    }

    /// <summary>The workshop mod list; entries without a valid id are skipped.</summary>
    public async Task<IReadOnlyList<WorkshopMod>> GetModsAsync()
    {
        // This method has no try, unlike the list readers below, so network and parse errors reach
        // the caller.
        using var doc = JsonDocument.Parse(await _http.GetStringAsync(AppConfig.ApiMods));
        var mods = new List<WorkshopMod>();
        if (doc.RootElement.TryGetProperty("mods", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var mod in arr.EnumerateArray())
            {
                // Entries without an id key are skipped, not rejected.
                if (!mod.TryGetProperty("id", out var idEl))
                {
                    continue;
                }
                // A non-numeric string id, a number that does not fit and any other value become 0
                // and are skipped.
                var id = idEl.ValueKind == JsonValueKind.String
                    ? (ulong.TryParse(idEl.GetString(), out var parsed) ? parsed : 0UL)
                    : idEl.ValueKind == JsonValueKind.Number && idEl.TryGetUInt64(out var number) ? number : 0UL;
                if (id == 0)
                {
                    continue;
                }
                var name = mod.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                mods.Add(new WorkshopMod { Id = id, Name = name });
            }
        }
        return mods;
    }

    /// <summary>
    /// The first server of the list, or an offline placeholder when the list is
    /// empty or unavailable.
    /// </summary>
    public async Task<ServerInfo> GetServerInfoAsync()
    {
        var servers = await GetServersAsync();
        // A failed fetch (null) and an empty list both give the offline placeholder, so callers
        // cannot tell them apart.
        return servers is { Count: > 0 } ? servers[0] : new ServerInfo { IsOnline = false };
    }

    public async Task<IReadOnlyList<ServerInfo>?> GetServersAsync()
    {
        try
        {
            using var doc = JsonDocument.Parse(await _http.GetStringAsync(AppConfig.ApiServers));
            // ToList runs inside the using, so every element is read before the document is
            // disposed. A deferred query would touch a disposed JsonDocument.
            return ServerElements(doc.RootElement)
                .Where(s => s.ValueKind == JsonValueKind.Object)
                .Select(s => new ServerInfo
                {
                    IsOnline = !s.TryGetProperty("online", out var onlineEl)
                               || onlineEl.ValueKind != JsonValueKind.False,
                    Name = ReadString(s, "name", "title", "hostname"),
                    Ip = ReadString(s, "ip", "address", "host"),
                    Port = ReadInt(s, "game_port", "gameport"),
                    QueryPort = ReadInt(s, "port", "query_port", "queryport"),
                    Players = ReadInt(s, "players", "current", "numplayers"),
                    MaxPlayers = ReadInt(s, "max_players", "maxplayers", "slots"),
                })
                .ToList();
        }
        catch
        {
            return null; // any failure → null
        }
    }

    private static IEnumerable<JsonElement> ServerElements(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
        {
            return root.EnumerateArray().ToList();
        }
        if (root.ValueKind == JsonValueKind.Object)
        {
            // The first key holding an array wins. A non-array value under a key is passed over.
            foreach (var key in new[] { "servers", "data", "list", "result" })
            {
                if (root.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    return arr.EnumerateArray().ToList();
                }
            }
            // Single server object: treat the object itself as one server entry.
            if (root.TryGetProperty("players", out _) || root.TryGetProperty("max_players", out _)
                || root.TryGetProperty("name", out _))
            {
                return new[] { root };
            }
        }
        return Array.Empty<JsonElement>();
    }

    /// <summary>
    /// The news feed. Non-object rows are skipped; rows without a valid date are kept
    /// (bad dates read as null).
    /// </summary>
    public async Task<IReadOnlyList<NewsItem>?> GetNewsAsync(int limit = 20)
    {
        try
        {
            // The limit is added with '&', so the news address must already carry a query part.
            using var doc = JsonDocument.Parse(await _http.GetStringAsync($"{AppConfig.ApiNews}&limit={limit}"));
            if (!doc.RootElement.TryGetProperty("news", out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<NewsItem>();
            }
            // The list is built before the document is disposed, for the same reason as the server
            // list.
            return arr.EnumerateArray()
                .Where(n => n.ValueKind == JsonValueKind.Object)
                .Select(n => new NewsItem
                {
                    Id = n.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var i) ? i : 0,
                    Title = ReadString(n, "title"),
                    Date = ReadDate(n, "date"),
                    Updated = ReadDate(n, "updated"),
                    Markdown = ReadString(n, "markdown"),
                    Images = n.TryGetProperty("images", out var imgs) && imgs.ValueKind == JsonValueKind.Array
                        ? imgs.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.String)
                              .Select(i => i.GetString() ?? "").ToList()
                        : new List<string>(),
                })
                .ToList();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stores the Steam↔Discord link (best effort). POST
    /// <c>&lt;apiBase&gt;?link</c> with <c>X-Launcher-Key</c> and a JSON body
    /// <c>{"steam_id": "&lt;SteamID64&gt;", "discord_id": "&lt;snowflake&gt;"}</c> — both as decimal strings.
    /// Never throws: returns whether the call came back 2xx.
    /// </summary>
    public async Task<bool> LinkAccountsAsync(ulong steamId, ulong discordId)
    {
        try
        {
            // The ids go out as decimal strings because 64-bit values lose precision in JSON
            // parsers that read numbers as doubles.
            var body = new JsonObject
            {
                ["steam_id"] = steamId.ToString(),
                ["discord_id"] = discordId.ToString(),
            }.ToJsonString();
            using var request = new HttpRequestMessage(HttpMethod.Post, _base + "?link");
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            request.Headers.Add("X-Launcher-Key", LauncherApiKey);
            using var response = await _http.SendAsync(request);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false; // best-effort
        }
    }

    // --- Launcher profile API ---------------

    /// <summary>
    /// <c>GET</c> the player's profile by Steam ID, gated by the launcher key.
    /// </summary>
    public async Task<ProfileReply> GetProfileAsync(ulong steamId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"{_base}?profile&steam_id={steamId}");
        request.Headers.Add("X-Launcher-Key", LauncherApiKey);
        return await SendProfileAsync(request);
    }

    /// <summary>
    /// <c>POST</c> the launcher link/save: <c>{steam_id, discord_id?, nick?, skin?,
    /// promo?}</c> → the profile shape, including the promo flags and an optional
    /// <see cref="PromoResult"/>. Blank nick/skin/promo are left out of the body.
    /// </summary>
    public async Task<ProfileReply> PostProfileAsync(
        ulong steamId, ulong discordId, string? nick, string? skin, string? promo = null)
    {
        var body = new JsonObject { ["steam_id"] = steamId.ToString() };
        // A discordId of 0 means no link and is left out of the body. The nick and promo are
        // trimmed, but the skin is sent as given.
        if (discordId != 0)
        {
            body["discord_id"] = discordId.ToString();
        }
        if (!string.IsNullOrWhiteSpace(nick))
        {
            body["nick"] = nick.Trim();
        }
        if (!string.IsNullOrWhiteSpace(skin))
        {
            body["skin"] = skin;
        }
        if (!string.IsNullOrWhiteSpace(promo))
        {
            body["promo"] = promo.Trim();
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, _base + "?link")
        {
            Content = new StringContent(
                body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-Launcher-Key", LauncherApiKey);
        return await SendProfileAsync(request);
    }

    /// <summary>
    /// Read-only pre-check of a promo code. Returns null on any failure (unreachable,
    /// bad JSON, 401/429/5xx) — the caller treats a null verdict as "unknown".
    /// </summary>
    public async Task<PromoResult?> CheckPromoAsync(
        string code, ulong steamId, CancellationToken ct = default)
    {
        // Query params carry steam_id whenever the caller has one.
        var q = "code=" + Uri.EscapeDataString(code.Trim())
                + (steamId != 0 ? $"&steam_id={steamId}" : string.Empty);
        // Current route name first, then the older one. A 404 falls through to the next;
        // any other failure is treated as unknown.
        foreach (var route in new[] { "promocheck", "promo" })
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, $"{_base}?{route}&{q}");
                request.Headers.Add("X-Launcher-Key", LauncherApiKey);
                using var response = await _http.SendAsync(request, ct);
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    continue; // route absent on this deployment -- try the other name
                }
                if ((int)response.StatusCode >= 500
                    || response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                    || response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    return null;
                }
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    ? ReadPromo(doc.RootElement) : null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                return null; // best-effort pre-check
            }
        }
        return null; // no reachable route -- unknown
    }

    /// <summary>Reads a promo-result object ({ok, reason?, code?, owner?, message?}). An
    /// <c>error</c> without spaces is kept as an error code; one with spaces serves as the
    /// reason when no <c>reason</c> is given.</summary>
    private static PromoResult ReadPromo(JsonElement e)
    {
        // "ok" is the verdict key; "valid" is accepted as an equal spelling.
        bool ok = (e.TryGetProperty("ok", out var acceptedEl) && acceptedEl.ValueKind == JsonValueKind.True)
            || (e.TryGetProperty("valid", out var validEl) && validEl.ValueKind == JsonValueKind.True);
        var error = NullIfBlank(ReadString(e, "error"));
        return new PromoResult
        {
            Ok = ok,
            Error = error is { } er && !er.Contains(' ') ? er : null,
            Reason = NullIfBlank(ReadString(e, "reason"))
                     ?? (error is { } ee && ee.Contains(' ') ? ee : null),
            Code = NullIfBlank(ReadString(e, "code")),
            Owner = NullIfBlank(ReadString(e, "owner", "author")),
            Message = NullIfBlank(ReadString(e, "message")),
        };
    }

    /// <summary>Reads the optional promo_result off a profile response. Absent key → null.</summary>
    private static PromoResult? ReadPromoResult(JsonElement root)
    {
        // A "promo_result" object wins over the legacy "promo" object when both are present.
        if (root.TryGetProperty("promo_result", out var result) && result.ValueKind == JsonValueKind.Object)
        {
            return ReadPromo(result);
        }

        // Legacy shape fallback: "promo": { ok, reason } or { ok, error }.
        if (root.TryGetProperty("promo", out var legacy)
            && legacy.ValueKind == JsonValueKind.Object
            && legacy.TryGetProperty("ok", out _))
        {
            var legacyResult = ReadPromo(legacy);
            if (!legacyResult.Ok)
            {
                // A legacy failure keeps just Ok = false and a reason, falling back to the
                // message. Error, Code and Owner are dropped.
                return new PromoResult { Ok = false, Reason = legacyResult.Reason ?? legacyResult.Message };
            }
            return legacyResult;
        }
        return null;
    }

    /// <summary>Reads a promo flag off a profile-shaped response.
    /// Missing key → null (flag unknown). Bools AND 0/1 numbers accepted.</summary>
    private static bool? ReadPromoFlag(JsonElement root, string name)
    {
        // The flags live under the promo object.
        if (root.TryGetProperty("promo", out var p) && p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty(name, out var el))
        {
            // A number is read as an int32: 0 gives false and any other int gives true. A
            // fractional or out-of-range number, or a string, gives null.
            return el.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number when el.TryGetInt32(out var n) => n != 0,
                _ => null,
            };
        }
        return null;
    }

    /// <summary>
    /// <c>POST &lt;apiBase&gt;?auth_start</c> with <c>{"steam_id": "&lt;SteamID64&gt;", "challenge":
    /// "&lt;challenge&gt;"}</c> answers <c>{"url": "&lt;auth link&gt;", "code": "&lt;code&gt;",
    /// "expires_in": &lt;seconds&gt;, "interval": &lt;seconds&gt;}</c>.
    /// </summary>
    public async Task<(AuthStart? Start, ProfileError Error)> StartAuthAsync(ulong steamId, string challenge, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["steam_id"] = steamId.ToString(),
            ["challenge"] = challenge,
        };
        try
        {
            using var response = await PostJsonAsync("auth_start", body, ct);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                return (null, ProfileError.Unauthorized);
            }
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                return (null, ProfileError.TooManyRequests);
            }
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                return (null, ProfileError.BadSteamId);
            }
            if (!response.IsSuccessStatusCode)
            {
                return (null, ProfileError.Unreachable);
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return (null, ProfileError.Unexpected);
            }

            var url = ReadString(root, "url");
            var code = ReadString(root, "code");
            if (url.Length == 0 || code.Length == 0)
            {
                return (null, ProfileError.Unexpected);
            }

            // A missing or unreadable expires_in or interval comes through as 0.
            return (
                new AuthStart(url, code, ReadInt(root, "expires_in"), ReadInt(root, "interval")),
                ProfileError.None);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return (null, ProfileError.Unreachable);
        }
    }

    /// <summary>
    /// <c>POST &lt;apiBase&gt;?auth_poll</c> with <c>{"verifier": "&lt;verifier&gt;"}</c>.
    /// 200 + <c>{"status": "approved", "token": "&lt;token&gt;", "expires_in": &lt;seconds&gt;}</c>
    /// once approved; otherwise pending, with <c>mismatch: true</c> when flagged.
    /// 410 means expired (stop polling).
    /// </summary>
    public async Task<AuthPoll> PollAuthAsync(string verifier, CancellationToken ct)
    {
        var body = new JsonObject { ["verifier"] = verifier };
        try
        {
            using var response = await PostJsonAsync("auth_poll", body, ct);
            if (response.StatusCode == System.Net.HttpStatusCode.Gone)
            {
                return new AuthPoll(AuthPollStatus.Expired, false, null);
            }
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                return new AuthPoll(AuthPollStatus.Unauthorized, false, null);
            }
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                return new AuthPoll(AuthPollStatus.TooManyRequests, false, null);
            }
            if (!response.IsSuccessStatusCode)
            {
                return new AuthPoll(AuthPollStatus.Unreachable, false, null);
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // A non-object body counts as Unreachable here, whereas StartAuthAsync reports it as
            // Unexpected.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new AuthPoll(AuthPollStatus.Unreachable, false, null);
            }

            var token = ReadString(root, "token");
            // The approval needs both the status and a non-empty token. An "approved" reply
            // without a token is reported as Pending.
            if (ReadString(root, "status") == "approved" && token.Length > 0)
            {
                // Approved branch carries expires_in: token lifetime in SECONDS.
                return new AuthPoll(AuthPollStatus.Approved, false, token,
                    ReadInt(root, "expires_in"));
            }

            var mismatch = root.TryGetProperty("mismatch", out var mm)
                           && mm.ValueKind == JsonValueKind.True;
            return new AuthPoll(AuthPollStatus.Pending, mismatch, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return new AuthPoll(AuthPollStatus.Unreachable, false, null);
        }
    }

    /// <summary>Nick availability check; null on any failure or when <c>available</c> is missing.</summary>
    public async Task<NickCheck?> CheckNickAsync(string nick, ulong steamId, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"{_base}?nickcheck&nick={Uri.EscapeDataString(nick)}&steam_id={steamId}");
            request.Headers.Add("X-Launcher-Key", LauncherApiKey);
            using var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("available", out var avail))
            {
                return null;
            }
            // Any value other than JSON true, including the string "true", means unavailable.
            return new NickCheck(avail.ValueKind == JsonValueKind.True,
                NullIfBlank(ReadString(root, "reason")));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Nick change. POST <c>?nick</c>, tokened. 409 → NickRejected.</summary>
    public async Task<ProfileReply> ChangeNickAsync(ulong steamId, string token, string nick)
    {
        var body = new JsonObject
        {
            ["steam_id"] = steamId.ToString(),
            ["nick"] = nick,
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, _base + "?nick")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-Launcher-Key", LauncherApiKey);
        request.Headers.Add("X-Launcher-Token", token);
        return await SendProfileAsync(request);
    }

    /// <summary>POST a JSON body with its content type and the launcher key to
    /// <c>&lt;apiBase&gt;?&lt;endpoint&gt;</c>.</summary>
    private async Task<HttpResponseMessage> PostJsonAsync(
        string endpoint, JsonObject body, CancellationToken ct)
    {
        // The request is disposed once the send completes. The caller owns the returned response
        // and must dispose it.
        using var request = new HttpRequestMessage(HttpMethod.Post, _base + "?" + endpoint)
        {
            Content = new StringContent(
                body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-Launcher-Key", LauncherApiKey);
        return await _http.SendAsync(request, ct);
    }

    private async Task<ProfileReply> SendProfileAsync(HttpRequestMessage request)
    {
        HttpResponseMessage response;
        string raw;
        // The send and the body read share one try, so a timeout, a connection error and a failed
        // read all map to Unreachable. Past this point only the status code and the raw string are
        // used.
        try
        {
            using var sent = await _http.SendAsync(request);
            response = sent;
            raw = await response.Content.ReadAsStringAsync();
        }
        catch
        {
            return new ProfileReply(null, ProfileError.Unreachable, null);
        }

        using (response)
        {
            JsonDocument? doc = null;
            try
            {
                doc = JsonDocument.Parse(raw);
            }
            catch (JsonException)
            {
                // tolerant JSON parse: a non-JSON body is treated as no payload
            }

            using (doc)
            {
                // An absent or non-JSON body leaves a default element whose ValueKind is
                // Undefined, and TryGetProperty throws on that, so every read of root below is
                // gated by hasPayload.
                var root = doc?.RootElement ?? default;
                var hasPayload = doc != null && root.ValueKind == JsonValueKind.Object;
                var code = hasPayload ? ReadString(root, "error") : string.Empty;

                // Case order matters: a 2xx without an object body falls through to default and
                // reads as Unexpected, and a 400 whose error is not nick, skin or steam_id does
                // the same.
                switch ((int)response.StatusCode)
                {
                    case >= 200 and < 300 when hasPayload:
                        return new ProfileReply(new PlayerProfile
                        {
                            SteamId = ReadString(root, "steam_id"),
                            DiscordLinked = root.TryGetProperty("discord_linked", out var dl)
                                            && dl.ValueKind == JsonValueKind.True,
                            Nick = NullIfBlank(ReadString(root, "nick")),
                            Skin = NullIfBlank(ReadString(root, "skin")),
                            // bool true or int 1 → true; missing field → null
                            PromoUsed = ReadPromoFlag(root, "used"),
                            // bool true or int 1 → true; missing field → null (unknown)
                            PromoCanEnter = ReadPromoFlag(root, "can_enter"),
                            PromoResult = ReadPromoResult(root),
                        }, ProfileError.None);

                    case 400 when code == "nick":
                        return new ProfileReply(null, ProfileError.NickInvalid, null);
                    case 400 when code == "skin":
                        return new ProfileReply(null, ProfileError.SkinInvalid, null);
                    case 400 when code == "steam_id":
                        return new ProfileReply(null, ProfileError.BadSteamId, null);

                    // This must stay above the bare 401 case, or an "auth" error would read as
                    // Unauthorized.
                    case 401 when code == "auth":
                        return new ProfileReply(null, ProfileError.AuthRequired, null);
                    case 401:
                        return new ProfileReply(null, ProfileError.Unauthorized, null);

                    // Nick rejection — optional reason.
                    case 409:
                        // The reason is read only when the body is an object. A blank reason
                        // becomes null.
                        return new ProfileReply(null, ProfileError.NickRejected,
                            NullIfBlank(hasPayload ? ReadString(root, "reason") : string.Empty));

                    case 429:
                        return new ProfileReply(null, ProfileError.TooManyRequests, null);

                    case >= 500:
                        return new ProfileReply(null, ProfileError.Unreachable, null);

                    default:
                        return new ProfileReply(null, ProfileError.Unexpected, null);
                }
            }
        }
    }

    /// <summary>
    /// Whitespace-only strings become null. Other values are returned untrimmed.
    /// </summary>
    private static string? NullIfBlank(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// <c>GET</c> the skin catalog at <c>&lt;apiBase&gt;?skins</c>. The endpoint
    /// returns <c>{ skins: [{ id, name, gender, face, body }, ...] }</c>; entries without
    /// an id are skipped. Any failure, including malformed JSON, yields null.
    /// </summary>
    public async Task<IReadOnlyList<SkinInfo>?> GetSkinsAsync()
    {
        try
        {
            using var doc = JsonDocument.Parse(await _http.GetStringAsync(_base + "?skins"));
            if (!doc.RootElement.TryGetProperty("skins", out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<SkinInfo>();
            }
            return arr.EnumerateArray()
                .Where(s => s.ValueKind == JsonValueKind.Object)
                .Select(s => new SkinInfo
                {
                    Id = ReadString(s, "id"),
                    Name = ReadString(s, "name"),
                    Gender = ReadString(s, "gender"),
                    Face = ReadString(s, "face"),
                    Body = ReadString(s, "body"),
                })
                .Where(s => s.Id.Length > 0)
                .ToList();
        }
        catch
        {
            return null;
        }
    }

    // Dates are parsed with the invariant culture; a missing, non-string or
    // unparsable value reads as null.
    private static DateTimeOffset? ReadDate(JsonElement obj, string name)
    {
        // With DateTimeStyles.None, a date string without an offset takes the local machine's
        // offset.
        return obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
               && DateTimeOffset.TryParse(el.GetString(), CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out var d)
            ? d : null;
    }

    /// <summary>
    /// The first name present decides. If its value is not an int32 number or an int-parsable
    /// string, the result is 0 and later names are not tried.
    /// </summary>
    private static int ReadInt(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            if (obj.TryGetProperty(name, out var el))
            {
                return el.ValueKind switch
                {
                    JsonValueKind.Number when el.TryGetInt32(out var n) => n,
                    JsonValueKind.String when int.TryParse(el.GetString(), out var n) => n,
                    _ => 0,
                };
            }
        }
        return 0;
    }

    /// <summary>
    /// This differs from ReadInt: a name whose value is not a string is skipped and the next name
    /// is tried. If none match, the result is empty, never null.
    /// </summary>
    private static string ReadString(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            if (obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String)
            {
                return el.GetString() ?? string.Empty;
            }
        }
        return string.Empty;
    }

    public void Dispose() => _http.Dispose();
}
