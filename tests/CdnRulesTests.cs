/*
 * Tests CdnModService's static rules without any network: FindEntry matching a mod name to an
 * index entry, IsValid checking a manifest against its entry, and IsSafeRelative screening
 * relative paths.
 */
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

public sealed class CdnRulesTests
{
    /// <summary>
    /// The two folders differ only by an underscore, and each has its own Match alias.
    /// </summary>
    private static readonly CdnIndex Index = new()
    {
        Mods =
        [
            new() { Folder = "@Stalker_Maps", Slug = "stalker-maps", Match = ["maps"] },
            new() { Folder = "@StalkerMaps", Slug = "maps2", Match = ["sm"] },
        ],
    };

    /// <summary>
    /// As the expected slugs show, loose matching ignores surrounding whitespace, case, '@' and the
    /// separators '-', '_' and space, and also counts Match aliases such as "maps".
    /// </summary>
    [Theory]
    [InlineData("@StalkerMaps", "maps2")]       // exact on the later entry beats loose on the first
    [InlineData(" STALKER-maps\t", "stalker-maps")]
    [InlineData("MAPS", "stalker-maps")]
    [InlineData("stalker maps", "stalker-maps")] // loose: first entry that fits
    [InlineData("maps3", null)]
    public void FindEntry_ExactBeforeLoose(string name, string? slug) =>
        Assert.Equal(slug, CdnModService.FindEntry(Index, name)?.Slug);

    /// <summary>
    /// This is 64 lowercase hex digits; the case that adds uppercase letters to the same digits
    /// must be refused.
    /// </summary>
    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Paths are split on '|', and the index entry's version is always "1.2", so only schema 1 with
    /// version "1.2" can pass.
    /// </summary>
    [Theory]
    [InlineData(1, "1.2", "objects/", "a/b.pbo|c.pbo", Hash, true)]
    [InlineData(1, "1.3", "objects/", "a/b.pbo", Hash, false)]     // another version than the index
    [InlineData(2, "1.2", "objects/", "a/b.pbo", Hash, false)]     // newer schema
    [InlineData(1, "1.2", "objects/", "", Hash, false)]            // no files
    [InlineData(1, "1.2", "objects", "a/b.pbo", Hash, false)]      // objects without '/'
    [InlineData(1, "1.2", "../objects/", "a/b.pbo", Hash, false)]
    [InlineData(1, "1.2", "objects/", "a/../../b.pbo", Hash, false)]
    [InlineData(1, "1.2", "objects/", "a/b.pbo", "0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef", false)]
    [InlineData(1, "1.2", "objects/", "a/B.pbo|A/b.pbo", Hash, false)] // the same path ignoring case
    public void IsValid_RefusesBrokenManifests(int schema, string version, string objects, string paths, string hash, bool valid)
    {
        var manifest = new CdnManifest
        {
            SchemaVersion = schema, Version = version, Objects = objects,
            Files = paths.Split('|', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => new CdnFile { Path = p, Size = 1, Sha256 = hash }).ToList(),
        };
        Assert.Equal(valid, CdnModService.IsValid(manifest, new CdnIndexEntry { Version = "1.2" }));
    }

    /// <summary>
    /// The cases refuse backslash parent steps, "." segments, rooted paths, empty segments and
    /// blank paths.
    /// </summary>
    [Theory]
    [InlineData("addons/a.pbo", true)]
    [InlineData(@"a\..\..\b", false)]
    [InlineData("./a", false)]
    [InlineData("/etc/a", false)]
    [InlineData("a//b", false)]
    [InlineData(" ", false)]
    public void IsSafeRelative_RefusesEscapesAndEmptySegments(string path, bool safe) =>
        Assert.Equal(safe, CdnModService.IsSafeRelative(path));
}
