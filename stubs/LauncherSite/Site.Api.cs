// Stand-in for the launcher's site: the launcher API routes (mirrors, mods, servers, news, skins,
// profile, link, promocheck, nickcheck, nick, auth_start, auth_poll) and the confirm route that the
// player's browser calls. Lists, promo codes, the mirror pair and the launcher key come from
// site.json; profiles, confirmations and tokens are kept beside them in Data.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LauncherSite;

public sealed partial class Site
{
    /// <summary>The site's nick rule, the one ProfileService checks too: 4–32 letters and spaces.</summary>
    private static readonly Regex NickRule = new("^[A-Za-z ]{4,32}$", RegexOptions.CultureInvariant);

    /// <summary>Seconds: a confirmation's life, the poll step, a token's life.</summary>
    private const int AuthLife = 600, PollInterval = 1, TokenLife = 3600;

    /// <summary>Routes that need the launcher's X-Launcher-Key.</summary>
    private static readonly string[] Keyed =
        ["profile", "link", "promocheck", "nickcheck", "nick", "auth_start", "auth_poll"];

    private async Task ApiAsync(string route, HttpListenerContext ctx)
    {
        var body = ctx.Request.HttpMethod == "POST" ? await BodyAsync(ctx) ?? new JsonObject() : new JsonObject();
        var (status, answer) = Locked(() =>
        {
            if (Keyed.Contains(route) && ctx.Request.Headers["X-Launcher-Key"] != Str(Data["key"]))
                return Error(401, "key");
            var steamId = SteamIdOf(body["steam_id"] is { } s ? Str(s) : Query(ctx, "steam_id"));
            return route switch
            {
                "mirrors" => Data["mirrors"] is JsonObject pair ? (200, pair.DeepClone()) : Error(404, "route"),
                "mods" => (200, new JsonObject { ["mods"] = Data["mods"]?.DeepClone() ?? new JsonArray() }),
                "servers" => (200, Data["servers"]?.DeepClone() ?? new JsonArray()),
                "news" => (200, new JsonObject { ["news"] = News(int.TryParse(Query(ctx, "limit"), out var n) ? n : 20) }),
                "skins" => (200, new JsonObject { ["skins"] = Data["skins"]?.DeepClone() ?? new JsonArray() }),
                "confirm" => Confirm(Query(ctx, "code"), Query(ctx, "steam_id")),
                "auth_poll" => Poll(Str(body["verifier"]) ?? string.Empty),
                _ when !Keyed.Contains(route) => Error(404, "route"),
                _ when steamId is null => Error(400, "steam_id"),
                "profile" => (200, Shape(steamId, Profiles[steamId] as JsonObject)),
                "link" => Link(steamId, body),
                "promocheck" => (200, PromoVerdict(Query(ctx, "code").Trim(), Profiles[steamId] as JsonObject)),
                "nickcheck" => NickCheck(Query(ctx, "nick").Trim(), steamId),
                "nick" => ChangeNick(steamId, Str(body["nick"])?.Trim() ?? string.Empty,
                    ctx.Request.Headers["X-Launcher-Token"] ?? string.Empty),
                _ => StartAuth(steamId, Str(body["challenge"]) ?? string.Empty),
            };
        });
        await JsonAsync(ctx, status, answer);
    }

    private JsonObject Profiles => (Data["profiles"] ??= new JsonObject()).AsObject();
    private JsonObject Confirmations => (Data["confirmations"] ??= new JsonObject()).AsObject();
    private JsonObject Tokens => (Data["tokens"] ??= new JsonObject()).AsObject();

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static (int, JsonNode) Error(int status, string error) => (status, new JsonObject { ["error"] = error });

