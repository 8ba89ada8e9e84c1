// Stand-in for the Discord desktop client's local RPC endpoint; see Discord.cs. Linux only.
// Usage: dotnet run --project stubs/DiscordClient -- <user id> [folder]
// The folder defaults to where the package looks first ($XDG_RUNTIME_DIR, $TMPDIR, $TMP, $TEMP, /temp).
using DiscordClient;

var userId = ulong.Parse(args[0]);
var folder = args.Length > 1 ? args[1] : Discord.DefaultFolder;
using var discord = Discord.Start(folder, userId);
Console.WriteLine($"Discord stand-in for user {userId} on {discord.SocketPath}; Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
