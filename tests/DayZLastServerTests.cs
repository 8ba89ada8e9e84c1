using System.Text;
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

public sealed class DayZLastServerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dayz-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>chars.DayZProfile: version, 5 unread bytes, count, then records that each start
    /// with their absolute end offset and keep two bytes past the name.</summary>
    private static byte[] Chars(uint version, params (string Addr, int Port, byte Flag, int Query, string Name)[] records)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(version); w.Write(new byte[] { 7, 7, 7, 7, 7 }); w.Write(records.Length);
        foreach (var r in records)
        {
            long start = ms.Position;
            w.Write(0u);
            Str(w, "char"); Str(w, "survivor"); Str(w, r.Addr);
            w.Write(r.Port); w.Write(r.Flag); w.Write(r.Query);
            Str(w, r.Name); w.Write(new byte[] { 0xAB, 0xCD });
            long end = ms.Position;
            ms.Position = start; w.Write((uint)end); ms.Position = end;
        }
        return ms.ToArray();
    }

    private static void Str(BinaryWriter w, string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        w.Write((ushort)b.Length); w.Write(b);
    }

    [Fact]
    public void PointAt_MarksReaimsRewritesAndBacksUpOnce()
    {
        string chars = Path.Combine(_dir, "chars.DayZProfile"), settings = Path.Combine(_dir, "p_settings.DayZProfile");
        var before = Chars(12,
            ("127.0.0.1", 2302, 0, 27099, "Srv"),        // the launched server, not yet known, another query port
            ("203.0.113.77", 2402, 1, 27020, "Xy"),      // known elsewhere: 5 bytes left for the name
            ("198.51.100.9", 2302, 0, 27016, "Other"));  // unknown: stays
        File.WriteAllBytes(chars, before);
        const string text = "version=1;\nlastMPServer=\"old:1\";\nlastMPServerName=\"Old\";\nx=2;\n";
        File.WriteAllText(settings, text);

        Assert.Equal(3, DayZLastServer.PointAt("127.0.0.1", 2302, 27016, "Зона $\"1\"", folder: _dir));

        // the name is cut on a letter boundary and padded to keep the record's length
        Assert.Equal(Chars(12,
            ("127.0.0.1", 2302, 1, 27016, "Srv"),
            ("127.0.0.1", 2302, 1, 27016, "Зо "),
            ("198.51.100.9", 2302, 0, 27016, "Other")), File.ReadAllBytes(chars));
        Assert.Equal("version=1;\nlastMPServer=\"127.0.0.1:150863872\";\nlastMPServerName=\"Зона $1\";\nx=2;\n",
            File.ReadAllText(settings));

        // a second run changes the files again but keeps the first backups
        Assert.Equal(3, DayZLastServer.PointAt("127.0.0.1", 2402, 27017, "B", folder: _dir));
        Assert.Equal(before, File.ReadAllBytes(chars + ".launcher-backup"));
        Assert.Equal(text, File.ReadAllText(settings + ".launcher-backup"));
        Assert.Contains("lastMPServer=\"127.0.0.1:157417472\";", File.ReadAllText(settings));
    }

    [Fact]
    public void PointAt_LeavesUnknownVersionAlone()
    {
        string chars = Path.Combine(_dir, "chars.DayZProfile");
        var before = Chars(13, ("203.0.113.77", 2402, 1, 27020, "Old server"));
        File.WriteAllBytes(chars, before);

        Assert.Equal(0, DayZLastServer.PointAt("127.0.0.1", 2302, 27016, "S", folder: _dir));
        Assert.Equal(before, File.ReadAllBytes(chars));
        Assert.False(File.Exists(chars + ".launcher-backup"));
    }
}
