using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace StalkerLauncher.Services;

/// <summary>
/// Points DayZ's remembered servers at the launcher server before the game is
/// handed off to Steam.
/// </summary>
/// <remarks>
/// <c>chars.DayZProfile</c> is a binary, counted list of records. The record of the
/// launched server is marked as known. Every other known record is re-aimed at that
/// server in place, and each record keeps its length. In every <c>*_settings.DayZProfile</c>
/// the <c>lastMPServer</c> and <c>lastMPServerName</c> lines are rewritten.
///
/// The Steam Cloud copy is handled first and the live file second. A file whose version
/// or layout is not understood is left alone entirely. Each file is backed up once
/// before it is first changed.
/// </remarks>
public static class DayZLastServer
{
    /// <summary>Version of chars.DayZProfile this layout applies to.</summary>
    private const uint CharsVersion = 12;

    /// <summary>Flag value of a record whose server has been connected to.</summary>
    private const byte KnownFlag = 1;

    /// <summary>Steam app id of DayZ, used for its Steam Cloud folder.</summary>
    private const uint ClientAppId = 221100;

    /// <summary>
    /// Aims DayZ at the given server and returns how many entries were changed.
    /// </summary>
    public static int PointAt(string? ip, int port, int queryPort, string? name,
        string? folder = null, string? cloudFolder = null)
    {
        // Passing only a local folder keeps the Steam Cloud copy out of the run, which leaves a
        // local run open to test on its own.
        cloudFolder ??= folder is null ? SteamCloudFolder() : null;    // an explicit folder leaves the Steam copy alone
        folder ??= ProfileFolder;
        int count = 0;
        // The cloud copy first, because Steam uploads it at exit and would otherwise
        // bring back the old version.
        if (cloudFolder is not null && Directory.Exists(cloudFolder))
        {
            // A failure on the cloud copy is swallowed so the local files are still updated.
            try
            {
                // The cloud folder ends in userdata\<user>\221100\remote, so going up two levels
                // leaves the Steam user id as the tag. Each Steam account therefore gets its own
                // backup. Trimming a trailing separator first keeps a path ending in a backslash
                // from shifting those levels.
                string tag = Path.GetFileName(Path.GetDirectoryName(
                    Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(cloudFolder)))!) ?? "steam";
                // The cloud backup is kept in the local profile folder. With no local folder the
                // backup is null, and Save then takes no backup.
                string? backup = Directory.Exists(folder)
                    ? Path.Combine(folder, "chars.DayZProfile.cloud-" + tag + ".launcher-backup")
                    : null;
                count += RewriteCharacters(Path.Combine(cloudFolder, "chars.DayZProfile"),
                    ip, port, queryPort, name, backup);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // Without a local profile folder the settings files are skipped too, and only the cloud
        // count is returned.
        if (!Directory.Exists(folder)) return count;
        // An empty backup asks Save for the default path beside the file.
        try { count += RewriteCharacters(Path.Combine(folder, "chars.DayZProfile"), ip, port, queryPort, name, ""); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        try
        {
            foreach (var profile in Directory.EnumerateFiles(folder, "*_settings.DayZProfile"))
                count += RewriteSettings(profile, ip, port, name);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return count;
    }

    // --- chars.DayZProfile -------------------------------------------------

    /// <summary>Marks the launched server's record as known and re-aims every other known
    /// record at the launched server. Returns how many records were changed.</summary>
    private static int RewriteCharacters(string path, string? ip, int port, int queryPort,
        string? name, string? backup = "")
    {
        if (!File.Exists(path)) return 0;
        byte[] d = File.ReadAllBytes(path);
        List<CharacterEntry>? entries = ReadCharacters(d);
        if (entries is null) return 0;   // a format change we do not understand: leave it alone, entirely

        // The address is written back as single ASCII bytes, so its length here is also its length
        // in the record.
        byte[] addr = Encoding.ASCII.GetBytes(ip);
        int changed = 0;
        foreach (var e in entries)
        {
            // The launched server's own record is recognised by address and port only, and it is
            // never re-aimed.
            if (e.Address == ip && e.Port == port)
            {
                // Mark it known and correct its query port, unless it already is known with it.
                if (e.Flag == 0 || (e.Flag == KnownFlag && e.QueryPort != queryPort))
                {
                    d[e.FlagAt] = KnownFlag;
                    WriteU32(d, e.FlagAt + 1, queryPort);
                    changed++;
                }
                continue;
            }
            if (e.Flag != KnownFlag) continue;    // only already-connected entries

            // Re-aim a known record for another server, keeping its length.
            int fixedLen = 2 + addr.Length + 4 + 1 + 4 + 2;   // length prefix + address + port + flag + query + name prefix
            // For example, an address of 8 bytes gives fixedLen 2+8+4+1+4+2 = 21. A record whose
            // server part spans 40 bytes from AddressAt to NameEnd then leaves 19 bytes for the
            // name.
            int nameBytes = e.NameEnd - e.AddressAt - fixedLen;
            if (nameBytes < 0) continue;                       // the new address does not fit into this record

            // Only the span from AddressAt to NameEnd is rewritten. Everything before it and after
            // it in the record stays byte for byte.
            int p = e.AddressAt;
            WriteU16(d, p, addr.Length); p += 2;
            addr.CopyTo(d, p);           p += addr.Length;
            WriteU32(d, p, port);        p += 4;
            // The flag is written back unchanged, so the record stays known.
            d[p] = e.Flag;               p += 1;
            WriteU32(d, p, queryPort);   p += 4;
            var encodedName = Fit(name, nameBytes);
            WriteU16(d, p, encodedName.Length); p += 2;
            encodedName.CopyTo(d, p);
            changed++;
        }
        // A file with nothing to change is neither written nor backed up.
        if (changed > 0) Save(path, d, backup);
        return changed;
    }

    private static List<CharacterEntry>? ReadCharacters(byte[] d)
    {
        // The header is 13 bytes. The version is at offset 0 and the record count at offset 9, and
        // bytes 4 to 8 are not interpreted.
        if (d.Length < 13 || ReadU32(d, 0) != CharsVersion) return null;
        uint count = ReadU32(d, 9);
        // An implausible count is treated as an unknown layout before any list capacity is
        // allocated from it.
        if (count > 4096) return null;

        var entries = new List<CharacterEntry>((int)count);
        int p = 13;
        for (uint i = 0; i < count; i++)
        {
            // Each record starts with the offset at which it ends, so the next record
            // is found without reading the rest of this one.
            if (p + 4 > d.Length) return null;
            long length = ReadU32(d, p);
            // The end offset is absolute. It must lie past the current position, so every record
            // moves forward, and it must stay within the file.
            if (length <= p || length > d.Length) return null;
            int end = (int)length;
            p += 4;

            if (!SkipString(d, ref p, end)) return null;
            if (!SkipString(d, ref p, end)) return null;
            int addressAt = p;
            if (!ReadString(d, ref p, end, out string address)) return null;
            // 9 bytes are a 4-byte port, a 1-byte flag and a 4-byte query port.
            if (p + 9 > end) return null;
            int port = (int)ReadU32(d, p);
            int flagAt = p + 4;
            byte flags = d[p + 4];
            int queryPort = (int)ReadU32(d, p + 5);
            p += 9;
            if (!SkipString(d, ref p, end)) return null;
            // NameEnd is the offset just after the name string, which is where a rewrite must
            // stop.
            entries.Add(new CharacterEntry(addressAt, address, port, flags, flagAt, queryPort, p));
            p = end;                                                 // the rest of the record goes unread
        }
        return p == d.Length ? entries : null;                       // trailing bytes = a layout we did not parse to the end of
    }

    /// <summary>Reads a string with a 16-bit little-endian length prefix and a UTF-8 payload.</summary>
    private static bool ReadString(byte[] d, ref int p, int limit, out string value)
    {
        value = string.Empty;
        if (p + 2 > limit) return false;
        int len = d[p] | (d[p + 1] << 8);
        // A string may not run past its record's end, even when the file continues.
        if (p + 2 + len > limit) return false;
        value = Encoding.UTF8.GetString(d, p + 2, len);
        p += 2 + len;
        return true;
    }

    private static bool SkipString(byte[] d, ref int p, int limit) => ReadString(d, ref p, limit, out _);

    /// <summary>
    /// Encodes a name to exactly <paramref name="bytes"/>, truncating on a character
    /// boundary and padding with spaces so the record stays the same length.
    /// </summary>
    private static byte[] Fit(string? name, int bytes)
    {
        var sb = new StringBuilder();
        int used = 0;
        foreach (var rune in name!.EnumerateRunes())
        {
            // A character whose UTF-8 bytes would not all fit is dropped whole rather than split.
            // For 5 bytes and a name of two-byte letters, two letters fit (4 bytes) and one space
            // pads the rest.
            if (used + rune.Utf8SequenceLength > bytes) break;
            sb.Append(rune);
            used += rune.Utf8SequenceLength;
        }
        sb.Append(' ', bytes - used);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    // --- settings.DayZProfile ----------------------------------------------

    /// <summary>Rewrites the last-server and last-server-name lines of a settings profile.
    /// Returns 1 if the file was changed.</summary>
    private static int RewriteSettings(string path, string? ip, int port, string? name)
    {
        string text = File.ReadAllText(path, Encoding.UTF8);
        // DayZ stores the port shifted left by 16 bits, for example 2302 becomes 150863872. The
        // long cast keeps ports from 32768 up from overflowing int.
        string server = $"lastMPServer=\"{ip}:{(long)port << 16}\";";
        // Quotes are removed because the value sits between quotes, and the line regexes accept
        // none inside it.
        string serverName = "lastMPServerName=\"" + name!.Replace("\"", "") + "\";";
        Match hit = LastServerLine.Match(text);
        if (!hit.Success) return 0;
        // When the server line already matches, the name line is left as it is as well.
        if (hit.Value == server) return 0;   // already where the launcher wants it
        // A replacement function is used so that a "$" in the name or address is inserted
        // literally, not read as a substitution. Only the first line is replaced.
        text = LastServerLine.Replace(
            text,
            _ => server,
            count: 1);
        text = LastNameLine.Replace(
            text,
            _ => serverName,
            count: 1);

        // The text is written back as UTF-8 without a byte order mark.
        Save(path, new UTF8Encoding(false).GetBytes(text), "");
        return 1;
    }

    // --- persistence ---------------------------------------------------------

    /// <summary>Writes the file through a temporary copy, backing up the original once.
    /// An empty <paramref name="backup"/> means the default backup path, null means none.</summary>
    internal static void Save(string path, byte[] data, string? backup = "")
    {
        if (backup == string.Empty) backup = path + ".launcher-backup";
        // An existing backup is never overwritten, so it keeps the file as it was before the
        // launcher first changed it.
        if (backup is not null && !File.Exists(backup)) File.Copy(path, backup);

        // Writing to a temporary file and then moving it over the original means a failed write
        // leaves the old profile whole.
        string temp = path + ".launcher-tmp";
        File.WriteAllBytes(temp, data);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Values are little-endian.
    /// </summary>
    private static uint ReadU32(byte[] d, int p) => (uint)(d[p] | (d[p + 1] << 8) | (d[p + 2] << 16) | (d[p + 3] << 24));

    private static void WriteU32(byte[] d, int p, int value)
    {
        d[p] = (byte)value; d[p + 1] = (byte)(value >> 8); d[p + 2] = (byte)(value >> 16); d[p + 3] = (byte)(value >> 24);
    }

    private static void WriteU16(byte[] d, int p, int value) { d[p] = (byte)value; d[p + 1] = (byte)(value >> 8); }

    /// <summary>Folder holding settings.DayZProfile and chars.DayZProfile.</summary>
    public static string ProfileFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DayZ");

    /// <summary>The Steam Cloud folder of the signed-in Steam user for DayZ, or null.</summary>
    /// <remarks>
    /// Steam can write the cloud copy back over the local one, so that copy has to be
    /// changed as well. It is looked up on every call because the signed-in Steam
    /// account can change.
    /// </remarks>
    public static string? SteamCloudFolder()
    {
        // On a machine without Steam any step can come back empty, so the result is
        // "none" instead of an exception.
        try
        {
            using var steam = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            using var active = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
            if (steam?.GetValue("SteamPath") is not string path || string.IsNullOrWhiteSpace(path)) return null;
            // The registry returns this DWORD as an int, and the cast back keeps the id's full
            // unsigned value.
            uint user = active?.GetValue("ActiveUser") is int id ? (uint)id : 0;
            if (user == 0) return null;                   // nobody is signed in
            // SteamPath is stored with forward slashes.
            return Path.Combine(path.Replace('/', '\\'), "userdata",
                user.ToString(CultureInfo.InvariantCulture), ClientAppId.ToString(CultureInfo.InvariantCulture), "remote");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>One record of chars.DayZProfile, with the offsets needed to rewrite its server part.</summary>
    private sealed record CharacterEntry(int AddressAt, string Address, int Port, byte Flag, int FlagAt, int QueryPort, int NameEnd);

    private static readonly Regex LastServerLine = new(
        @"^lastMPServer=""[^""\r\n]*"";", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    private static readonly Regex LastNameLine = new(
        @"^lastMPServerName=""[^""\r\n]*"";", RegexOptions.Multiline | RegexOptions.CultureInvariant);
}
