// Stand-in for the Discord desktop client's local RPC endpoint (what the DiscordRichPresence
// package connects to), which can't be had here. Linux only: it listens on the Unix socket
// <folder>/discord-ipc-0, the first name the package tries in each folder; on Windows the package
// uses the named pipe discord-ipc-0 instead, which this stand-in does not serve.
// Frames: int32 opcode, int32 length (little-endian), then that many bytes of UTF-8 JSON.
// It answers the handshake with a READY dispatch for the user id it is given, acknowledges each
// SET_ACTIVITY (echoing its nonce), and prints and keeps every activity it receives.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace DiscordClient;

public sealed class Discord : IDisposable
{
    private const int Handshake = 0, Frame = 1, Close = 2;

    private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly List<Socket> _connections = new();
    private readonly List<JsonNode?> _activities = new();

    private Discord(string folder, ulong userId)
    {
        SocketPath = Path.Combine(Path.GetFullPath(folder), "discord-ipc-0");
        UserId = userId;
    }

    public string SocketPath { get; }

    public ulong UserId { get; }

    /// <summary>Each SET_ACTIVITY's activity, in arrival order; null where the presence was cleared.</summary>
    public IReadOnlyList<JsonNode?> Activities
    {
        get { lock (_activities) return _activities.ToList(); }
    }

    /// <summary>The folder the package looks in first: $XDG_RUNTIME_DIR, $TMPDIR, $TMP, $TEMP, else /temp.</summary>
    public static string DefaultFolder =>
        new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" }
            .Select(Environment.GetEnvironmentVariable)
            .FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "/temp";

    public static Discord Start(string folder, ulong userId)
    {
        var discord = new Discord(folder, userId);
        Directory.CreateDirectory(Path.GetDirectoryName(discord.SocketPath)!);
        File.Delete(discord.SocketPath); // left over from an earlier run
        discord._listener.Bind(new UnixDomainSocketEndPoint(discord.SocketPath));
        discord._listener.Listen();
        _ = discord.AcceptAsync();
        return discord;
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            Socket socket;
            try { socket = await _listener.AcceptAsync(); }
            catch (Exception) { return; }
            lock (_connections) _connections.Add(socket);
            _ = ServeAsync(socket);
        }
    }

    private async Task ServeAsync(Socket socket)
    {
        using var stream = new NetworkStream(socket, ownsSocket: true);
        var header = new byte[8];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var op = BinaryPrimitives.ReadInt32LittleEndian(header);
                var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
                await stream.ReadExactlyAsync(body);
                switch (op)
                {
                    case Handshake:
                        await SendAsync(stream, Frame, new JsonObject
                        {
                            ["cmd"] = "DISPATCH",
                            ["evt"] = "READY",
                            ["data"] = new JsonObject
                            {
                                ["v"] = 1,
                                ["config"] = new JsonObject(),
                                ["user"] = new JsonObject { ["id"] = UserId.ToString(), ["username"] = "player" },
                            },
                        });
                        break;
                    case Frame when JsonNode.Parse(body) is JsonObject command
                                    && (string?)command["cmd"] == "SET_ACTIVITY":
                        var activity = command["args"]?["activity"]?.DeepClone();
                        lock (_activities) _activities.Add(activity);
                        Console.WriteLine($"SET_ACTIVITY {activity?.ToJsonString() ?? "null (cleared)"}");
                        await SendAsync(stream, Frame, new JsonObject
                        {
                            ["cmd"] = "SET_ACTIVITY",
                            ["data"] = activity?.DeepClone(),
                            ["evt"] = null,
                            ["nonce"] = command["nonce"]?.DeepClone(),
                        });
                        break;
                    case Close:
                        return;
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // the package went away, or this stand-in was disposed
        }
        finally
        {
            lock (_connections) _connections.Remove(socket);
        }
    }

    private static async Task SendAsync(Stream stream, int op, JsonNode payload)
    {
        var json = Encoding.UTF8.GetBytes(payload.ToJsonString());
        var frame = new byte[8 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), json.Length);
        json.CopyTo(frame, 8);
        await stream.WriteAsync(frame);
    }

    public void Dispose()
    {
        _listener.Dispose();
        lock (_connections)
            foreach (var socket in _connections) socket.Dispose();
        File.Delete(SocketPath);
    }
}
