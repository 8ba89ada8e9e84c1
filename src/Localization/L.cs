/*
 * Serves every user-facing string from one embedded resource table, keyed by the name of the
 * property that asks for it. Each property getter calls Get, which receives its own name through
 * CallerMemberName and passes it to Lookup. Lookup reads the table with the invariant culture, and
 * Get falls back to the key itself when there is no entry. F then fills placeholders in a fetched
 * string using the current culture's number and date formatting. The only shared state is the
 * ResourceManager, which is created once with the type.
 */
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

namespace StalkerLauncher.Localization;

/// <summary>Все строки интерфейса, которые видит игрок: таблица — обычный
/// <c>Strings*.resx</c>.</summary>
public static class L
{
    /// <summary>
    /// The base name must match the embedded resource's manifest name, a namespace-qualified
    /// Strings, and it is searched in the assembly that holds L. If that resource is absent,
    /// lookups throw MissingManifestResourceException instead of returning null.
    /// </summary>
    private static readonly ResourceManager Table = new("StalkerLauncher.Localization.Strings", typeof(L).Assembly);

    /// <summary>
    /// Returns null for a key the table does not contain, so callers outside Get must handle the
    /// missing case themselves.
    /// </summary>
    public static string Lookup(string key)
    {
        // Passing InvariantCulture pins every lookup to the neutral table, so culture-specific
        // Strings resources are not consulted, whatever CurrentUICulture is set to.
        return Table.GetString(key, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The compiler supplies the calling member's name, so a getter such as Play looks up the key
    /// "Play". Renaming a property silently changes its key, and the resx entry must be renamed
    /// with it.
    /// </summary>
    private static string Get([CallerMemberName] string key = "")
    {
        // Falling back to the key means a property whose entry is missing shows its own name,
        // never null or an empty string.
        return Lookup(key) ?? key;
    }

    /// <summary>
    /// Takes a string already fetched through one of the properties below as format, with args
    /// filling its numbered placeholders in order.
    /// </summary>
    public static string F(string format, params object[] args)
    {
        // The text comes from the invariant table, but the arguments are formatted with
        // CurrentCulture, so F("{0:N1}", 1.5) yields "1.5" under en-US and "1,5" under ru-RU. A
        // format whose placeholders index past the end of args throws FormatException.
        return string.Format(CultureInfo.CurrentCulture, format, args);
    }
    /// <summary>
    /// Every property below follows one pattern and does a fresh lookup on each read, with no
    /// caching in this class. Adding a string means adding a property and a resx entry with exactly
    /// the same name. A property that has no entry shows its own name in the interface.
    /// </summary>
    public static string CdnModUnknown => Get();
    public static string CdnIndexUnavailable => Get();
    public static string CdnIndexNewer => Get();
    public static string CdnManifestUnavailable => Get();
    public static string CdnManifestBroken => Get();
    public static string CdnDownloadFailed => Get();
    public static string CdnFileMissing => Get();
    public static string CdnFileBusy => Get();
    public static string CdnNoSpace => Get();
    public static string CdnStalled => Get();
    public static string CdnHashMismatch => Get();
    public static string CdnCutShort => Get();
    public static string Gigabytes => Get();
    public static string ServerUnreachable => Get();
    public static string WorkshopModsMissing => Get();
    public static string SteamModsShort => Get();
    public static string UpdateHashMismatch => Get();
    public static string UpdateFailedCaption => Get();
    public static string UpdateNoRights => Get();
    public static string UpdateNoSpace => Get();
    public static string UpdateFileBusy => Get();
    public static string UpdateNoExe => Get();
    public static string UpdateWrongBuild => Get();
    public static string UpdateNotApplied => Get();
    public static string UpdateDownloadFailed => Get();
    public static string UpdateStalled => Get();
    public static string UpdateCutShort => Get();
    public static string UpdateBrokenArchive => Get();
    public static string UpdateRestartFailed => Get();
    public static string UpdateFailed => Get();
    public static string UpdateGaveUp => Get();
    public static string UpdateOtherCopy => Get();
    public static string RunFromArchiveCaption => Get();
    public static string RunFromArchive => Get();
    public static string GameStarted => Get();
    public static string GameSlow => Get();
    public static string GameFileMissing => Get();
    public static string BattlEyeForeign => Get();
    public static string ModsIncomplete => Get();
    public static string ServerCachedMods => Get();
    public static string ServerOffline => Get();
    public static string ServerPlayers => Get();
    public static string ModsFromSite => Get();
    public static string StatusVerifying => Get();
    public static string StatusDownloading => Get();
    public static string StatusModReady => Get();
    public static string StatusMovingMods => Get();
    public static string StatusMovingToWorkshop => Get();
    public static string SizeGb => Get();
    public static string SizeMb => Get();
    public static string Speed => Get();
    public static string TipCaption => Get();
    public static string LoadingCaption => Get();
    public static string LoadingFailed => Get();
    public static string Brand => Get();
    public static string Stamp => Get();
    public static string NavSite => Get();
    public static string NavDiscord => Get();
    public static string NavSettings => Get();
    public static string NavGame => Get();
    public static string NavNews => Get();
    public static string Minimize => Get();
    public static string Close => Get();
    public static string HeroTitle => Get();
    public static string Play => Get();
    public static string ServerCaption => Get();
    public static string ServersLoading => Get();
    public static string ServerName => Get();
    public static string CallsignCaption => Get();
    public static string LauncherVersion => Get();
    public static string SettingsTitle => Get();
    public static string SettingsNote => Get();
    public static string FieldNick => Get();
    public static string FieldGamePath => Get();
    public static string Browse => Get();
    public static string FieldLocalMods => Get();
    public static string FieldLocalModsOn => Get();
    public static string ClearMods => Get();
    public static string ClearModsMeasuring => Get();
    public static string ClearModsConfirm => Get();
    public static string ClearModsConfirmHint => Get();
    public static string ClearModsDeleting => Get();
    public static string ClearModsDone => Get();
    public static string ClearModsGameRunning => Get();
    public static string ClearModsPartial => Get();
    public static string OpenModsFolder => Get();
    public static string OpenModsFolderFailed => Get();
    public static string ProfileResetTitle => Get();
    public static string ProfileResetNote => Get();
    public static string ProfileReset => Get();
    public static string ProfileResetConfirm => Get();
    public static string ProfileResetConfirmHint => Get();
    public static string ProfileResetBusy => Get();
    public static string ProfileResetDone => Get();
    public static string ProfileResetDoneNoCopy => Get();
    public static string ProfileResetNothing => Get();
    public static string ProfileResetGameRunning => Get();
    public static string ProfileResetBackupFailed => Get();
    public static string ProfileResetPartial => Get();
    public static string LaunchOptions => Get();
    public static string OptWindow => Get();
    public static string OptNoPause => Get();
    public static string OptNoSplash => Get();
    public static string OptNoBenchmark => Get();
    public static string OptNoBattlEye => Get();
    public static string OptAdmin => Get();
    public static string Back => Get();
    public static string GraphicsTitle => Get();
    public static string GraphicsNote => Get();
    public static string FieldDisplayMode => Get();
    public static string FieldResolution => Get();
    public static string FieldVSync => Get();
    public static string CfgAsInGame => Get();
    public static string CfgAsInGameNow => Get();
    public static string CfgFullscreen => Get();
    public static string CfgWindow => Get();
    public static string CfgOn => Get();
    public static string CfgOff => Get();
    public static string CfgVSyncOn => Get();
    public static string CfgVSyncOff => Get();
    public static string BattlEyeRepaired => Get();
    public static string NewsTitle => Get();
    public static string NewsLoading => Get();
    public static string NewsUnavailable => Get();
    public static string NewsEmpty => Get();
    public static string NewsNew => Get();
    public static string Welcome => Get();
    public static string StepOne => Get();
    public static string StepTwo => Get();
    public static string OnboardNickTitle => Get();
    public static string OnboardNickText => Get();
    public static string NickPlaceholder => Get();
    public static string Continue => Get();
    public static string OnboardPathTitle => Get();
    public static string OnboardPathText => Get();
    public static string Next => Get();
    public static string OnboardSteamTitle => Get();
    public static string OnboardSteamText => Get();
    public static string CheckAgain => Get();
    public static string NickRules => Get();
    public static string CheckingProfile => Get();
    public static string Registering => Get();
    public static string FieldPromo => Get();
    public static string PromoPlaceholder => Get();
    public static string PromoHint => Get();
    public static string PromoChecking => Get();
    public static string PromoRejected => Get();
    public static string PromoAccepted => Get();
    public static string PromoAcceptedBy => Get();
    public static string SteamNeeded => Get();
    public static string SteamNotRunning => Get();
    public static string SteamElevated => Get();
    public static string SteamOutdated => Get();
    public static string SteamApiMissing => Get();
    public static string SteamInitFailed => Get();
    public static string SteamNoDayZ => Get();
    public static string NickRejectedRules => Get();
    public static string NickRejectedPlain => Get();
    public static string SkinRejected => Get();
    public static string SiteRefusedKey => Get();
    public static string SiteTooMany => Get();
    public static string SiteRefusedSteam => Get();
    public static string SiteUnreachable => Get();
    public static string SkinCaption => Get();
    public static string SkinsMale => Get();
    public static string SkinsFemale => Get();
    public static string SkinsLoading => Get();
    public static string SkinsUnavailable => Get();
    public static string Retry => Get();
    public static string SkinNone => Get();
    public static string NickChange => Get();
    public static string NickSave => Get();
    public static string NickSaving => Get();
    public static string NickCancel => Get();
    public static string NickChecking => Get();
    public static string NickConfirmInBrowser => Get();
    public static string NickWrongSteam => Get();
    public static string NickSaved => Get();
    public static string NickAuthExpired => Get();
    public static string NickAuthFailed => Get();
    public static string NickBrowserFailed => Get();
    public static string ChangedOnSite => Get();
    public static string FieldSkin => Get();
    public static string StatusProfile => Get();
    public static string RegisterBeforePlay => Get();
    public static string NickUnavailable => Get();
    public static string DiscordButtonSite => Get();
    public static string DiscordButtonDownload => Get();
}
