using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using StalkerLauncher.Localization;
using StalkerLauncher.Models;

namespace StalkerLauncher.Services;

/// <summary>
/// The game server's mod list, asked over Steam's query protocol (A2S_RULES on the query port),
/// and a Workshop item's content details from Steam's web API.
/// </summary>
public sealed class ServerQueryService
{
    private const string OurFolder = "@STALKER_RP";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>How long a query port may stay silent before the next one is tried.</summary>
    private readonly TimeSpan _silence;

    public ServerQueryService(TimeSpan? silence = null)
    {
        _silence = silence ?? TimeSpan.FromSeconds(3);
    }

    /// <summary>
    /// The mods the server runs, in its order. The query ports are asked in turn; one that stays
    /// silent, refuses or answers garbled is passed over. A mod without a Workshop number can only
    /// come from the CDN, except our build: the server may run it from a folder, so listed by our
    /// name without a number it gets our current number (the first of <paramref name="ourIds"/>)
    /// and stays a Workshop mod, recognised as ours by number.
    /// </summary>
    /// <exception cref="ServerUnreachableException">No port answered with a rule list.</exception>
    public async Task<IReadOnlyList<WorkshopMod>> GetServerModsAsync(string ip, int[] queryPorts, ulong[] ourIds)
    {
        foreach (var port in queryPorts)
        {
            try
            {
                return Decode(await QueryRulesAsync(ip, port), ourIds);
            }
            catch
            {
                // следующий порт
            }
        }
        throw new ServerUnreachableException(L.ServerUnreachable);
    }

    /// <summary>Whether a listed name is our build's, "@STALKER_RP", ignoring case, '@', spaces, '_' and '-'.</summary>
    public static bool IsOurModName(string name) =>
        CdnModService.Loosen(name ?? string.Empty) == CdnModService.Loosen(OurFolder);

    /// <summary>
    /// The item's content manifest, size in bytes and update time (Unix seconds) from
    /// GetPublishedFileDetails; null on any failure or when Steam has no such item.
    /// </summary>
    public static async Task<(ulong manifest, long size, long updated)?> WorkshopItemContentAsync(ulong id)
    {
        try
        {
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["itemcount"] = "1",
                ["publishedfileids[0]"] = id.ToString(CultureInfo.InvariantCulture),
            });
            using var response = await Http.PostAsync(AppConfig.SteamWebApi + "ISteamRemoteStorage/GetPublishedFileDetails/v1/", form);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var item = doc.RootElement.GetProperty("response").GetProperty("publishedfiledetails")[0];
            if (item.GetProperty("result").GetInt32() != 1) return null;
            return (Number<ulong>(item.GetProperty("hcontent_file")), Number<long>(item.GetProperty("file_size")),
                    Number<long>(item.GetProperty("time_updated")));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Steam sends some numbers as strings (file_size, hcontent_file), older replies as numbers.</summary>
    private static T Number<T>(JsonElement e) where T : IParsable<T> =>
        T.Parse(e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText(), CultureInfo.InvariantCulture);

    /// <summary>
    /// A2S_RULES with the challenge handshake: the first request carries FF FF FF FF, a 0x41 reply
    /// gives the challenge to send back; a server may also answer the rules at once.
    /// </summary>
    private async Task<byte[]> QueryRulesAsync(string ip, int port)
    {
        using var udp = new UdpClient();
        udp.Connect(ip, port);
        byte[] challenge = [0xFF, 0xFF, 0xFF, 0xFF];
        for (var round = 0; round < 2; round++)
        {
            byte[] request = [0xFF, 0xFF, 0xFF, 0xFF, 0x56, .. challenge];
            await udp.SendAsync(request);
            var reply = await ReceiveReplyAsync(udp);
            if (reply.Length > 6 && reply[4] == 0x45) return reply;
            if (reply.Length < 9 || reply[4] != 0x41) break;
            challenge = reply[5..9];
        }
        throw new InvalidDataException("no rules in the reply");
    }

