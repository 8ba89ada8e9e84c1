// Stand-in for the launcher's site: the launcher's version document (?version). It answers
// site.json's "update" object ({"version","url","sha256","mandatory","changelog"}); a relative
// "url" there is resolved against the site's address, so "cdn/launcher/StalkerLauncher.zip" names
// the archive in the data folder's cdn/launcher/, served by the static route.
using System.Net;
using System.Text.Json.Nodes;

namespace LauncherSite;

public sealed partial class Site
{
    private Task VersionAsync(HttpListenerContext ctx)
    {
        var update = Locked(() => Data["update"]?.DeepClone() as JsonObject);
        if (update is null) return JsonAsync(ctx, 404, new JsonObject { ["error"] = "no_update" });
        if (update["url"] is JsonValue url && url.TryGetValue<string>(out var relative))
            update["url"] = new Uri(new Uri(Address), relative).ToString();
        return JsonAsync(ctx, 200, update);
    }
}
