// Stand-in for the Steam web API's GetPublishedFileDetails, served by the site stand-in under /steam/.
// Items come from site.json's "workshop": {"<id>": {"title", "file_size", "hcontent_file", "time_updated"}};
// an id not there answers result 9, as Steam does for a missing or hidden item.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace LauncherSite;

public sealed partial class Site
{
    private async Task SteamAsync(string path, HttpListenerContext ctx)
    {
        if (path != "ISteamRemoteStorage/GetPublishedFileDetails/v1/" || ctx.Request.HttpMethod != "POST")
        {
            await JsonAsync(ctx, 404, new JsonObject { ["error"] = "route" });
            return;
        }
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var form = HttpUtility.ParseQueryString(await reader.ReadToEndAsync());
        var count = int.TryParse(form["itemcount"], out var n) ? n : 0;
        var details = new JsonArray();
        for (var i = 0; i < count; i++)
        {
            var id = form[$"publishedfileids[{i}]"] ?? string.Empty;
            details.Add(Locked(() => Data["workshop"]?[id] is JsonObject item
                // Steam sends file_size and hcontent_file as strings, time_updated as a number.
                ? new JsonObject
                {
                    ["publishedfileid"] = id,
                    ["result"] = 1,
                    ["title"] = item["title"]?.ToString(),
                    ["file_size"] = item["file_size"]?.ToString(),
                    ["hcontent_file"] = item["hcontent_file"]?.ToString(),
                    ["time_updated"] = (long?)item["time_updated"],
                }
                : new JsonObject { ["publishedfileid"] = id, ["result"] = 9 }));
        }
        await JsonAsync(ctx, 200, new JsonObject
        {
            ["response"] = new JsonObject { ["result"] = 1, ["resultcount"] = count, ["publishedfiledetails"] = details },
        });
    }
}
