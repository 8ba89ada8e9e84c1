// Stand-in for the launcher's site: an HTTP server on 127.0.0.1 that answers the launcher API at
// /api/launcher?<route> and serves the CDN's static files under /cdn/ from the data folder.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LauncherSite;

public sealed partial class Site : IDisposable
{
    private readonly HttpListener _listener = new();

    private Site(string dataDir, int port)
    {
        DataDir = Path.GetFullPath(dataDir);
        var file = Path.Combine(DataDir, "site.json");
        Data = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();
        Address = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Address);
    }

    /// <summary>Base address with a trailing '/': what LAUNCHER_SITE is set to.</summary>
    public string Address { get; }

    public string DataDir { get; }

    /// <summary>site.json as loaded; the routes keep their state in it, in memory.</summary>
    public JsonObject Data { get; }

    public string CdnDir => Path.Combine(DataDir, "cdn");

    /// <summary>Starts on the given port, or on a free one when it is 0.</summary>
    public static Site Start(string dataDir, int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var site = new Site(dataDir, port);
        site._listener.Start();
        _ = site.LoopAsync();
        return site;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private readonly object _gate = new();

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (path.StartsWith("/cdn/", StringComparison.Ordinal))
                await StaticAsync(ctx, CdnDir, path["/cdn/".Length..]);
            else if (path == "/api/launcher")
            {
                var route = RouteOf(ctx);
                if (route == "version") await VersionAsync(ctx);
                else await ApiAsync(route, ctx);
            }
            else if (path.StartsWith("/steam/", StringComparison.Ordinal))
                await SteamAsync(path["/steam/".Length..], ctx);
            else
                await JsonAsync(ctx, 404, new JsonObject { ["error"] = "not_found" });
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            try { await JsonAsync(ctx, 500, new JsonObject { ["error"] = "server" }); } catch { }
        }
        finally
        {
            try { ctx.Response.Close(); } catch { }
        }
    }

    /// <summary>The route is the query's first bare name: <c>?profile&amp;steam_id=1</c> gives "profile".</summary>
    private static string RouteOf(HttpListenerContext ctx)
    {
        var query = ctx.Request.Url!.Query.TrimStart('?');
        var first = query.Split('&')[0];
        return first.Contains('=') ? string.Empty : Uri.UnescapeDataString(first);
    }

    /// <summary>Runs a change of Data under one lock, as the routes are served in parallel.</summary>
    public T Locked<T>(Func<T> change)
    {
        lock (_gate) return change();
    }

    public static string Query(HttpListenerContext ctx, string name) => ctx.Request.QueryString[name] ?? string.Empty;

    public static async Task<JsonObject?> BodyAsync(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }

    public static async Task JsonAsync(HttpListenerContext ctx, int status, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>A file under root, whole or from a "bytes=N-" / "bytes=N-M" range (206).</summary>
    public static async Task StaticAsync(HttpListenerContext ctx, string root, string relative)
    {
        var rootFull = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        var file = Path.GetFullPath(Path.Combine(rootFull, Uri.UnescapeDataString(relative)));
        if (!file.StartsWith(rootFull, StringComparison.Ordinal) || !File.Exists(file))
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        var bytes = await File.ReadAllBytesAsync(file);
        long from = 0, to = bytes.Length - 1;
        var range = ctx.Request.Headers["Range"];
        if (range is not null && range.StartsWith("bytes=", StringComparison.Ordinal))
        {
            var parts = range["bytes=".Length..].Split('-');
            from = long.Parse(parts[0]);
            if (parts.Length > 1 && parts[1].Length > 0) to = Math.Min(to, long.Parse(parts[1]));
            if (from >= bytes.Length)
            {
                ctx.Response.StatusCode = 416;
                ctx.Response.AddHeader("Content-Range", $"bytes */{bytes.Length}");
                return;
            }
            ctx.Response.StatusCode = 206;
            ctx.Response.AddHeader("Content-Range", $"bytes {from}-{to}/{bytes.Length}");
        }
        ctx.Response.ContentType = "application/octet-stream";
        ctx.Response.ContentLength64 = to - from + 1;
        await ctx.Response.OutputStream.WriteAsync(bytes.AsMemory((int)from, (int)(to - from + 1)));
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
