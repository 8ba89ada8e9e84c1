// Stand-in for a DayZ server's Steam query port, which can't be had here.
// Usage: dotnet run --project stubs/DayZQueryPort -- <port> <mods file>
// The mods file holds one mod a line: <workshop id or 0>;<name>.
using DayZQueryPort;

var port = int.Parse(args[0]);
var mods = File.ReadAllLines(args[1])
    .Where(line => line.Contains(';'))
    .Select(line => (ulong.Parse(line[..line.IndexOf(';')]), line[(line.IndexOf(';') + 1)..]))
    .ToList();
using var query = QueryPort.Start(port, mods);
Console.WriteLine($"DayZ query port stand-in on 127.0.0.1:{query.Port} with {mods.Count} mods; Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
