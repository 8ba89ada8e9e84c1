// Stand-in for the Steam web API's GetPublishedFileDetails, served by the site stand-in under /steam/.
using System.Net;
using System.Text.Json.Nodes;

namespace LauncherSite;

public sealed partial class Site
{
    private Task SteamAsync(string path, HttpListenerContext ctx) =>
        JsonAsync(ctx, 404, new JsonObject { ["error"] = "route" });
}
