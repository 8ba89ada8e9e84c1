using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace StalkerLauncher.Services;

/// <summary>
/// Hands our build, already lying in the Workshop folder, to Steam: while Steam is closed the
/// item is written into Steam's Workshop records as installed and current, so Steam takes the
/// folder as it is instead of downloading it again. Our own copy is kept as hard links to the
/// same files, so the build takes the disk space once.
/// </summary>
/// <remarks>
/// <c>appworkshop_221100.acf</c> is edited as text: only the entries of our item and of its
/// earlier numbers change, and every other line stays byte for byte. The file is backed up once
/// and written through a temporary file (<see cref="DayZLastServer.Save"/>).
/// </remarks>
public static class WorkshopAdoption
{
    /// <summary>Hand-over diagnostics, written next to the executable.</summary>
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "workshop_adoption.log");

    public static void Log(string msg)
    {
        // Logging failures are swallowed so that diagnostics never break a launch.
        try { File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {msg}{Environment.NewLine}"); }
        catch { }
    }

    /// <summary>Whether a Steam client process runs; Steam rewrites its records at exit, so they
    /// are only edited while it is closed.</summary>
    public static bool SteamRunning()
    {
        var found = Process.GetProcessesByName("steam");
        foreach (var p in found) p.Dispose();
        return found.Length > 0;
    }

    /// <summary>
    /// Writes item <paramref name="id"/> into Steam's records of the library holding
    /// <paramref name="root"/> as installed and current, drops the entries of the earlier
    /// numbers <paramref name="before"/>, then makes <paramref name="linkCopy"/> a hard-link
    /// copy of the item's folder. Returns an error text, or null.
    /// </summary>
    /// <param name="root">The library's <c>steamapps\workshop\content\221100</c>.</param>
    /// <param name="updated">Time of the item's last update, in Unix seconds.</param>
    public static string? Register(string root, ulong id, IEnumerable<ulong> before, ulong manifest, long size, long updated, string linkCopy)
    {
        // content\221100 → workshop: the records lie two levels up.
        var acf = Path.GetFullPath(Path.Combine(root, "..", "..", "appworkshop_221100.acf"));
        if (!File.Exists(acf)) return "no " + acf;
        try
        {
            var text = File.ReadAllText(acf);
            var edited = Edit(text, id, before, manifest, size, updated);
            if (edited is null) return acf + " is not a KeyValues file the launcher understands";
            DayZLastServer.Save(acf, new UTF8Encoding(false).GetBytes(edited));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return acf + ": " + e.Message;
        }
        var error = LinkCopy(Path.Combine(root, id.ToString(CultureInfo.InvariantCulture)), linkCopy);
        return error is null ? null : "written into " + acf + ", but no hard-link copy: " + error;
    }

    /// <summary>Gives <paramref name="to"/> a hard link to each file of <paramref name="from"/>
    /// that it lacks at the same relative path. Returns an error text, or null.</summary>
    public static string? LinkMissing(string from, string to)
    {
        try
        {
            if (!Directory.Exists(from)) return "no folder " + from;
            Directory.CreateDirectory(to);
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                if (File.Exists(target)) continue;        // a file already there is left as it is
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The first failure stops the run: on another drive every link would fail alike.
                if (!HardLink(file, target))
                    return target + ": " + Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError());
            }
            return null;
        }
        catch (Exception e)
        {
            return e.GetType().Name + ": " + e.Message;
        }
    }

    /// <summary>Makes <paramref name="to"/> afresh as hard links to every file of
    /// <paramref name="from"/>. Returns an error text, or null.</summary>
    public static string? LinkCopy(string from, string to)
    {
        // A missing source leaves the target alone rather than deleting it for nothing.
        if (!Directory.Exists(from)) return "no folder " + from;
        try
        {
            // Deleting links to the source's files leaves the files themselves in the source.
            if (Directory.Exists(to)) Directory.Delete(to, true);
        }
        catch (Exception e)
        {
            return e.GetType().Name + ": " + e.Message;
        }
        return LinkMissing(from, to);
    }

    private static bool HardLink(string existing, string newLink) =>
        OperatingSystem.IsWindows() ? CreateHardLinkW(newLink, existing, IntPtr.Zero) : link(existing, newLink) == 0;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

    [DllImport("libc", SetLastError = true)]
    private static extern int link(string oldpath, string newpath);

    // --- appworkshop_221100.acf ------------------------------------------------

    /// <summary>Returns the file's text with our item put into both sections and the earlier
    /// entries gone, or null when the text does not parse.</summary>
    private static string? Edit(string text, ulong id, IEnumerable<ulong> before, ulong manifest, long size, long updated)
    {
        int p = 0;
        var top = ParseBlock(text, ref p, true);
        var app = top?.FirstOrDefault(n => n.Children is not null);
        if (app is null) return null;

        string nl = text.Contains("\r\n") ? "\r\n" : "\n";
        string key = id.ToString(CultureInfo.InvariantCulture);
        var drop = before.Select(b => b.ToString(CultureInfo.InvariantCulture)).Append(key).ToHashSet();
        string now = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        string m = manifest.ToString(CultureInfo.InvariantCulture), u = updated.ToString(CultureInfo.InvariantCulture);
        var edits = new List<(int Start, int End, string Text)>();

        foreach (var name in new[] { "WorkshopItemsInstalled", "WorkshopItemDetails" })
        {
            var section = app.Children!.FirstOrDefault(c => c.Children is not null && Same(c.Key, name));
            string indent = section is null ? Indent(text, app.Start) + "\t" : Indent(text, section.Start);
            var values = new List<(string, string)>();
            if (name == "WorkshopItemsInstalled")
                values.AddRange([("size", size.ToString(CultureInfo.InvariantCulture)), ("timeupdated", u), ("manifest", m)]);
            else
            {
                values.AddRange([("manifest", m), ("timeupdated", u), ("timetouched", now)]);
                // Who subscribed stays as Steam recorded it.
                var old = section?.Children!.FirstOrDefault(c => c.Key == key)?.Children;
                var by = old?.FirstOrDefault(c => c.Value is not null && Same(c.Key, "subscribedby"))?.Value;
                if (by is not null) values.Add(("subscribedby", by));
                values.AddRange([("latest_timeupdated", u), ("latest_manifest", m)]);
            }
            var item = new StringBuilder();
            string itemIndent = indent + "\t";
            item.Append(itemIndent).Append('"').Append(key).Append('"').Append(nl).Append(itemIndent).Append('{').Append(nl);
            foreach (var (k, v) in values) item.Append(itemIndent).Append("\t\"").Append(k).Append("\"\t\t\"").Append(v).Append('"').Append(nl);
            item.Append(itemIndent).Append('}').Append(nl);

            if (section is null)
            {
                // A missing section is added at the end of the file's main block.
                var block = indent + "\"" + name + "\"" + nl + indent + "{" + nl + item + indent + "}" + nl;
                edits.Add((LineStart(text, app.Close), LineStart(text, app.Close), block));
                continue;
            }
            foreach (var c in section.Children!.Where(c => drop.Contains(c.Key)))
                edits.Add((LineStart(text, c.Start), LineEnd(text, c.End), ""));
            edits.Add((LineStart(text, section.Close), LineStart(text, section.Close), item.ToString()));
        }

        // Applied from the end backwards, each edit keeps the offsets of the ones before it valid.
        var result = new StringBuilder(text);
        foreach (var (start, end, insert) in edits.OrderByDescending(e => e.Start))
            result.Remove(start, end - start).Insert(start, insert);
        return result.ToString();
    }

    /// <summary>One key of a KeyValues text with the offsets of its key, its end, and the closing
    /// brace of its block.</summary>
    internal sealed class Node
    {
        public string Key = "";
        public int Start, End, Close;
        public string? Value;
        public List<Node>? Children;
    }

    /// <summary>Reads keys up to the block's closing brace (or the end of the text at top level).
    /// Null for anything that is not KeyValues.</summary>
    internal static List<Node>? ParseBlock(string t, ref int p, bool top)
    {
        var list = new List<Node>();
        while (true)
        {
            var (s, e, kind) = Next(t, ref p);
            if (kind == '\0') return top ? list : null;
            if (kind == '}') return top ? null : list;
            if (kind != '"') return null;
            var node = new Node { Key = Unquote(t, s, e), Start = s };
            var (vs, ve, vk) = Next(t, ref p);
            if (vk == '"') node.Value = t[(vs + 1)..(ve - 1)];
            else if (vk == '{')
            {
                node.Children = ParseBlock(t, ref p, false);
                if (node.Children is null) return null;
                node.Close = p - 1;
            }
            else return null;
            node.End = p;
            list.Add(node);
        }
    }

    /// <summary>The next token: a quoted string, a brace, '\0' at the end or 'x' for anything else.</summary>
    private static (int Start, int End, char Kind) Next(string t, ref int p)
    {
        while (p < t.Length && char.IsWhiteSpace(t[p])) p++;
        if (p >= t.Length) return (p, p, '\0');
        int s = p;
        if (t[p] is '{' or '}') return (s, ++p, t[s]);
        if (t[p] != '"') return (s, s, 'x');
        for (p++; p < t.Length && t[p] != '"'; p++)
            if (t[p] == '\\') p++;                        // \\ and \" stand for one character
        return p < t.Length ? (s, ++p, '"') : (s, s, 'x');
    }

    private static string Unquote(string t, int s, int e) => t[(s + 1)..(e - 1)].Replace("\\\\", "\\");

    internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Start of the line holding <paramref name="pos"/> when only blanks precede it there,
    /// else <paramref name="pos"/> itself.</summary>
    private static int LineStart(string t, int pos)
    {
        int i = pos;
        while (i > 0 && t[i - 1] is ' ' or '\t') i--;
        return i == 0 || t[i - 1] == '\n' ? i : pos;
    }

    /// <summary>Past the blanks and the line break after <paramref name="pos"/>.</summary>
    private static int LineEnd(string t, int pos)
    {
        while (pos < t.Length && t[pos] is ' ' or '\t') pos++;
        if (pos < t.Length && t[pos] == '\r') pos++;
        if (pos < t.Length && t[pos] == '\n') pos++;
        return pos;
    }

    private static string Indent(string t, int pos) => t[LineStart(t, pos)..pos];
}
