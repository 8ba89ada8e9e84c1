/*
 * Exercises ProfileService against the test site started by TempSite, with two fixed Steam ids as
 * the two players. Registration checks the skin and nick, saves both to settings, and is refused
 * for a nick already taken in any letter case or after the site's key changes. For launch, the
 * service falls back to the saved nick when the site is down. Promo codes are checked once per
 * profile, and a nick change waits for a confirmation sent by a browser script.
 */
using StalkerLauncher.Localization;
using StalkerLauncher.Models;
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

/// <summary>The player's site account through ProfileService against the site stand-in.</summary>
[Collection("env")] // the nick change puts its own xdg-open first on PATH
public sealed class ProfileServiceTests : IDisposable
{
    private readonly TempSite _t = new();

    public void Dispose() => _t.Dispose();

    [Fact]
    public async Task Register_FollowsTheSitesRules()
    {
        var me = _t.Profile(TempSite.Strelok);
        var fresh = await me.RefreshAsync();
        Assert.True(fresh.Ok);
        Assert.False(fresh.Profile.IsRegistered);
        // Both attempts are refused before anything is saved: z9 is not a skin the site lists, and
        // Str3lok fails the nick check.
        Assert.Equal(ProfileError.SkinInvalid, (await me.RegisterAsync("Strelok", "z9")).Error);
        Assert.Equal(ProfileError.NickInvalid, (await me.RegisterAsync("Str3lok", "m1")).Error);

        // Spaces around the nick are trimmed before it is saved.
        var saved = await me.RegisterAsync(" Strelok ", "m1");
        Assert.True(saved.Profile.IsRegistered);
        var settings = new SettingsStore(Path.Combine(_t.Dir, "settings.json")).Settings;
        Assert.Equal(("Strelok", "m1"), (settings.Nick, settings.Skin));

        var other = _t.Profile(TempSite.Other);
        // The taken check ignores case, so STRELOK clashes with Strelok; the reason text is the
        // site's nick_taken setting.
        var taken = await other.RegisterAsync("STRELOK", "f1");
        Assert.Equal((ProfileError.NickRejected, "taken by another stalker"), (taken.Error, taken.Reason));
        // After the site's key changes, the same request is rejected as Unauthorized.
        _t.Site.Locked(() => _t.Site.Data["key"] = "another key");
        Assert.Equal(ProfileError.Unauthorized, (await other.RegisterAsync("Sidorovich", "f1")).Error);
    }

    [Fact]
    public async Task NickForLaunch_FallsBackToTheSavedNickWithTheSiteDown()
    {
        _t.Site.Dispose();
        _t.Store.Settings.Nick = " Strelok ";
        // The saved nick is still trimmed, and the reply carries Unreachable so the caller can
        // tell the nick came from settings.
        var (nick, reply) = await _t.Profile(TempSite.Strelok).NickForLaunchAsync();
        Assert.Equal((ProfileError.Unreachable, "Strelok"), (reply.Error, nick));
    }

    [Fact]
    public async Task Promo_GoodRefusedAndOncePerProfile()
    {
        var me = _t.Profile(TempSite.Strelok);
        // Codes are trimmed and upper-cased; the owner and the refusal reason come from the promos
        // in the site's data.
        var good = await me.CheckPromoAsync(" zone ", default);
        Assert.Equal((true, "ZONE", "Sidorovich"), (good.Ok, good.Code, good.Owner));
        var old = await me.CheckPromoAsync("OLD", default);
        Assert.Equal((false, "code expired"), (old.Ok, old.Reason));

        var saved = (await me.RegisterAsync("Strelok", "m1", "ZONE")).Profile;
        // A code used at registration is marked used, and the profile cannot enter it again.
        Assert.Equal((true, true, false), (saved.PromoResult.Ok, saved.PromoUsed, saved.PromoCanEnter));
        Assert.False((await me.CheckPromoAsync("ZONE", default)).Ok);
    }

    [Fact]
    public async Task ChangeNick_ThroughTheBrowserConfirmation()
    {
        var me = _t.Profile(TempSite.Strelok);
        await me.RegisterAsync("Strelok", "m1");
        await _t.Profile(TempSite.Other).RegisterAsync("Sidorovich", "f1");
        var taken = await me.ChangeNickAsync("sidorovich", _ => { }, () => { }, default);
        Assert.Equal((false, "taken by another stalker"), (taken.Ok, taken.Message));

        // The player's browser: an xdg-open that confirms the code its page carries. Windows opens
        // the real browser, so the confirmation runs only here.
        if (OperatingSystem.IsWindows())
            return;
        // A shell script named xdg-open, placed first on PATH, acts as the browser: it calls the
        // site's confirm endpoint with whatever follows code= in the URL it receives.
        var bin = Directory.CreateDirectory(Path.Combine(_t.Dir, "bin")).FullName;
        var browser = Path.Combine(bin, "xdg-open");
        File.WriteAllText(browser, $"#!/bin/sh\ncurl -s \"{_t.Site.Address}api/launcher?confirm&code=${{1##*code=}}\"\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is process-wide, which is why the class is in the env collection and restores PATH
        // in finally.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            string shown = null;
            // Runs of spaces in the new nick collapse to one; the first callback receives the
            // confirmation code shown to the player.
            var changed = await me.ChangeNickAsync("Marked   One", code => shown = code, () => { }, default);
            Assert.Equal((true, L.NickSaved), (changed.Ok, changed.Message));
            Assert.Equal("Marked One", _t.Store.Settings.Nick);
            Assert.NotNull(shown);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