    /// <summary>
    /// One reply: a single packet (FF FF FF FF …) or a Source split one (FE FF FF FF, id, total,
    /// number, u16 size, payload) joined in the order of the numbers. Compressed splits are refused.
    /// </summary>
    private async Task<byte[]> ReceiveReplyAsync(UdpClient udp)
    {
        var parts = new SortedDictionary<int, byte[]>();
        int? id = null;
        while (true)
        {
            using var silence = new CancellationTokenSource(_silence);
            var d = (await udp.ReceiveAsync(silence.Token)).Buffer;
            var header = d.Length >= 5 ? BinaryPrimitives.ReadInt32LittleEndian(d) : 0;
            if (header == -1) return d;
            if (header != -2 || d.Length < 12) throw new InvalidDataException("not a query reply");
            var packet = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(4));
            if (packet < 0) throw new InvalidDataException("bzip2 replies are not supported");
            id ??= packet;
            int total = d[8], number = d[9];
            if (packet != id || number >= total) continue;
            parts[number] = d[12..];
            if (parts.Count == total) return [.. parts.Values.SelectMany(p => p)];
        }
    }

    /// <summary>
    /// The rules reply (FF FF FF FF 45, u16 count, name\0 value\0 pairs): the binary rules, keyed
    /// by chunk index and count, are joined in index order, unescaped and read as DayZ's mod list.
    /// </summary>
    internal static List<WorkshopMod> Decode(byte[] reply, ulong[] ourIds)
    {
        var chunks = new SortedDictionary<int, byte[]>();
        var count = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(5));
        for (int i = 0, pos = 7; i < count; i++)
        {
            var key = Zstring(reply, ref pos);
            var value = Zstring(reply, ref pos);
            // Text rules have longer names; a binary rule's two bytes are index (from 1) and count.
            if (key.Length == 2 && key[0] >= 1 && key[0] <= key[1]) chunks[key[0]] = value;
        }
        var data = Unescape(chunks.Values.SelectMany(c => c).ToArray());
        var mods = new List<WorkshopMod>();
        if (data.Length == 0) return mods;

        // version, flags, DLC mask, one hash per DLC in the mask
        var at = 4 + 4 * BitOperations.PopCount(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)));
        var modCount = data[at++];
        for (var i = 0; i < modCount; i++)
        {
            at += 4; // hash
            var info = data[at++];
            var idBytes = info & 0x0F;
            if (idBytes > 8) throw new InvalidDataException("a Workshop number longer than 8 bytes");
            ulong id = 0;
            for (var b = 0; b < idBytes; b++) id |= (ulong)data[at++] << (8 * b);
            var nameLength = data[at++];
            var name = Encoding.UTF8.GetString(data, at, nameLength);
            at += nameLength;
            if ((info & 0x10) != 0) continue; // a DLC, not a mod
            var ours = id == 0 && ourIds.Length > 0 && IsOurModName(name);
            mods.Add(new WorkshopMod
            {
                Id = ours ? ourIds[0] : id,
                Name = name,
                Source = id == 0 && !ours ? ModSource.Cdn : ModSource.Workshop,
            });
        }
        return mods;
    }

    private static byte[] Zstring(byte[] reply, ref int pos)
    {
        var end = Array.IndexOf(reply, (byte)0, pos);
        if (end < 0) throw new InvalidDataException("a rule without its terminator");
        var text = reply[pos..end];
        pos = end + 1;
        return text;
    }

    /// <summary>One pass left to right: 01 01 → 01, 01 02 → 00, 01 03 → FF.</summary>
    private static byte[] Unescape(byte[] data)
    {
        var plain = new List<byte>(data.Length);
        for (var i = 0; i < data.Length; i++)
        {
            if (data[i] == 1)
            {
                plain.Add(data[++i] switch
                {
                    1 => 1,
                    2 => 0,
                    3 => 0xFF,
                    _ => throw new InvalidDataException("a bad escape in the binary rules"),
                });
            }
            else plain.Add(data[i]);
        }
        return [.. plain];
    }
}
