// Stand-in for the launcher's site: the launcher API routes (mirrors, mods, servers, news, skins,
// profile, link, promocheck, nickcheck, nick, auth_start, auth_poll).
using System.Net;
using System.Text.Json.Nodes;

namespace LauncherSite;

public sealed partial class Site
{
    private Task ApiAsync(string route, HttpListenerContext ctx) =>
        JsonAsync(ctx, 404, new JsonObject { ["error"] = "route" });
}
