/*
 * Exercises WorkshopAdoption against real files in a private temporary directory, writing workshop
 * manifest text with the Item and Acf helpers and then reading back what Register, LinkMissing and
 * LinkCopy leave on disk. Each call returns null on success and a non-null text on failure, so the
 * tests assert on that value before they check the files. Register expects the manifest two
 * directory levels above the content root, named after the last folder of that root.
 */
using System.Text.RegularExpressions;
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

public sealed class WorkshopAdoptionTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format gives each test instance its own folder, so tests never share files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "wsadopt-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// xUnit builds a new instance for each fact and calls Dispose after it, so every test starts
    /// with an empty directory and the recursive delete removes whatever it wrote.
    /// </summary>
    public WorkshopAdoptionTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Reads kv as key, value pairs through Chunk(2). For example, Item("5", "size", "1") yields a
    /// two-tab "5" line, its braces, and one three-tab line with "size", two tabs, "1".
    /// </summary>
    private static string Item(string id, params string[] kv) =>
        $"\t\t\"{id}\"\n\t\t{{\n" + string.Concat(kv.Chunk(2).Select(p => $"\t\t\t\"{p[0]}\"\t\t\"{p[1]}\"\n")) + "\t\t}\n";

    /// <summary>
    /// Keeps the exact tab and newline layout so a rewritten file can be compared character for
    /// character.
    /// </summary>
    private static string Acf(string installed, string details) =>
        "\"AppWorkshop\"\n{\n\t\"appid\"\t\t\"221100\"\n\t\"NeedsUpdate\"\t\t\"0\"\n" +
        "\t\"WorkshopItemsInstalled\"\n\t{\n" + installed + "\t}\n" +
        "\t\"WorkshopItemDetails\"\n\t{\n" + details + "\t}\n}\n";

    [Fact]
    public void Register_WritesOurItemDropsEarlierOnesAndLeavesALinkCopy()
    {
        var workshop = Path.Combine(_dir, "lib", "steamapps", "workshop");
        var root = Path.Combine(workshop, "content", "221100");
        var item = Path.Combine(root, "333");
        Directory.CreateDirectory(Path.Combine(item, "addons"));
        File.WriteAllText(Path.Combine(item, "addons", "a.pbo"), "pbo");
        // Item 111 is neither the registered item nor in the drop list, so the expected result
        // keeps it exactly as written here.
        var other = Item("111", "size", "10", "timeupdated", "5", "manifest", "77");
        var otherDetails = Item("111", "manifest", "77", "timeupdated", "5", "subscribedby", "9");
        var original = Acf(
            other + Item("222", "size", "1", "timeupdated", "1", "manifest", "1") + Item("333", "size", "2", "timeupdated", "2", "manifest", "2"),
            otherDetails + Item("222", "manifest", "1", "timeupdated", "1") + Item("333", "manifest", "2", "timeupdated", "2", "subscribedby", "42", "BytesDownloaded", "5"));
        var acf = Path.Combine(workshop, "appworkshop_221100.acf");
        File.WriteAllText(acf, original);
        var linkCopy = Path.Combine(_dir, "mods", "@STALKER_RP");
        Directory.CreateDirectory(linkCopy);
        File.WriteAllText(Path.Combine(linkCopy, "stale.txt"), "old");

        // The arguments are the content root, item 333, the list of items to drop (222), manifest
        // 9876, size 5555, update time 1700000000 and the link copy folder. The expected text
        // below drops 222 from both sections and drops BytesDownloaded from 333, while
        // subscribedby 42 is carried over.
        Assert.Null(WorkshopAdoption.Register(root, 333, new List<ulong> { 222 }, 9876, 5555, 1700000000, linkCopy));

        var expected = Acf(
            other + Item("333", "size", "5555", "timeupdated", "1700000000", "manifest", "9876"),
            otherDetails + Item("333", "manifest", "9876", "timeupdated", "1700000000", "timetouched", "T",
                "subscribedby", "42", "latest_timeupdated", "1700000000", "latest_manifest", "9876"));
        var written = File.ReadAllText(acf);
        // timetouched holds the current clock, so it is pulled out and range-checked against the
        // last 60 seconds, then replaced with T for the exact comparison.
        var touched = Regex.Match(written, "\"timetouched\"\t\t\"(\\d+)\"");
        Assert.InRange(long.Parse(touched.Groups[1].Value), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        Assert.Equal(expected, written.Replace(touched.Value, "\"timetouched\"\t\t\"T\""));
        Assert.Equal(original, File.ReadAllText(acf + ".launcher-backup"));
        Assert.False(File.Exists(acf + ".launcher-tmp"));

        // The link copy is made afresh and shares the item's file.
        Assert.False(File.Exists(Path.Combine(linkCopy, "stale.txt")));
        // Appending through the copy changes the item's own file, so the two paths share one file
        // rather than holding duplicates.
        File.AppendAllText(Path.Combine(linkCopy, "addons", "a.pbo"), "+");
        Assert.Equal("pbo+", File.ReadAllText(Path.Combine(item, "addons", "a.pbo")));

        // A second hand-over keeps the first backup, the file as it was before the launcher.
        Assert.Null(WorkshopAdoption.Register(root, 333, [], 9877, 5555, 1700000001, linkCopy));
        Assert.Equal(original, File.ReadAllText(acf + ".launcher-backup"));
        Assert.Contains("\"latest_manifest\"\t\t\"9877\"", File.ReadAllText(acf));
    }

    [Fact]
    public void Register_AddsMissingSectionsToACompactFile()
    {
        var root = Path.Combine(_dir, "workshop", "content", "221100");
        Directory.CreateDirectory(Path.Combine(root, "5"));
        File.WriteAllText(Path.Combine(root, "5", "f"), "x");
        var acf = Path.Combine(_dir, "workshop", "appworkshop_221100.acf");
        File.WriteAllText(acf, "\"AppWorkshop\" { \"appid\" \"221100\" }");

        // Item 5 is registered with manifest 8, size 1 and update time 3.
        Assert.Null(WorkshopAdoption.Register(root, 5, [], 8, 1, 3, Path.Combine(_dir, "copy")));

        var text = File.ReadAllText(acf);
        // The original compact text stays at the start, and the two sections are added before the
        // final brace.
        Assert.StartsWith("\"AppWorkshop\" { \"appid\" \"221100\" ", text);
        Assert.Matches("\"WorkshopItemsInstalled\"\\s*\\{\\s*\"5\"\\s*\\{\\s*\"size\"\\s*\"1\"", text);
        Assert.Matches("\"WorkshopItemDetails\"\\s*\\{\\s*\"5\"\\s*\\{\\s*\"manifest\"\\s*\"8\"", text);
        Assert.EndsWith("}\n}", text);
    }

    [Fact]
    public void LinkMissingAndLinkCopy_ShareFiles()
    {
        var from = Path.Combine(_dir, "from");
        Directory.CreateDirectory(Path.Combine(from, "sub"));
        File.WriteAllText(Path.Combine(from, "a.txt"), "a");
        File.WriteAllText(Path.Combine(from, "sub", "b.txt"), "b");
        var to = Path.Combine(_dir, "to");
        Directory.CreateDirectory(to);
        File.WriteAllText(Path.Combine(to, "a.txt"), "own");

        // LinkMissing adds only the files that are absent from the target.
        Assert.Null(WorkshopAdoption.LinkMissing(from, to));
        Assert.Equal("own", File.ReadAllText(Path.Combine(to, "a.txt")));    // a file already there stays
        File.AppendAllText(Path.Combine(to, "sub", "b.txt"), "2");
        Assert.Equal("b2", File.ReadAllText(Path.Combine(from, "sub", "b.txt")));

        // After LinkCopy the target holds exactly the source's two files, and a.txt now shares the
        // source's file instead of keeping its own text.
        Assert.Null(WorkshopAdoption.LinkCopy(from, to));
        File.AppendAllText(Path.Combine(from, "a.txt"), "3");
        Assert.Equal("a3", File.ReadAllText(Path.Combine(to, "a.txt")));
        Assert.Equal(["a.txt", Path.Combine("sub", "b.txt")],
            Directory.EnumerateFiles(to, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(to, f)).Order());
    }

    [Fact]
    public void MissingSourcesGiveErrorTexts()
    {
        var to = Path.Combine(_dir, "to");
        Directory.CreateDirectory(Path.Combine(_dir, "w"));
        Directory.CreateDirectory(to);
        File.WriteAllText(Path.Combine(to, "keep"), "k");
        var missing = Path.Combine(_dir, "missing");

        // Both link methods report a missing source as error text rather than throwing.
        Assert.NotNull(WorkshopAdoption.LinkMissing(missing, to));
        Assert.NotNull(WorkshopAdoption.LinkCopy(missing, to));
        Assert.True(File.Exists(Path.Combine(to, "keep")));                 // a missing source wipes nothing
        var root = Path.Combine(_dir, "w", "content", "221100");
        // This fails because no manifest file exists yet in the w folder.
        Assert.NotNull(WorkshopAdoption.Register(root, 1, [], 1, 1, 1, to));    // no .acf
        // A file that does not parse is left as it is.
        File.WriteAllText(Path.Combine(_dir, "w", "appworkshop_221100.acf"), "\"AppWorkshop\" { \"appid\"");
        Assert.NotNull(WorkshopAdoption.Register(root, 1, [], 1, 1, 1, to));
        Assert.Equal("\"AppWorkshop\" { \"appid\"", File.ReadAllText(Path.Combine(_dir, "w", "appworkshop_221100.acf")));
    }
}
