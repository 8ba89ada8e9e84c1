// Stand-in for a DayZ server's Steam query port: UDP on 127.0.0.1 answering A2S_RULES, after its
// challenge, with the DayZ mod list encoded as the server's binary rules (escapes included), the
// reply split into several Source datagrams when long.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DayZQueryPort;

public sealed class QueryPort : IDisposable
{
    /// <summary>Payload bytes per datagram of a split reply, as Source servers use.</summary>
    private const int SplitSize = 1248;

    private readonly UdpClient _udp;
    private readonly byte[] _rules;
    private readonly byte[] _challenge = new byte[4];
    private readonly CancellationTokenSource _stop = new();

    private QueryPort(int port, IReadOnlyList<(ulong id, string name)> mods)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _rules = Rules(mods);
        do RandomNumberGenerator.Fill(_challenge);
        while (_challenge.All(b => b == 0xFF));
    }

    /// <summary>The port it listens on.</summary>
    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    /// <summary>How many datagrams the last rules reply took.</summary>
    public int LastDatagrams { get; private set; }

    /// <summary>Starts on the given port, or on a free one when it is 0. At most 255 mods, names up to 255 bytes.</summary>
    public static QueryPort Start(int port, IReadOnlyList<(ulong id, string name)> mods)
    {
        var query = new QueryPort(port, mods);
        _ = query.LoopAsync();
        return query;
    }

    private async Task LoopAsync()
    {
        while (true)
        {
            UdpReceiveResult got;
            try { got = await _udp.ReceiveAsync(_stop.Token); }
            catch (SocketException) { continue; }
            catch (Exception) { return; }
            var d = got.Buffer;
            if (d.Length != 9 || BinaryPrimitives.ReadInt32LittleEndian(d) != -1 || d[4] != 0x56) continue;
            // A request without our challenge gets the challenge; with it, the rules.
            var reply = d.AsSpan(5).SequenceEqual(_challenge)
                ? Split(_rules)
                : [[0xFF, 0xFF, 0xFF, 0xFF, 0x41, .. _challenge]];
            if (reply.Count > 1 || reply[0][4] == 0x45) LastDatagrams = reply.Count;
            try
            {
                // The parts of a split reply go out last first: UDP may deliver them in any order.
                foreach (var datagram in Enumerable.Reverse(reply)) await _udp.SendAsync(datagram, got.RemoteEndPoint, _stop.Token);
            }
            catch (Exception) { return; }
        }
    }

    /// <summary>
    /// FF FF FF FF 45, u16 rule count, name\0 value\0 pairs: the binary mod list in chunks of at
    /// most 127 bytes keyed (index from 1, count), then a few text rules.
    /// </summary>
    private static byte[] Rules(IReadOnlyList<(ulong id, string name)> mods)
    {
        // version 2, flags, no DLC in the mask, mod count
        var data = new List<byte> { 2, 0, 0, 0, (byte)mods.Count };
        foreach (var (id, name) in mods)
        {
            var text = Encoding.UTF8.GetBytes(name);
            var idBytes = Math.Max(4, (71 - (int)ulong.LeadingZeroCount(id)) / 8);
            data.AddRange(Le(Fnv(text), 4));
            data.Add((byte)idBytes);
            data.AddRange(Le(id, idBytes));
            data.Add((byte)text.Length);
            data.AddRange(text);
        }
        data.Add(0); // no signatures
        var escaped = data.SelectMany(b => b switch { 1 => new byte[] { 1, 1 }, 0 => [1, 2], 0xFF => [1, 3], _ => [b] });
        var chunks = escaped.Chunk(127).ToList();
        var rules = chunks.Select((c, i) => (key: new[] { (byte)(i + 1), (byte)chunks.Count }, value: c)).ToList();
        foreach (var (key, value) in new[] { ("dedicated", "1"), ("island", "chernarusplus"), ("platform", "win") })
            rules.Add((Encoding.ASCII.GetBytes(key), Encoding.ASCII.GetBytes(value)));

        var packet = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x45 };
        packet.AddRange(Le((ulong)rules.Count, 2));
        foreach (var (key, value) in rules)
        {
            packet.AddRange(key);
            packet.Add(0);
            packet.AddRange(value);
            packet.Add(0);
        }
        return [.. packet];
    }

    /// <summary>Source split: FE FF FF FF, i32 id, u8 total, u8 number, u16 size, payload.</summary>
    private static List<byte[]> Split(byte[] packet)
    {
        if (packet.Length <= SplitSize) return [packet];
        var id = (ulong)Random.Shared.Next();
        var parts = packet.Chunk(SplitSize).ToList();
        return [.. parts.Select((part, n) => (byte[])
            [0xFE, 0xFF, 0xFF, 0xFF, .. Le(id, 4), (byte)parts.Count, (byte)n, .. Le(SplitSize, 2), .. part])];
    }

    private static byte[] Le(ulong value, int bytes) =>
        [.. Enumerable.Range(0, bytes).Select(i => (byte)(value >> (8 * i)))];

    /// <summary>The mod's hash in the list: FNV-1a of its name.</summary>
    private static ulong Fnv(byte[] text) => text.Aggregate(2166136261u, (h, b) => (h ^ b) * 16777619u);

    public void Dispose()
    {
        _stop.Cancel();
        _udp.Dispose();
    }
}
