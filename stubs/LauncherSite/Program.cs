// Stand-in for the launcher's site (its launcher API and CDN), which can't be had here.
// Usage: dotnet run --project stubs/LauncherSite -- <port> <data folder>
// The data folder holds site.json and the CDN's files under cdn/.
using LauncherSite;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
using var site = Site.Start(data, port);
Console.WriteLine($"Launcher site stand-in on {site.Address} (data {Path.GetFullPath(data)}); Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