    private static string? Str(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    /// <summary>A SteamID64 as a decimal string, or null when it is none.</summary>
    private static string? SteamIdOf(string? text) =>
        ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0
            ? id.ToString(CultureInfo.InvariantCulture) : null;

    /// <summary>The first <paramref name="limit"/> news items as kept (newest first).</summary>
    private JsonArray News(int limit) =>
        new([.. (Data["news"] as JsonArray ?? []).Take(Math.Max(0, limit)).Select(n => n?.DeepClone())]);

    /// <summary>The profile shape ApiClient reads; an unregistered Steam ID has no nick.</summary>
    private static JsonObject Shape(string steamId, JsonObject? profile) => new()
    {
        ["steam_id"] = steamId,
        ["discord_linked"] = profile?["discord_id"] is not null,
        ["nick"] = profile?["nick"]?.DeepClone(),
        ["skin"] = profile?["skin"]?.DeepClone(),
        ["promo"] = new JsonObject
        {
            ["used"] = profile?["promo"] is not null,
            ["can_enter"] = profile?["promo"] is null,
        },
    };

    /// <summary>
    /// Saves what the launcher sends. A nick is taken only while the profile has none (changing it
    /// goes through ?nick); every field is checked before anything is stored.
    /// </summary>
    private (int, JsonNode) Link(string steamId, JsonObject body)
    {
        var profile = Profiles[steamId] as JsonObject ?? new JsonObject();
        var nick = profile["nick"] is null ? Str(body["nick"])?.Trim() : null;
        var skin = Str(body["skin"]);
        if (nick is not null && NickRefusal(nick, steamId) is { } refused)
            return refused;
        if (skin is not null && !(Data["skins"] as JsonArray ?? []).Any(s => Str(s?["id"]) == skin))
            return Error(400, "skin");

        if (Str(body["discord_id"]) is { } discord) profile["discord_id"] = discord;
        if (nick is not null) profile["nick"] = nick;
        if (skin is not null) profile["skin"] = skin;
        var promo = Str(body["promo"])?.Trim();
        var verdict = promo is null ? null : PromoVerdict(promo, profile);
        if (verdict?["ok"]?.GetValue<bool>() == true) profile["promo"] = verdict["code"]!.DeepClone();
        if (profile.Parent is null) Profiles[steamId] = profile;

        var shape = Shape(steamId, profile);
        if (verdict is not null) shape["promo_result"] = verdict;
        return (200, shape);
    }

    /// <summary>
    /// A code from site.json's "promos" (matched ignoring case): ok with its code and owner, or
    /// refused with its reason; unknown codes and a second code for one profile are refused too.
    /// </summary>
    private JsonObject PromoVerdict(string code, JsonObject? profile)
    {
        if (profile?["promo"] is not null)
            return new JsonObject { ["ok"] = false, ["error"] = "used" };
        var (name, promo) = (Data["promos"] as JsonObject ?? [])
            .FirstOrDefault(p => string.Equals(p.Key, code, StringComparison.OrdinalIgnoreCase));
        if (promo is not JsonObject known)
            return new JsonObject { ["ok"] = false, ["error"] = "unknown" };
        return Str(known["reason"]) is { } reason
            ? new JsonObject { ["ok"] = false, ["reason"] = reason }
            : new JsonObject { ["ok"] = true, ["code"] = name, ["owner"] = known["owner"]?.DeepClone() };
    }

    /// <summary>400 {"error":"nick"} for a nick against the rule, 409 with site.json's "nick_taken"
    /// when another profile holds it (ignoring case), null when it is free.</summary>
    private (int, JsonNode)? NickRefusal(string nick, string steamId)
    {
        if (!NickRule.IsMatch(nick))
            return Error(400, "nick");
        var taken = Profiles.Any(p => p.Key != steamId
                                      && string.Equals(Str(p.Value?["nick"]), nick, StringComparison.OrdinalIgnoreCase));
        return taken ? (409, new JsonObject { ["reason"] = Str(Data["nick_taken"]) }) : null;
    }

    private (int, JsonNode) NickCheck(string nick, string steamId) => NickRefusal(nick, steamId) switch
    {
        null => (200, new JsonObject { ["available"] = true }),
        (409, var why) => (200, new JsonObject { ["available"] = false, ["reason"] = why["reason"]?.DeepClone() }),
        var refused => refused.Value,
    };

    /// <summary>The nick change: only with a live token this site issued for this Steam ID.</summary>
    private (int, JsonNode) ChangeNick(string steamId, string nick, string token)
    {
        if (Tokens[token] is not JsonObject issued || Str(issued["steam_id"]) != steamId
                                                  || issued["until"]!.GetValue<long>() < Now)
            return Error(401, "auth");
        if (NickRefusal(nick, steamId) is { } refused)
            return refused;
        var profile = Profiles[steamId] as JsonObject;
        if (profile is null) Profiles[steamId] = profile = new JsonObject();
        profile["nick"] = nick;
        return (200, Shape(steamId, profile));
    }

    /// <summary>Keeps the challenge under a short code; the page is on the site's own https host.</summary>
    private (int, JsonNode) StartAuth(string steamId, string challenge)
    {
        if (challenge.Length == 0)
            return Error(400, "challenge");
        var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
        Confirmations[code] = new JsonObject
        {
            ["steam_id"] = steamId,
            ["challenge"] = challenge,
            ["until"] = Now + AuthLife,
            ["status"] = "pending",
        };
        return (200, new JsonObject
        {
            ["url"] = "https://gamehub.example/launcher/confirm?code=" + code,
            ["code"] = code,
            ["expires_in"] = AuthLife,
            ["interval"] = PollInterval,
        });
    }

    /// <summary>
    /// The browser's confirmation of a code. With the browser's own steam_id differing from the
    /// launcher's, the code is marked a mismatch instead of approved.
    /// </summary>
    private (int, JsonNode) Confirm(string code, string browserSteamId)
    {
        if (Confirmations[code] is not JsonObject pending || pending["until"]!.GetValue<long>() < Now)
            return Error(410, "expired");
        var mismatch = browserSteamId.Length > 0 && SteamIdOf(browserSteamId) != Str(pending["steam_id"]);
        pending["status"] = mismatch ? "mismatch" : "approved";
        return (200, new JsonObject { ["status"] = pending["status"]!.DeepClone() });
    }

    /// <summary>
    /// Finds the confirmation whose challenge is base64url(SHA-256(verifier)); approved ones hand
    /// out a token once. A verifier that matches no live confirmation gets 410.
    /// </summary>
    private (int, JsonNode) Poll(string verifier)
    {
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var (code, found) = Confirmations.FirstOrDefault(c => Str(c.Value?["challenge"]) == challenge);
        if (found is not JsonObject pending || pending["until"]!.GetValue<long>() < Now)
        {
            if (code is not null) Confirmations.Remove(code);
            return Error(410, "expired");
        }
        switch (Str(pending["status"]))
        {
            case "approved":
                Confirmations.Remove(code);
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                Tokens[token] = new JsonObject { ["steam_id"] = pending["steam_id"]!.DeepClone(), ["until"] = Now + TokenLife };
                return (200, new JsonObject { ["status"] = "approved", ["token"] = token, ["expires_in"] = TokenLife });
            case "mismatch":
                return (200, new JsonObject { ["status"] = "pending", ["mismatch"] = true });
            default:
                return (200, new JsonObject { ["status"] = "pending" });
        }
    }
}
