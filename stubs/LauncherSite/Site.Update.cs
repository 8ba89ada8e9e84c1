// Stand-in for the launcher's site: the launcher's version document (?version).
using System.Net;
using System.Text.Json.Nodes;

namespace LauncherSite;

public sealed partial class Site
{
    private Task VersionAsync(HttpListenerContext ctx) =>
        JsonAsync(ctx, 404, new JsonObject { ["error"] = "route" });
}
