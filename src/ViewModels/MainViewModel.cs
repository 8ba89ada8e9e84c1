/*
 * Runs the launcher's single window. A view enum picks the visible screen: Steam check,
 * registration, game path, main, settings, news or the loading card. Every switch goes through
 * Show, which raises the Is* flags and starts or stops the timers tied to screens. The constructor
 * wires commands and timers, then starts InitializeAsync, which loads servers, the launcher
 * update, the account and news. PlayAsync resolves ids, paths, Steam, nickname and the server's
 * mod list, fills each mod from Workshop or CDN, then writes server and video settings and waits
 * for the game window. Deleting mods and resetting the profile need two clicks; busy flags disable
 * their commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using StalkerLauncher.Localization;
using StalkerLauncher.Models;
using StalkerLauncher.Mvvm;
using StalkerLauncher.Services;

namespace StalkerLauncher.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // Все тумблеры и пути переехали на страницу «Параметры» — отдельная модель,
    // чтобы MainViewModel не тащил целое окно настроек внутрь себя.
    public SettingsViewModel Settings { get; }

    // Главное окно сворачиваем в трей, когда игра поехала.
    public event Action? MinimizeRequested;

    /// <summary>
    /// Services handed in by the constructor and kept for the view model's lifetime; as readonly
    /// fields none of them can be replaced after construction.
    /// </summary>
    private readonly SettingsStore _store;
    private readonly ApiClient _api;
    private readonly ISteamService _steam;
    private readonly GameLauncher _launcher;
    private readonly SteamPathResolver _paths;
    private readonly UpdateService _updates;
    private readonly ServerQueryService _serverQuery;
    private readonly DiscordService _discord;
    private readonly CdnModService _cdn;
    private readonly AccountLinkService _link;
    private readonly ProfileService _profile;
    private readonly SkinImageLoader _skinImages;
    private readonly LocalModFiles _localFiles;
    private readonly MirrorService _mirrors;

    // Наша сборка. Номер приходит с CDN, тут — запасной. Старая сборка стоит
    // на Steam Workshop, поэтому прежние номера тоже считаются нашими.
    private ulong _ourId = 3827154403;
    /// <summary>
    /// Every Workshop id treated as our build. IsOurModAsync, ModsFromSiteAsync and
    /// ResolveModsAsync match against it, and ResolveOurWorkshopIdAsync rebuilds it before each
    /// launch from the current id plus the earlier ones.
    /// </summary>
    private readonly HashSet<ulong> _ourIds = [3827154403];

    /// <summary>
    /// isFirstRun picks the opening screen. With Steam already up, the registration screen opens in
    /// a "checking profile" busy state. Otherwise the Steam onboarding screen opens and polls every
    /// three seconds. On later runs _view keeps its default and nothing is started here.
    /// </summary>
    public MainViewModel(SettingsStore store, ApiClient api, ISteamService steam, GameLauncher launcher, SteamPathResolver paths, UpdateService updates, ServerQueryService serverQuery, DiscordService discord, CdnModService cdn, AccountLinkService link, ProfileService profile, SkinImageLoader skinImages, LocalModFiles localFiles, MirrorService mirrors, bool isFirstRun)
    {
        _store = store;
        _api = api;
        _steam = steam;
        _launcher = launcher;
        _paths = paths;
        _updates = updates;
        _serverQuery = serverQuery;
        _discord = discord;
        _cdn = cdn;
        _link = link;
        _profile = profile;
        _skinImages = skinImages;
        _localFiles = localFiles;
        _mirrors = mirrors;
        if (isFirstRun)
        {
            // Assigns the field instead of calling Show, so no change notifications fire and the
            // polling timer has to be started by hand; _steamTimer already exists because field
            // initializers run before the constructor body.
            _view = steam.IsReady ? AppView.Register : AppView.OnboardSteam;
            // The busy state disables CheckSteamCommand and RegisterCommand until the
            // CheckProfileAsync started by InitializeAsync clears it.
            if (_view == AppView.Register) SetProfileBusy(L.CheckingProfile);
            else _steamTimer.Start();
        }
        // Created before the Settings.PropertyChanged subscription further down, which needs the
        // instance.
        Settings = new(store);

        // Play is enabled only off the loading card, once the first server load has finished and a
        // server is selected; setters below raise CommandManager.InvalidateRequerySuggested so
        // this is evaluated again.
        PlayCommand = new AsyncRelayCommand(PlayAsync, () => !IsLoading && !IsServersLoading && SelectedServer is not null);
        OpenSettingsCommand = new RelayCommand(OpenSettings);
        OpenNewsCommand = new RelayCommand(() => Show(AppView.News));
        // Main and Back share GoBackToMain, so both honour the return target stored by ShowCard or
        // RunUpdateAsync.
        OpenMainCommand = new RelayCommand(GoBackToMain);
        BackCommand = new RelayCommand(GoBackToMain);
        OpenSiteCommand = new RelayCommand(() => OpenUrl("https://community.example/"));
        OpenDiscordCommand = new RelayCommand(() => OpenUrl("https://chat.example/invite"));
        // Continue is enabled only while the saved game path names an existing folder.
        ContinuePathCommand = new RelayCommand(ContinueFromPath, CanContinueFromPath);
        CheckSteamCommand = new AsyncRelayCommand(CheckSteamAsync, () => !IsProfileBusy);
        RegisterCommand = new AsyncRelayCommand(RegisterAsync, CanRegister);
        ShowMaleCommand = new RelayCommand(() => ShowFemale = false);
        ShowFemaleCommand = new RelayCommand(() => ShowFemale = true);
        RetrySkinsCommand = new AsyncRelayCommand(EnsureSkinsAsync);
        // Clearing mods needs a finished measurement showing a non-zero size; see CanClearMods.
        ClearModsCommand = new AsyncRelayCommand(ClearModsAsync, CanClearMods);
        OpenModsFolderCommand = new RelayCommand(OpenModsFolder);
        // When the six-second confirm window runs out, a pending mod deletion is cancelled and its
        // hint removed.
        _confirmTimer.Tick += (_, _) => EndClearConfirm();
        // Profile reset is blocked while a reset runs or while the loading card is up, which
        // covers a launch or an update in progress.
        ResetProfileCommand = new AsyncRelayCommand(ResetProfileAsync, () => !_resettingProfile && !IsLoading);
        EditNickCommand = new RelayCommand(StartNickEdit, () => !_nickBusy);
        SaveNickCommand = new AsyncRelayCommand(SaveNickAsync, CanSaveNick);
        CancelNickCommand = new RelayCommand(CancelNickEdit);
        _profileConfirmTimer.Tick += (_, _) => EndProfileConfirm();
        // Any settings change re-evaluates every command, because predicates such as
        // CanContinueFromPath and CanSaveNick read stored settings.
        Settings.PropertyChanged += (_, _) => CommandManager.InvalidateRequerySuggested();
        // Retries the Steam check every three seconds while the onboarding screen shows.
        // CheckSteamAsync's own guards end overlapping ticks early, since it leaves that screen
        // before its first await.
        _steamTimer.Tick += async (_, _) => await CheckSteamAsync();

        _welcome = BuildWelcome();
        // Seeds the clock so the header is not empty during the ten seconds before the timer's
        // first tick.
        _clock = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
        _clockTimer.Tick += (_, _) => ClockText = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
        _clockTimer.Start();
        _tipTimer.Tick += (_, _) => NextTip();

        // Startup continues without being awaited, and the constructor returns at once.
        _ = InitializeAsync();
    }

    /// <summary>
    /// DispatcherTimer ticks on the dispatcher thread it was created on, so the tick handlers set
    /// bound properties directly.
    /// </summary>
    private readonly DispatcherTimer _clockTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly DispatcherTimer _tipTimer = new() { Interval = TimeSpan.FromSeconds(12) };
    private readonly DispatcherTimer _steamTimer = new() { Interval = TimeSpan.FromSeconds(3) };

    // --- Команды ---
    public AsyncRelayCommand PlayCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand OpenNewsCommand { get; }
    public RelayCommand OpenMainCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand OpenSiteCommand { get; }
    public RelayCommand OpenDiscordCommand { get; }
    public RelayCommand ContinuePathCommand { get; }
    public AsyncRelayCommand CheckSteamCommand { get; }
    public AsyncRelayCommand RegisterCommand { get; }
    public RelayCommand ShowMaleCommand { get; }
    public RelayCommand ShowFemaleCommand { get; }
    public AsyncRelayCommand RetrySkinsCommand { get; }
    public AsyncRelayCommand ClearModsCommand { get; }
    public RelayCommand OpenModsFolderCommand { get; }
    public AsyncRelayCommand ResetProfileCommand { get; }
    public RelayCommand EditNickCommand { get; }
    public AsyncRelayCommand SaveNickCommand { get; }
    public RelayCommand CancelNickCommand { get; }

    // --- Экраны ---
    private AppView _view;
    public bool IsMain => _view == AppView.Main;
    public bool IsSettings => _view == AppView.Settings;
    public bool IsLoading => _view == AppView.Loading;
    public bool IsOnboardSteam => _view == AppView.OnboardSteam;
    public bool IsRegister => _view == AppView.Register;
    public bool IsOnboardPath => _view == AppView.OnboardPath;
    public bool IsNews => _view == AppView.News;
    /// <summary>
    /// These composite flags are derived from _view, so Show must notify them as well; a new view
    /// needs a getter here and an entry in Show's notification list.
    /// </summary>
    public bool IsOnboarding => IsOnboardSteam || IsRegister || IsOnboardPath;
    public bool IsPage => IsSettings || IsOnboarding || IsNews;

    /// <summary>
    /// Every screen change goes through here. It swaps _view, notifies each dependent flag and ties
    /// three side effects to the new view. Steam polling runs only on the Steam onboarding screen,
    /// and news is marked read when News opens. Tips rotate only on the loading card. Assigning
    /// _view anywhere else skips all of this.
    /// </summary>
    private void Show(AppView view)
    {
        _view = view;
        OnPropertyChanged(nameof(IsMain));
        OnPropertyChanged(nameof(IsSettings));
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(IsOnboardSteam));
        OnPropertyChanged(nameof(IsRegister));
        OnPropertyChanged(nameof(IsOnboardPath));
        OnPropertyChanged(nameof(IsOnboarding));
        OnPropertyChanged(nameof(IsNews));
        OnPropertyChanged(nameof(IsPage));
        if (view == AppView.OnboardSteam) _steamTimer.Start(); else _steamTimer.Stop();
        if (view == AppView.News) MarkNewsSeen();
        // NextTip runs at once so the card never shows an empty tip before the first 12-second
        // tick.
        if (view == AppView.Loading) { NextTip(); _tipTimer.Start(); } else _tipTimer.Stop();
    }

    // --- Тихие строки главного экрана ---
    public string ClockText { get => _clock; private set => SetProperty(ref _clock, value); }
    private string _clock;

    public string TipText { get => _tipText; private set => SetProperty(ref _tipText, value); }
    private string _tipText = string.Empty;
    public string TipCaption { get => _tipCaption; private set => SetProperty(ref _tipCaption, value); }
    private string _tipCaption = string.Empty;
    /// <summary>
    /// Tips is read once per process, so this never changes at runtime.
    /// </summary>
    public bool HasTips => Tips.Length > 0;
    public string VersionText => L.F(L.LauncherVersion, AppConfig.LauncherVersion);

    private int _tip = -1;
    private void NextTip()
    {
        if (Tips.Length == 0) return;
        // The first call starts at a random tip, and later calls step forward and wrap: with 5
        // tips and a random start of 3, calls show 3, 4, 0, 1. The caption is one-based, so index
        // 4 reads as 5 of 5.
        _tip = _tip < 0 ? Random.Shared.Next(Tips.Length) : (_tip + 1) % Tips.Length;
        TipText = Tips[_tip];
        TipCaption = L.F(L.TipCaption, _tip + 1, Tips.Length);
    }

    /// <summary>
    /// Reads the embedded resource with one tip per line. Splitting on '\n' and then trimming also
    /// strips the '\r' of CRLF endings, and blank lines are dropped. A missing resource or a read
    /// error gives an empty array, which makes HasTips false and NextTip a no-op.
    /// </summary>
    private static string[] LoadTips()
    {
        try
        {
            using var stream = typeof(MainViewModel).Assembly.GetManifestResourceStream("StalkerLauncher.Assets.tips.txt");
            if (stream is null) return [];
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            return reader.ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }
        catch (IOException) { return []; }
    }

    // Всё: «Отмена», ошибка загрузки, «Параметры» (кнопка «Назад»).
    private void GoBackToMain()
    {
        ShowNick();
        // Returns the card to its non-error state and default caption, so the next card starts
        // clean.
        IsError = false;
        ErrorCaption = L.LoadingFailed;
        // Reading the stored target also clears it, so a later back press does not return there
        // again.
        var back = _cardReturn.GetValueOrDefault();
        _cardReturn = null;
        // A stored Loading is turned into Main, so Back never lands on the card itself.
        Show(back == AppView.Loading ? AppView.Main : back);
    }

    // --- Первый запуск: Steam → регистрация → путь к игре ---
    public bool IsProfileBusy { get => _isProfileBusy; private set { if (SetProperty(ref _isProfileBusy, value)) CommandManager.InvalidateRequerySuggested(); } }
    private bool _isProfileBusy;

    public string ProfileBusyText { get => _profileBusyText; private set => SetProperty(ref _profileBusyText, value); }
    private string _profileBusyText = string.Empty;

    private void SetProfileBusy(string text)
    {
        ProfileBusyText = text;
        IsProfileBusy = true;
    }

    private void ClearProfileBusy()
    {
        IsProfileBusy = false;
        ProfileBusyText = string.Empty;
    }

    /// <summary>
    /// Empty once Steam is ready, so stale problem text disappears as soon as initialisation
    /// succeeds.
    /// </summary>
    public string SteamProblem => _steam.IsReady ? string.Empty : _steam.Problem ?? string.Empty;
    public bool HasSteamProblem => SteamProblem.Length > 0;

    // Проверяет, открыт ли Steam, и только тогда двигает дальше.
    private async Task CheckSteamAsync()
    {
        // Пока идёт проверка профиля, второй раз не начинаем.
        if (IsProfileBusy || !IsOnboardSteam) return;

        // Initialize is attempted only while Steam is not ready yet. The problem text is re-raised
        // either way, so the onboarding screen shows the latest reason.
        var ready = _steam.IsReady || _steam.Initialize();
        OnPropertyChanged(nameof(SteamProblem));
        OnPropertyChanged(nameof(HasSteamProblem));
        if (!ready) return;

        // Once Steam is ready, the account link is attempted before the profile lookup.
        _link.TryLink();

        // Switching to Register before the await makes overlapping timer ticks stop at the
        // IsOnboardSteam guard. It also leaves registration as the screen where a site failure is
        // reported.
        Show(AppView.Register);
        await CheckProfileAsync();
    }

    /// <summary>
    /// Аккаунт зарегистрирован — показываем его ник. Нет — открываем регистрацию.
    /// Сбой сайта показываем только в окне регистрации.
    /// </summary>
    private async Task CheckProfileAsync()
    {
        // Without Steam there is no account to check, so nothing changes. The code relies on
        // reply.Profile being set whenever reply.Ok is true.
        if (!_steam.IsReady) return;
        SetProfileBusy(L.CheckingProfile);
        var reply = await _profile.RefreshAsync();
        // The busy state is cleared before any screen change, so the form that may open next
        // starts enabled.
        ClearProfileBusy();

        if (reply.Ok && !reply.Profile!.IsRegistered)
        {
            OpenRegister(null);
            return;
        }
        if (reply.Ok)
        {
            ShowNick();
            if (IsRegister) LeaveRegistration();
            return;
        }
        // В окне регистрации сбой показываем сразу;
        // на остальных экранах тихо, как и проверку при запуске.
        if (IsRegister) RegisterError = ProfileService.MessageFor(reply);
    }

    /// <summary>
    /// The nickname is prefilled from settings only while the field is blank, so typed text
    /// survives reopening. The note explains why registration opened; PlayAsync passes one, and
    /// null clears it.
    /// </summary>
    private void OpenRegister(string? note)
    {
        if (string.IsNullOrWhiteSpace(RegisterNick) && !string.IsNullOrWhiteSpace(_store.Settings.Nick))
            RegisterNick = _store.Settings.Nick.Trim();
        RegisterNote = note ?? string.Empty;
        RegisterError = string.Empty;
        // Поле промокода зависит от профиля, а он мог смениться.
        OnPropertyChanged(nameof(ShowPromoField));
        Show(AppView.Register);
        // Faces load in the background; until then the picker shows the loading or failure state
        // from EnsureSkinsAsync.
        _ = EnsureSkinsAsync();
    }

    /// <summary>
    /// После регистрации — на главный экран, а если путь к игре
    /// ещё не годится — на его выбор.
    /// </summary>
    private void LeaveRegistration()
    {
        ShowNick();
        // The same path check as the Continue button decides between the main screen and the
        // game-path screen.
        Show(IsGamePathValid(_store.Settings.GamePath) ? AppView.Main : AppView.OnboardPath);
    }

    // ---- Регистрация ----
    public string RegisterNick
    {
        get => _registerNick;
        set
        {
            // Any edit clears the server's error and re-evaluates the nick flag and the Register
            // button.
            if (!SetProperty(ref _registerNick, value)) return;
            RegisterError = string.Empty;
            OnPropertyChanged(nameof(IsNickWrong));
            CommandManager.InvalidateRequerySuggested();
        }
    }
    private string _registerNick = string.Empty;

    /// <summary>
    /// An empty field is not flagged, so a fresh form shows no error, while CanRegister still gates
    /// registration through NickProblem.
    /// </summary>
    public bool IsNickWrong => RegisterNick.Length > 0 && ProfileService.NickProblem(RegisterNick) is not null;

    public string RegisterError
    {
        get => _registerError;
        private set { if (SetProperty(ref _registerError, value)) OnPropertyChanged(nameof(HasRegisterError)); }
    }
    private string _registerError = string.Empty;
    public bool HasRegisterError => RegisterError.Length > 0;

    /// <summary>Почему открыта регистрация: например, «играть не дадим, пока нет аккаунта».</summary>
    public string RegisterNote
    {
        get => _registerNote;
        private set { if (SetProperty(ref _registerNote, value)) OnPropertyChanged(nameof(HasRegisterNote)); }
    }
    private string _registerNote = string.Empty;
    public bool HasRegisterNote => RegisterNote.Length > 0;

    // ---- Промокод ----
    /// <summary>Уходит на сервер при регистрации; в форме — пока его можно ввести.</summary>
    public string RegisterPromo
    {
        get => _registerPromo;
        set
        {
            // Every edit drops the previous check result and cancels the pending delayed check. It
            // then starts a new check for the trimmed text; an all-blank field starts none.
            if (!SetProperty(ref _registerPromo, value)) return;
            RegisterError = string.Empty;
            SetPromoCheck(null, string.Empty);
            _promoCheckCts?.Cancel();
            _promoCheckCts = null;
            var code = value.Trim();
            if (code.Length > 0) _ = CheckPromoLaterAsync(code);
        }
    }
    private string _registerPromo = string.Empty;
    private CancellationTokenSource? _promoCheckCts;
    private PromoResult? _promoCheck;
    /// <summary>
    /// Records which trimmed code _promoCheck answers, so a result for an older text is never shown
    /// as current.
    /// </summary>
    private string _promoCheckedCode = string.Empty;

    /// <summary>
    /// «Есть промокод?» — пока профиля нет или сервер не запретил ввод.
    /// </summary>
    public bool ShowPromoField => _profile.Current is not { } p || p.PromoCanEnter is not false;
    /// <summary>
    /// A hidden field contributes nothing, so a code typed before it was hidden is neither judged
    /// nor sent.
    /// </summary>
    private string PromoToSend => ShowPromoField ? RegisterPromo.Trim() : string.Empty;

    public string PromoCheckText { get => _promoCheckText; private set => SetProperty(ref _promoCheckText, value); }
    private string _promoCheckText = string.Empty;
    public bool HasPromoCheck => PromoCheckText.Length > 0;
    /// <summary>
    /// Each flag holds only while the stored result belongs to the code now in the field, and an
    /// empty code is neither wrong nor good.
    /// </summary>
    public bool IsPromoWrong => _promoCheck is { Ok: false } && _promoCheckedCode == PromoToSend && PromoToSend.Length > 0;
    public bool IsPromoGood => _promoCheck is { Ok: true } && _promoCheckedCode == PromoToSend && PromoToSend.Length > 0;

    private void SetPromoCheck(PromoResult? result, string code)
    {
        _promoCheck = result;
        _promoCheckedCode = code;
        // The text is built from the result alone; the two flags are raised separately because
        // they also depend on the code.
        PromoCheckText = result is null ? string.Empty : PromoText(result);
        OnPropertyChanged(nameof(HasPromoCheck));
        OnPropertyChanged(nameof(IsPromoWrong));
        OnPropertyChanged(nameof(IsPromoGood));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// A rejection uses the server's reason or a generic text. An acceptance prefers the server's
    /// message, then a text formatted with the code and owner when an owner is named, else a plain
    /// acceptance.
    /// </summary>
    private static string PromoText(PromoResult r)
    {
        if (!r.Ok) return r.Reason ?? L.PromoRejected;
        if (!string.IsNullOrEmpty(r.Message)) return r.Message;
        return string.IsNullOrEmpty(r.Owner) ? L.PromoAccepted : string.Format(L.PromoAcceptedBy, r.Code ?? string.Empty, r.Owner);
    }

    /// <summary>
    /// Waits 700 ms before asking, and the next keystroke cancels the wait through _promoCheckCts.
    /// Typing "A" then "AB" quickly cancels the check for "A", so only "AB" reaches the server. A
    /// null result leaves the field unjudged.
    /// </summary>
    private async Task CheckPromoLaterAsync(string code)
    {
        // Не долбим сервер на каждую букву.
        var cts = new CancellationTokenSource();
        _promoCheckCts = cts;
        try
        {
            await Task.Delay(700, cts.Token);
            var result = await _profile.CheckPromoAsync(code, cts.Token);
            // Also catches a cancel that came after CheckPromoAsync returned without throwing.
            if (cts.IsCancellationRequested || result is null) return;
            // Пока ждали ответ, могли перепечатать или стереть.
            if (code != RegisterPromo.Trim()) return;
            SetPromoCheck(result, code);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Итог промокода, принятого при регистрации: после неё форма закрывается,
    /// поэтому показываем его отдельно.
    /// </summary>
    public string PromoNotice { get => _promoNotice; private set { if (SetProperty(ref _promoNotice, value)) OnPropertyChanged(nameof(HasPromoNotice)); } }
    private string _promoNotice = string.Empty;
    public bool HasPromoNotice => PromoNotice.Length > 0;
    public bool PromoNoticeOk { get => _promoNoticeOk; private set => SetProperty(ref _promoNoticeOk, value); }
    private bool _promoNoticeOk;

    /// <summary>
    /// Registration needs no running profile request, a chosen face, a valid nick, and a promo code
    /// not already known to be rejected. A code not yet checked does not block here, because
    /// RegisterAsync checks it first.
    /// </summary>
    private bool CanRegister() => !IsProfileBusy && SelectedSkin is not null
        && ProfileService.NickProblem(RegisterNick) is null && !IsPromoWrong;

    private async Task RegisterAsync()
    {
        if (!CanRegister()) return;
        // Registering needs Steam, so a failed Initialize shows its problem text on the form.
        if (!_steam.IsReady && !_steam.Initialize())
        {
            RegisterError = _steam.Problem ?? L.SteamNeeded;
            return;
        }
        var promo = PromoToSend;
        // Код ещё не проверен (ответ на последнюю букву не пришёл) — проверяем сначала.
        if (promo.Length > 0 && _promoCheckedCode != promo)
        {
            // The delayed check is cancelled so only this check reports on the code.
            _promoCheckCts?.Cancel();
            SetProfileBusy(L.PromoChecking);
            var pre = await _profile.CheckPromoAsync(promo, CancellationToken.None);
            ClearProfileBusy();
            // Пока ходили в сеть, поле могли изменить.
            if (pre is not null && promo == PromoToSend) SetPromoCheck(pre, promo);
            // A rejected code stops here, and its reason is already shown by the promo check text.
            // If the check returned null or the field changed meanwhile, IsPromoWrong stays false
            // and registration goes on.
            if (IsPromoWrong) return;
        }
        SetProfileBusy(L.Registering);
        // Sends the promo captured before the awaits, so edits made during the check do not change
        // what is registered.
        var reply = await _profile.RegisterAsync(RegisterNick, SelectedSkin!.Id, promo);
        ClearProfileBusy();
        // Success needs both Ok and IsRegistered; an Ok reply that still reports an unregistered
        // profile is shown as the site-unreachable text.
        if (reply.Ok && reply.Profile!.IsRegistered)
        {
            RegisterNote = string.Empty;
            // The promo outcome moves to PromoNotice because LeaveRegistration hides the form;
            // PlayAsync clears the notice on the next launch.
            if (promo.Length > 0 && reply.Profile.PromoResult is { } pr)
            {
                PromoNoticeOk = pr.Ok;
                PromoNotice = PromoText(pr);
            }
            LeaveRegistration();
            return;
        }
        RegisterError = reply.Ok ? L.SiteUnreachable : ProfileService.MessageFor(reply);
    }

    // ---- Выбор лица ----
    public bool ShowFemale
    {
        get => _showFemale;
        set
        {
            if (!SetProperty(ref _showFemale, value)) return;
            OnPropertyChanged(nameof(ShowMale));
            // Switching gender rebuilds the visible list but never changes the chosen face.
            FillVisibleSkins();
        }
    }
    private bool _showFemale;
    public bool ShowMale => !_showFemale;

    /// <summary>
    /// An empty list means the skins are not loaded yet; EnsureSkinsAsync uses that to decide
    /// whether to fetch.
    /// </summary>
    private List<SkinOption> _allSkins = [];
    public ObservableCollection<SkinOption> VisibleSkins { get; } = [];

    public SkinOption? SelectedSkin
    {
        get => _selectedSkin;
        set
        {
            // Null не принимаем: список очищается при переключении, а выбор должен остаться.
            if (value is null || !SetProperty(ref _selectedSkin, value)) return;
            OnPropertyChanged(nameof(SelectedSkinName));
            OnPropertyChanged(nameof(HasSelectedSkin));
            CommandManager.InvalidateRequerySuggested();
        }
    }
    private SkinOption? _selectedSkin;
    public string SelectedSkinName => SelectedSkin?.Name ?? string.Empty;
    public bool HasSelectedSkin => SelectedSkin is not null;

    public string SkinsState { get => _skinsState; private set { if (SetProperty(ref _skinsState, value)) OnPropertyChanged(nameof(HasSkinsState)); } }
    private string _skinsState = string.Empty;
    public bool HasSkinsState => SkinsState.Length > 0;

    public bool SkinsFailed { get => _skinsFailed; private set => SetProperty(ref _skinsFailed, value); }
    private bool _skinsFailed;

    /// <summary>
    /// Looks up the saved skin id in the loaded list, so it stays null until EnsureSkinsAsync has
    /// loaded skins. CurrentSkinName then falls back to the raw saved id, or to the "none" text
    /// when no id is saved.
    /// </summary>
    public SkinOption? CurrentSkin => _allSkins.FirstOrDefault(s => s.Id == _store.Settings.Skin);
    public string CurrentSkinName => CurrentSkin?.Name ?? (string.IsNullOrEmpty(_store.Settings.Skin) ? L.SkinNone : _store.Settings.Skin);

    /// <summary>
    /// The skin list is fetched only once; later calls only restart image loading for it. A null or
    /// empty reply sets the failure state, and RetrySkinsCommand can try again.
    /// </summary>
    private async Task EnsureSkinsAsync()
    {
        if (_allSkins.Count > 0)
        {
            _ = _skinImages.LoadAsync(_allSkins);
            return;
        }
        SkinsFailed = false;
        SkinsState = L.SkinsLoading;
        var skins = await _api.GetSkinsAsync();
        if (skins is not { Count: > 0 })
        {
            SkinsState = L.SkinsUnavailable;
            SkinsFailed = true;
            return;
        }
        SkinsState = string.Empty;
        _allSkins = skins.Select(s => new SkinOption(s)).ToList();

        var mine = _allSkins.FirstOrDefault(s => s.Id == _store.Settings.Skin);
        // Выделенное лицо в списке и подпись над ним — одно и то же.
        if (mine is not null)
        {
            _selectedSkin = mine;   // поле, не свойство: список ещё не заполнен
            OnPropertyChanged(nameof(SelectedSkin));
            OnPropertyChanged(nameof(SelectedSkinName));
            OnPropertyChanged(nameof(HasSelectedSkin));
        }

        // The picker opens on the gender of the saved face, or male when none matches. The backing
        // field is set directly so the setter does not run FillVisibleSkins twice.
        _showFemale = mine?.IsFemale ?? false;
        OnPropertyChanged(nameof(ShowFemale));
        OnPropertyChanged(nameof(ShowMale));
        FillVisibleSkins();

        OnPropertyChanged(nameof(CurrentSkin));
        OnPropertyChanged(nameof(CurrentSkinName));
        CommandManager.InvalidateRequerySuggested();
        // Pictures load after the list is shown, so the names appear before their images.
        await _skinImages.LoadAsync(_allSkins);
    }

    /// <summary>
    /// Rebuilds the visible half from the full list. A chosen face of the other gender stays
    /// selected while hidden, so Register stays enabled after switching tabs.
    /// </summary>
    private void FillVisibleSkins()
    {
        VisibleSkins.Clear();
        foreach (var s in _allSkins.Where(s => s.IsFemale == _showFemale))
            VisibleSkins.Add(s);
        // Список пересобран — пусть выделение найдёт своё лицо заново.
        OnPropertyChanged(nameof(SelectedSkin));
    }

    /// <summary>Открывает параметры: сбрасывает прошлые подтверждения и сообщения,
    /// перечитывает настройки видео, лица и размер папки модов.</summary>
    private void OpenSettings()
    {
        // Both two-click confirmations and their messages are reset, so a delete half-confirmed on
        // an earlier visit cannot be finished with one click.
        EndClearConfirm();
        SetLocalModsMessage(string.Empty, false);
        EndProfileConfirm();
        SetProfileMessage(string.Empty, false);
        // Недописанная правка ника закрывается, если сейчас не ждём ответа.
        if (!_nickBusy) { IsNickEditing = false; SetNickMessage(string.Empty, false); }
        OnPropertyChanged(nameof(LocalModsLabel));
        Settings.ReloadVideo();
        Show(AppView.Settings);
        _ = EnsureSkinsAsync();
        _ = MeasureLocalModsAsync();
    }

    // ---- Никнейм на виду + его смена ----
    public bool IsNickEditing
    {
        get => _isNickEditing;
        private set { if (SetProperty(ref _isNickEditing, value)) { OnPropertyChanged(nameof(IsNickViewing)); CommandManager.InvalidateRequerySuggested(); } }
    }
    private bool _isNickEditing;
    public bool IsNickViewing => !IsNickEditing;
    /// <summary>Смена ника сейчас не идёт.</summary>
    public bool IsNickIdle => !_nickBusy;
    private bool _nickBusy;
    private CancellationTokenSource? _nickCts;

    public string NickDraft
    {
        get => _nickDraft;
        set
        {
            // Invalid text shows the nick rules as an error once the draft is not empty. While a
            // save runs, edits leave the message alone, so the progress text stays.
            if (!SetProperty(ref _nickDraft, value ?? string.Empty) || _nickBusy) return;
            var bad = _nickDraft.Length > 0 && ProfileService.NickProblem(_nickDraft) is not null;
            SetNickMessage(bad ? L.NickRules : string.Empty, bad);
        }
    }
    private string _nickDraft = string.Empty;
    public string SaveNickText => _nickBusy ? L.NickSaving : L.NickSave;

    public string NickMessage { get => _nickMessage; private set => SetProperty(ref _nickMessage, value); }
    public bool HasNickMessage => NickMessage.Length > 0;
    public bool IsNickMessageBad { get => _isNickMessageBad; private set => SetProperty(ref _isNickMessageBad, value); }

    private void SetNickMessage(string text, bool bad)
    {
        IsNickMessageBad = bad;
        NickMessage = text;
        OnPropertyChanged(nameof(HasNickMessage));
    }
    private void SetNickBusy(bool busy)
    {
        // Without this order CanSaveNick would still see the old flag when the commands are
        // re-queried.
        _nickBusy = busy;                       // до уведомлений — чтобы SaveNickCommand увидел
        OnPropertyChanged(nameof(IsNickIdle));
        OnPropertyChanged(nameof(SaveNickText));
        CommandManager.InvalidateRequerySuggested();
    }

    private string _nickMessage = string.Empty;
    private bool _isNickMessageBad;
    /// <summary>
    /// Stays null until the first measurement finishes; the button text and CanClearMods treat null
    /// as an unknown size.
    /// </summary>
    private long? _localBytes;
    private bool _measuring;
    private bool _clearing;
    private bool _confirming;
    private bool _isLocalModsMessageBad;
    /// <summary>
    /// Profile reset flags: busy while the reset runs, and confirming between the first and the
    /// second click.
    /// </summary>
    private bool _resettingProfile;
    private bool _confirmingProfile;

    /// <summary>
    /// Sets the backing field directly so opening the editor skips validation and shows no error
    /// for the current nick.
    /// </summary>
    private void StartNickEdit()
    {
        _nickDraft = Settings.Nick;
        OnPropertyChanged(nameof(NickDraft));
        SetNickMessage(string.Empty, false);
        IsNickEditing = true;
    }

    /// <summary>
    /// Save needs no save running, a valid draft, and a draft that differs from the saved nick
    /// after trimming. The comparison is ordinal, so "Nick" to "nick" counts as a change.
    /// </summary>
    private bool CanSaveNick() => !_nickBusy && ProfileService.NickProblem(NickDraft) is null
        && !string.Equals(NickDraft.Trim(), Settings.Nick.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// ChangeNickAsync reports through two callbacks, and each replaces the status message. One
    /// receives a code for the NickConfirmInBrowser text; the other flags the wrong-Steam text as
    /// an error. On success the editor closes and the nick is refreshed. In every non-cancelled
    /// case the reply's message is shown last.
    /// </summary>
    private async Task SaveNickAsync()
    {
        if (!CanSaveNick()) return;
        SetNickBusy(true);
        _nickCts = new();
        SetNickMessage(L.NickChecking, false);
        try
        {
            var reply = await _profile.ChangeNickAsync(NickDraft,
                code => SetNickMessage(L.F(L.NickConfirmInBrowser, code), false),
                () => SetNickMessage(L.NickWrongSteam, true),
                _nickCts.Token);
            if (reply.Ok) { IsNickEditing = false; ShowNick(); }
            SetNickMessage(reply.Message!, !reply.Ok);
        }
        catch (OperationCanceledException) { SetNickMessage(string.Empty, false); }
        finally { _nickCts.Dispose(); _nickCts = null; SetNickBusy(false); }
    }

    // Пока ждём ответа — отменяем запрос; иначе просто закрываем правку.
    private void CancelNickEdit()
    {
        // While a save runs, Cancel only aborts the request; the finally block in SaveNickAsync
        // then clears the busy state.
        if (_nickBusy) _nickCts?.Cancel();
        else { IsNickEditing = false; SetNickMessage(string.Empty, false); }
    }

    // --- Локальная папка модов: диск + удаление по кнопке ---
    /// <summary>«Папка модов» / «на диске E:».</summary>
    public string LocalModsLabel => _localFiles.Drive is { } d
        ? L.F(L.FieldLocalModsOn, d) : L.FieldLocalMods;

    /// <summary>
    /// Deleting takes priority over measuring, and an unknown size also shows the measuring
    /// wording. Only a measured size shows gigabytes, in the normal or the confirm wording.
    /// </summary>
    public string LocalModsButtonText =>
        _clearing ? L.ClearModsDeleting
        : _measuring || _localBytes is null ? L.ClearModsMeasuring
        : L.F(_confirming ? L.ClearModsConfirm : L.ClearMods, Gigabytes(_localBytes.Value));

    // --- Сброс профиля игры на этом ПК: удаление по кнопке с подтверждением ---
    public string ProfileResetButtonText => _resettingProfile ? L.ProfileResetBusy
        : _confirmingProfile ? L.ProfileResetConfirm : L.ProfileReset;

    public string LocalModsMessage { get => _localModsMessage; private set => SetProperty(ref _localModsMessage, value); }
    public bool HasLocalModsMessage => LocalModsMessage.Length > 0;
    public bool IsLocalModsMessageBad { get => _isLocalModsMessageBad; private set => SetProperty(ref _isLocalModsMessageBad, value); }

    private string _localModsMessage = string.Empty;

    private string _profileMessage = string.Empty;
    private bool _isProfileMessageBad;

    public string ProfileMessage { get => _profileMessage; private set => SetProperty(ref _profileMessage, value); }
    public bool HasProfileMessage => ProfileMessage.Length > 0;
    public bool IsProfileMessageBad { get => _isProfileMessageBad; private set => SetProperty(ref _isProfileMessageBad, value); }

    private void SetLocalModsMessage(string text, bool bad)
    {
        IsLocalModsMessageBad = bad;
        LocalModsMessage = text;
        OnPropertyChanged(nameof(HasLocalModsMessage));
    }

    private void SetProfileMessage(string text, bool bad)
    {
        IsProfileMessageBad = bad;
        ProfileMessage = text;
        OnPropertyChanged(nameof(HasProfileMessage));
    }

    private void RefreshLocalModsButton()
    {
        OnPropertyChanged(nameof(LocalModsButtonText));
        CommandManager.InvalidateRequerySuggested();
    }

    private void RefreshProfileButton()
    {
        OnPropertyChanged(nameof(ProfileResetButtonText));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Both two-click confirmations share one six-second window; the second click has to come
    /// before the timer calls EndClearConfirm or EndProfileConfirm.
    /// </summary>
    private static readonly TimeSpan ClearConfirmWindow = TimeSpan.FromSeconds(6);
    private readonly DispatcherTimer _confirmTimer = new() { Interval = ClearConfirmWindow };
    private readonly DispatcherTimer _profileConfirmTimer = new() { Interval = ClearConfirmWindow };

    /// <summary>Размер в ГБ с одним знаком; непустая папка — не меньше 0,1 ГБ,
    /// чтобы кнопка не обещала «Освободить 0 ГБ».</summary>
    private static double Gigabytes(long bytes)
        => bytes > 0 ? Math.Max(0.1, Math.Round(bytes / 1_073_741_824.0, 1)) : 0;

    /// <summary>
    /// _localBytes &gt; 0 is false while the size is null, so the button stays disabled until a
    /// measurement finds something to delete; it is also off on the loading card.
    /// </summary>
    private bool CanClearMods() => !_measuring && !_clearing && _localBytes > 0 && !IsLoading;

    /// <summary>Сколько занимают локальные моды.</summary>
    private async Task MeasureLocalModsAsync()
    {
        // Skips while a measurement or deletion is running. Measure runs on a pool thread, and the
        // finally clears the flag and refreshes the button even if it throws.
        if (_measuring || _clearing) return;
        _measuring = true;
        RefreshLocalModsButton();
        try { _localBytes = await Task.Run(_localFiles.Measure); }
        finally { _measuring = false; RefreshLocalModsButton(); }
    }

    /// <summary>
    /// Two clicks within six seconds delete the mods. The first click sets _confirming and restarts
    /// the timer, and the second ends the confirmation and runs Clear on a worker thread. The game
    /// process is checked before either click, and Clear can report GameRunning itself.
    /// </summary>
    private async Task ClearModsAsync()
    {
        if (_localFiles.GameRunning)
        {
            // Игра может пользоваться этими модами — не трогаем.
            EndClearConfirm();
            SetLocalModsMessage(L.ClearModsGameRunning, true);
            return;
        }
        if (!_confirming)
        {
            // Первый клик только спрашивает: удалённое не вернуть.
            _confirming = true;
            // Stop and then Start gives a full six seconds even if a window was already open.
            _confirmTimer.Stop();
            _confirmTimer.Start();
            SetLocalModsMessage(L.ClearModsConfirmHint, false);
            RefreshLocalModsButton();
            return;
        }
        EndClearConfirm();
        _clearing = true;
        SetLocalModsMessage(string.Empty, false);
        RefreshLocalModsButton();
        ClearResult result;
        try { result = await Task.Run(_localFiles.Clear); }
        finally { _clearing = false; }
        switch (result.Outcome)
        {
            case ClearOutcome.Done:
                // Freed size goes through Gigabytes, which rounds to one decimal and shows at
                // least 0.1 for a non-zero size. 52,428,800 bytes is 0.049 GB, rounded to 0.0 and
                // raised to 0.1. 3,500,000,000 bytes is 3.26, shown as 3.3.
                SetLocalModsMessage(L.F(L.ClearModsDone, Gigabytes(result.FreedBytes)), false);
                break;
            case ClearOutcome.GameRunning:
                SetLocalModsMessage(L.ClearModsGameRunning, true);
                break;
            default:
                // Any other outcome reports result.Failed in the partial-deletion text.
                SetLocalModsMessage(L.F(L.ClearModsPartial, result.Failed), true);
                break;
        }
        await MeasureLocalModsAsync();
    }

    private void EndClearConfirm()
    {
        // The timer stops first so a pending tick cannot end a confirmation that is already over.
        // The early return makes repeated calls cheap.
        _confirmTimer.Stop();
        if (!_confirming) return;
        _confirming = false;
        // Подсказку «Нажмите ещё раз» не держим после отмены.
        if (LocalModsMessage == L.ClearModsConfirmHint) SetLocalModsMessage(string.Empty, false);
        RefreshLocalModsButton();
    }

    /// <summary>Сбросить профиль игры на этом ПК.
    /// Первый клик — вопрос; при запущенной игре ничего не трогаем.</summary>
    private async Task ResetProfileAsync()
    {
        // The game process is checked before either click, so a running game also cancels a
        // pending confirmation.
        if (GameProcess.IsRunning())
        {
            EndProfileConfirm();
            SetProfileMessage(L.ProfileResetGameRunning, true);
            return;
        }
        if (!_confirmingProfile)
        {
            _confirmingProfile = true;
            _profileConfirmTimer.Stop();
            _profileConfirmTimer.Start();
            SetProfileMessage(L.ProfileResetConfirmHint, false);
            RefreshProfileButton();
            return;
        }
        EndProfileConfirm();
        _resettingProfile = true;
        SetProfileMessage(string.Empty, false);
        RefreshProfileButton();
        ProfileResetResult result;
        // The reset runs on a worker thread; the finally clears the busy flag and refreshes the
        // button even if it throws.
        try { result = await Task.Run(() => DayZProfileReset.Clear()); }
        finally { _resettingProfile = false; RefreshProfileButton(); }
        switch (result.Outcome)
        {
            case ProfileResetOutcome.Done:
            {
                var backup = result.Backup;
                // With a backup, the message names only its file name, not the full path.
                SetProfileMessage(backup is { }
                    ? L.F(L.ProfileResetDone, result.Deleted, Path.GetFileName(backup))
                    : L.F(L.ProfileResetDoneNoCopy, result.Deleted), false);
                break;
            }
            case ProfileResetOutcome.NothingThere:
                SetProfileMessage(L.ProfileResetNothing, false);
                break;
            case ProfileResetOutcome.GameRunning:
                SetProfileMessage(L.ProfileResetGameRunning, true);
                break;
            case ProfileResetOutcome.BackupFailed:
                SetProfileMessage(L.ProfileResetBackupFailed, true);
                break;
            default:
                SetProfileMessage(L.F(L.ProfileResetPartial, result.Failed), true);
                break;
        }
        // Настройки видео лежали в профиле — перечитываем.
        Settings.ReloadVideo();
    }

    private void EndProfileConfirm()
    {
        _profileConfirmTimer.Stop();
        if (!_confirmingProfile) return;
        _confirmingProfile = false;
        // Как с модами: подсказку не держим после отмены.
        if (ProfileMessage == L.ProfileResetConfirmHint) SetProfileMessage(string.Empty, false);
        RefreshProfileButton();
    }

    private void OpenModsFolder()
    {
        // path starts as the mods root so the error text has a path even if the lookup throws. The
        // chosen folder is created if missing and opened in explorer.exe, quoted so spaces
        // survive.
        var path = _localFiles.ModsRoot;
        try
        {
            // Открываем ту папку нашей сборки, где реально лежат файлы.
            path = OurModFolderToOpen();
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            SetLocalModsMessage(L.F(L.OpenModsFolderFailed, path), true);
        }
    }

    // --- Путь к игре, уже записанный в настройках ---
    private bool CanContinueFromPath() => IsGamePathValid(_store.Settings.GamePath);

    /// <summary>
    /// The command's predicate has already checked the saved path, so this only refreshes the nick
    /// and shows the main screen.
    /// </summary>
    private void ContinueFromPath()
    {
        ShowNick();
        Show(AppView.Main);
    }

    /// <summary>
    /// Valid means not blank and an existing directory; the folder's contents are not checked here.
    /// </summary>
    private static bool IsGamePathValid(string? path) => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);

    // --- Шапка главного экрана ---
    public string Welcome { get => _welcome; private set => SetProperty(ref _welcome, value); }
    private string _welcome;

    /// <summary>
    /// The header greets with the stored nickname, or with a fixed word when none is stored.
    /// </summary>
    private string BuildWelcome()
    {
        var nick = _store.Settings.Nick ?? string.Empty;
        return string.IsNullOrWhiteSpace(nick) ? "Сталкер" : nick;
    }

    /// <summary>
    /// Refreshes everything that shows the stored nickname or face: the header greeting, the
    /// settings page and the current-skin labels.
    /// </summary>
    private void ShowNick()
    {
        Welcome = BuildWelcome();
        Settings.Refresh();
        OnPropertyChanged(nameof(CurrentSkin));
        OnPropertyChanged(nameof(CurrentSkinName));
    }

    public ObservableCollection<ServerOption> Servers { get; } = [];

    public ServerOption? SelectedServer
    {
        get => _selectedServer;
        set
        {
            // Any change of selection re-queries Play, whose predicate needs a server.
            if (!SetProperty(ref _selectedServer, value)) return;
            CommandManager.InvalidateRequerySuggested();
            // Saves only a real change, so restoring the saved server on a refresh does not
            // rewrite settings; null is never saved.
            if (value is null || _store.Settings.SelectedServer == value.Key) return;
            _store.Settings.SelectedServer = value.Key;
            _store.Save();
        }
    }
    private ServerOption? _selectedServer;

    public bool IsServersLoading
    {
        get => _serversLoading;
        private set { if (SetProperty(ref _serversLoading, value)) CommandManager.InvalidateRequerySuggested(); }
    }
    /// <summary>
    /// Starts true so Play stays disabled and the picker hidden until the first LoadServersAsync
    /// finishes.
    /// </summary>
    private bool _serversLoading = true;

    /// <summary>
    /// A fresh list is cached and replaces what is shown. Without one, a list already shown is
    /// kept, so a failed periodic refresh changes nothing. Only the first load then falls back to
    /// the cached list or the built-in server.
    /// </summary>
    private async Task LoadServersAsync()
    {
        var fresh = await _api.GetServersAsync();
        if (fresh is { Count: > 0 }) RememberServers(fresh);
        else if (Servers.Count > 0) return;

        // Свежего списка нет — берём запомненный, а без него встроенный сервер.
        IReadOnlyList<ServerInfo> list;
        if (fresh is not { Count: > 0 })
        {
            list = _store.Settings.CachedServers is { Count: > 0 } cached ? cached : [BuiltInServer()];
        }
        else
        {
            list = fresh;
        }

        // Выбор: запомненный, если сервер ещё в списке, иначе первый.
        var keep = _selectedServer?.Key ?? _store.Settings.SelectedServer;
        Servers.Clear();
        foreach (var s in list) Servers.Add(new ServerOption(s));
        // Servers has at least one entry here, since every branch above yields a non-empty list,
        // so indexing the first element cannot throw.
        SelectedServer = Servers.FirstOrDefault(s => s.Key == keep) ?? Servers[0];
        IsServersLoading = false;
        OnPropertyChanged(nameof(ShowServerPicker));
    }

    /// <summary>Список серверов виден только когда из него есть что выбирать.</summary>
    public bool ShowServerPicker => !IsServersLoading && Servers.Count > 1;

    /// <summary>Запоминает список, только когда он реально изменился.</summary>
    private void RememberServers(IReadOnlyList<ServerInfo> fresh)
    {
        // Copies only name, address and ports, then compares "Name@Ip:Port/QueryPort" strings
        // joined with "|". An unchanged list causes no disk write, while a reordered one counts as
        // changed.
        var copy = fresh.Select(s => new ServerInfo { Name = s.Name, Ip = s.Ip, Port = s.Port, QueryPort = s.QueryPort }).ToList();
        static string Of(IEnumerable<ServerInfo> list) => string.Join("|", list.Select(s => $"{s.Name}@{s.Ip}:{s.Port}/{s.QueryPort}"));
        if (_store.Settings.CachedServers is { } cached && Of(cached) == Of(copy)) return;
        _store.Settings.CachedServers = copy;
        _store.Save();
    }

    /// <summary>
    /// Used when neither a fresh nor a cached list exists; its query port is the game port plus
    /// one.
    /// </summary>
    private static ServerInfo BuiltInServer() => new()
    {
        Name = L.ServerName,
        Ip = "203.0.113.10",
        Port = 2302,
        QueryPort = 2303,
    };

    // --- Новости ---
    public ObservableCollection<NewsItem> News { get; } = [];

    public NewsItem? SelectedNews
    {
        get => _selectedNews;
        set => SetProperty(ref _selectedNews, value);
    }
    private NewsItem? _selectedNews;

    public bool HasNews => News.Count > 0;
    /// <summary>Подсказка в панели новостей, пока их нет.</summary>
    public string NewsState { get => _newsState; private set => SetProperty(ref _newsState, value); }
    private string _newsState = L.NewsLoading;

    public bool HasUnreadNews { get => _hasUnreadNews; private set => SetProperty(ref _hasUnreadNews, value); }
    private bool _hasUnreadNews;

    private readonly DispatcherTimer _serverTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    private readonly DispatcherTimer _newsTimer = new() { Interval = TimeSpan.FromMinutes(7) };

    /// <summary>
    /// A null reply keeps the news already shown and sets the unavailable text only when nothing is
    /// listed. Otherwise items newer than LastSeenNewsId are flagged new and the selection is
    /// restored by id.
    /// </summary>
    private async Task LoadNewsAsync()
    {
        var items = await _api.GetNewsAsync(20);
        if (items is null)
        {
            if (News.Count == 0) NewsState = L.NewsUnavailable;
            return;
        }
        var lastSeen = _store.Settings.LastSeenNewsId;
        var keep = _selectedNews?.Id;           // перечитываем — оставим выбор на месте
        News.Clear();
        foreach (var item in items)
        {
            // With LastSeenNewsId 40 and ids 42, 41, 40, items 42 and 41 are flagged new.
            item.IsNew = item.Id > lastSeen;
            News.Add(item);
        }
        NewsState = News.Count == 0 ? L.NewsEmpty : string.Empty;
        SelectedNews = News.FirstOrDefault(n => n.Id == keep) ?? News.FirstOrDefault();
        OnPropertyChanged(nameof(HasNews));

        // With the news page open, the new items count as read at once; otherwise the unread badge
        // shows.
        if (IsNews) MarkNewsSeen();
        else HasUnreadNews = News.Any(n => n.IsNew);
    }

    private void MarkNewsSeen()
    {
        // Stores the highest id shown and never lowers the saved value, so a shorter or older list
        // cannot bring read items back.
        var newest = News.Count > 0 ? News.Max(n => n.Id) : 0;
        if (newest > _store.Settings.LastSeenNewsId)
        {
            _store.Settings.LastSeenNewsId = newest;
            _store.Save();
        }
        HasUnreadNews = false;
    }

    // --- Карточка процесса ---
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    private string _statusText = string.Empty;

    public double Progress { get => _progress; private set => SetProperty(ref _progress, value); }
    private double _progress;

    public string SizeText { get => _sizeText; private set => SetProperty(ref _sizeText, value); }
    private string _sizeText = string.Empty;

    public bool IsError { get => _isError; private set => SetProperty(ref _isError, value); }
    private bool _isError;

    public string ErrorCaption { get => _errorCaption; private set => SetProperty(ref _errorCaption, value); }
    private string _errorCaption = L.LoadingFailed;

    /// <summary>
    /// Screen the card returns to. It is set by ShowCard and RunUpdateAsync, and cleared by
    /// PlayAsync and GoBackToMain.
    /// </summary>
    private AppView? _cardReturn;

    /// <summary>
    /// Shows the loading card in error mode with a custom caption. Called from another screen, it
    /// records that screen for GoBackToMain; with the card already up, the earlier target is kept.
    /// </summary>
    private void ShowCard(string caption, string text)
    {
        // Ошибка пришла из-под параметров — вернуться нужно в них, а не на главный.
        if (!IsLoading) _cardReturn = _view;
        SizeText = string.Empty;
        ErrorCaption = caption;
        StatusText = text;
        IsError = true;
        Show(AppView.Loading);
    }

    /// <summary>
    /// Shows download progress on the card, then shuts the application down after
    /// DownloadAndApplyAsync returns, and InitializeAsync stops right after. An exception from the
    /// download reaches InitializeAsync's catch, which shows an update-failure card.
    /// </summary>
    private async Task RunUpdateAsync(UpdateInfo update)
    {
        _cardReturn = _view;
        Show(AppView.Loading);
        Progress = 0;
        SizeText = string.Empty;
        IsError = false;
        StatusText = "Найдено обновление " + update.Version + ". Загрузка…";

        // Progress<T> posts each report to the context captured when it was created, so the
        // handler sets bound properties from the thread that started the update.
        var progress = new Progress<double>(v =>
        {
            Progress = v;
            StatusText = "Загрузка обновления " + update.Version + "…";
        });

        await _updates.DownloadAndApplyAsync(update, progress);
        StatusText = "Устанавливаю обновление и перезапускаюсь…";
        Application.Current.Shutdown();
    }

    // --- Запуск лаунчера ---
    private async Task InitializeAsync()
    {
        // Список серверов грузится параллельно с проверкой обновления.
        var serversLoad = LoadServersAsync();
        try
        {
            // A Blocked reason shows an error card and startup continues. An available update
            // installs and ends startup. With neither, running from a temporary folder shows a
            // warning card.
            var update = await _updates.CheckAsync();
            if (update?.Blocked is { } blocked) ShowCard(L.UpdateFailedCaption, blocked);
            else if (update is not null) { await RunUpdateAsync(update); return; }
            else if (UpdateService.IsTemporaryFolder(UpdateService.CurrentExePath))
                ShowCard(L.RunFromArchiveCaption, L.F(L.RunFromArchive, Path.GetDirectoryName(UpdateService.CurrentExePath)!));
        }
        catch (Exception e) { ShowCard(L.UpdateFailedCaption, e.Message); }

        // The path search runs after any update card too, so a card does not block game setup.
        EnsureGameSetup();

        // Пока Steam закрыт, можно передать ему нашу сборку из папки Workshop.
        if (!_steam.IsReady) _ = HandOurItemToSteamAsync();

        // Checks the profile only when Steam is already up; otherwise the onboarding flow or
        // PlayAsync asks later.
        var accountLoad = _steam.IsReady ? CheckProfileAsync() : Task.CompletedTask;

        // The server list refreshes every 20 s, but only while the main screen shows; news
        // refreshes every 7 minutes on any screen.
        _serverTimer.Tick += async (_, _) => { if (IsMain) await LoadServersAsync(); };
        _newsTimer.Tick += async (_, _) => await LoadNewsAsync();
        _serverTimer.Start();
        _newsTimer.Start();
        // Waits for all three first loads. Afterwards the game's last-server entry points at the
        // selection. A missing address or port falls back to the built-in values, and the query
        // port falls back to the game port plus one, so port 2400 gives 2401.
        await Task.WhenAll(serversLoad, LoadNewsAsync(), accountLoad);

        // Сразу указываем игре выбранный сервер.
        if (SelectedServer?.Info is { } info)
            PointGameAtServer(string.IsNullOrWhiteSpace(info.Ip) ? "203.0.113.10" : info.Ip, info.Port > 0 ? info.Port : 2302, info.QueryPort > 0 ? info.QueryPort : (info.Port > 0 ? info.Port : 2302) + 1);
    }

    /// <summary>
    /// Записывает в профиль DayZ последний сервер, если игра не запущена.
    /// </summary>
    private static void PointGameAtServer(string ip, int port, int queryPort)
    {
        // Any exception from the process check or the write is swallowed.
        try
        {
            if (!GameProcess.IsRunning())
                DayZLastServer.PointAt(ip, port, queryPort, "S.T.A.L.K.E.R. RP");
        }
        catch (Exception)
        {
            // не записалось — не страшно, перепишет следующий выбор или запуск
        }
    }

    /// <summary>
    /// DayZ прочитает настройки видео только со старта, так что если она уже
    /// открыта — не трогаем, а перепишется в следующий раз как обычно.
    /// </summary>
    private static void ApplyVideoConfig(LauncherSettings s)
    {
        try
        {
            // Writes only when Wanted reports at least one video setting to apply.
            if (DayZVideoConfig.Wanted(s).Count > 0 && !GameProcess.IsRunning())
                DayZVideoConfig.Apply(s);
        }
        catch (Exception)
        {
            // не записалось — не страшно, перепишется при следующем старте
        }
    }

    /// <summary>
    /// Сохранённый путь к игре больше не годится — повторяем автопоиск,
    /// как при первом запуске.
    /// </summary>
    private void EnsureGameSetup()
    {
        // Only a blank or missing saved path triggers a new search. Any exception from Resolve or
        // Save is ignored, and the old value stays for later checks.
        var current = _store.Settings;
        if (IsGamePathValid(current.GamePath)) return;
        try { _paths.Resolve(current); _store.Save(); Settings.Refresh(); } catch { }
    }

    // --- Запуск игры ---
    private async Task PlayAsync()
    {
        // Starts a clean card with no return target, so Back after a launch error goes to the main
        // screen. The registration promo notice is cleared.
        PromoNotice = string.Empty;
        _cardReturn = null;
        ErrorCaption = L.LoadingFailed;
        Show(AppView.Loading);
        Progress = 0;
        SizeText = string.Empty;
        IsError = false;
        StatusText = "Получаю актуальные данные…";

        try
        {
            // Mirrors are resolved and handed to the CDN service for this launch. The Workshop id
            // must be resolved before any mod is sorted, because IsOurModAsync reads _ourIds.
            var mirrors = await _mirrors.ResolveAsync();
            _cdn.BeginLaunch(mirrors);
            // This is the live settings object; changes to it last only through the explicit Save
            // calls.
            var settings = _store.Settings;
            await ResolveOurWorkshopIdAsync(settings);

            // Пути могли так и не записать при первом запуске — определяем сейчас.
            if (string.IsNullOrEmpty(settings.GamePath) || string.IsNullOrEmpty(settings.WorkshopPath))
            {
                StatusText = "Определяю пути Steam…";
                _paths.Resolve(settings);
                _store.Save();
            }

            // Без исправного BattlEye игра на сервер не подключится.
            if (GameLauncher.RepairBattlEye(settings) is { } fixedFile)
                StatusText = L.F(L.BattlEyeRepaired, fixedFile);

            // Проверяем всю конфигурацию сразу: иначе ушли бы в долгую загрузку
            // и упали только в самом конце.
            if (GameLauncher.FindProblem(settings) is { } problem)
                throw new InvalidOperationException(problem);

            // Steam is needed only once the local configuration has passed; a failure throws, and
            // the catch below shows it on the card.
            if (!_steam.IsReady && !_steam.Initialize())
                throw new InvalidOperationException(_steam.Problem ?? L.SteamNotRunning);

            _link.TryLink();

            {
                // Ник для запуска — с сайта.
                StatusText = L.StatusProfile;
                // A null nick with an Ok profile means there is no account. Registration then
                // opens with a note and the launch ends without an error card. A null nick
                // otherwise throws.
                var (nick, profile) = await _profile.NickForLaunchAsync();

                // Аккаунта нет — зовём регистрацию; узнать не вышло — ошибка.
                if (nick is null)
                {
                    if (profile.Ok) { OpenRegister(L.RegisterBeforePlay); return; }
                    throw new InvalidOperationException(L.NickUnavailable);
                }
                ShowNick();
                await LoadServersAsync();                       // свежий список серверов перед стартом
                var server = SelectedServer?.Info ?? BuiltInServer();   // нет списка — встроенный сервер
                // A missing address or port falls back to the built-in server's values.
                var connectIp = string.IsNullOrWhiteSpace(server.Ip) ? "203.0.113.10" : server.Ip;
                var connectPort = server.Port > 0 ? server.Port : 2302;

                StatusText = "Спрашиваю список модов у сервера…";
                // The query port is the explicit one, or else the game port plus one (2302 gives
                // 2303). The same port is later written to the game's last-server entry.
                int[] queryPorts = [server.QueryPort > 0 ? server.QueryPort : connectPort + 1];
                var serverMods = await ResolveModsAsync(connectIp, connectPort, queryPorts, settings);

                // Моды переносим на диск игры, если они лежат не там.
                await MoveModsToGameDriveAsync(settings);

                // The meter is keyed by mod index, so each new mod restarts the speed sample.
                var speed = new SpeedMeter();
                var progress = new Progress<ModProgress>(p =>
                {
                    Progress = p.Percent;
                    // The size is hidden while verifying. Speed appears only after a second of
                    // samples, because Sample returns null before that.
                    SizeText = p.Verifying ? string.Empty : FormatSize(p.BytesDone, p.BytesTotal, speed.Sample(p.Index, p.BytesDone));
                    StatusText = p.Verifying
                        ? L.F(L.StatusVerifying, p.ModName, p.Index + 1, p.Total)
                        : p.Percent >= 100
                            ? L.F(L.StatusModReady, p.ModName, p.Index + 1, p.Total)
                            : L.F(L.StatusDownloading, p.ModName, p.Index + 1, p.Total);
                });
                // Folders come back in the server's mod order and are passed to the launcher that
                // way.
                var folders = await EnsureAllModsAsync(serverMods, progress);

                Progress = 100;
                SizeText = string.Empty;
                StatusText = "Запускаю игру…";

                // Server and video settings are written only once all mods are ready, just before
                // launch; both skip writing if the game is already running.
                PointGameAtServer(connectIp, connectPort, queryPorts[0]);
                ApplyVideoConfig(settings);
                _launcher.Launch(settings, nick, folders, connectIp, connectPort);

                // If the window appears within three minutes, the main screen returns and the
                // window is minimized. Otherwise the card stays in error mode with the slow-start
                // text.
                if (await WaitForGameWindowAsync())
                {
                    StatusText = L.GameStarted;
                    Show(AppView.Main);
                    MinimizeRequested?.Invoke();
                    _discord.RefreshActivity();        // не ждать ближайшего опроса
                    return;
                }

                StatusText = L.GameSlow;
                IsError = true;
                return;
            }
        }
        catch (Exception e)
        {
            // Any exception in the launch ends here, and its message replaces the status on the
            // card in error mode.
            SizeText = string.Empty;
            StatusText = e.Message;
            IsError = true;
        }
    }

    /// <summary>
    /// Moves the local mods root to the game's drive on a worker thread, reporting percent, size
    /// and speed. Afterwards the CDN service is pointed at the current mods and state folders, and
    /// the bar is reset for downloading.
    /// </summary>
    private async Task MoveModsToGameDriveAsync(LauncherSettings s)
    {
        var speed = new SpeedMeter();
        // Set on the calling thread after the move returns, so reports queued before that but
        // delivered later are dropped.
        var finished = false;
        var progress = new Progress<MoveProgress>(p =>
        {
            // Последнее сообщение о ходе может прийти уже после окончания переноса —
            // его не показываем.
            if (finished) return;
            // A zero total means nothing to move and counts as 100%. 3 GB done of 12 GB gives 25.
            Progress = p.Total > 0 ? p.Done * 100.0 / p.Total : 100;
            SizeText = FormatSize((ulong)p.Done, (ulong)p.Total, speed.Sample(0, (ulong)p.Done));
            StatusText = L.F(L.StatusMovingMods, p.Drive);
        });
        // Read into a local, so the worker uses the path as it was at call time.
        var gamePath = s.GamePath;
        await Task.Run(() => _localFiles.MoveToGameDrive(gamePath, progress));
        finished = true;
        _cdn.UseFolders(_localFiles.ModsRoot, _localFiles.StateRoot);
        Progress = 0;
        SizeText = string.Empty;
    }

    /// <summary>
    /// Наша сборка — своим путём и последней, моды с CDN — с CDN, остальные —
    /// через Steam Workshop. Папки возвращаются в порядке списка сервера.
    /// </summary>
    private async Task<IReadOnlyList<string>> EnsureAllModsAsync(IReadOnlyList<WorkshopMod> mods, IProgress<ModProgress> progress)
    {
        // Sorts mods into three groups by position: our build, CDN mods and Workshop mods.
        // Workshop mods are fetched first as one batch, then CDN mods one by one, and our build
        // last. Each folder is stored at its original index, so the result keeps the server's
        // order. Any empty slot throws, so a partly filled list never reaches the launcher.
        var folders = new string[mods.Count];
        var workshop = new List<WorkshopMod>();
        var workshopAt = new List<int>();            // и где в списке сервера каждый из них стоит
        var cdn = new List<WorkshopMod>();
        var cdnAt = new List<int>();
        var oursAt = -1;
        for (var i = 0; i < mods.Count; i++)
        {
            // Only the first match becomes ours; a later entry that also matches goes to the CDN
            // or Workshop list.
            if (oursAt < 0 && await IsOurModAsync(mods[i])) oursAt = i;
            else if (mods[i].Source == ModSource.Cdn) { cdn.Add(mods[i]); cdnAt.Add(i); }
            else { workshop.Add(mods[i]); workshopAt.Add(i); }
        }

        if (workshop.Count > 0)
        {
            var onWorkshop = new Progress<ModProgress>(p =>
            {
                // Номера пересчитываем на общий список сервера.
                var q = p;
                // Batch indices are local to the Workshop list. For mods [ours, A(cdn), B, C], the
                // batch is [B, C] with workshopAt [2, 3], so batch index 1 is reported as index 3
                // of 4.
                q.Index = p.Index >= 0 && p.Index < workshopAt.Count ? workshopAt[p.Index] : p.Index;
                q.Total = mods.Count;
                progress.Report(q);
            });
            var filled = await _steam.EnsureModsAsync(workshop, onWorkshop, default, true);
            // Only as many folders as both lists hold are copied; a shorter reply leaves empty
            // slots, which the final check turns into an error.
            for (var k = 0; k < filled.Count && k < workshopAt.Count; k++)
                folders[workshopAt[k]] = filled[k];
        }
        for (var i = 0; i < cdn.Count; i++)
            folders[cdnAt[i]] = await _cdn.EnsureModAsync(cdn[i], cdnAt[i], mods.Count, progress);
        if (oursAt >= 0)
            folders[oursAt] = await EnsureOurModAsync(mods[oursAt], oursAt, mods.Count, progress);

        if (folders.Any(string.IsNullOrEmpty))
            throw new InvalidOperationException(L.ModsIncomplete);
        return folders;
    }

    /// <summary>
    /// Номер нашей сборки в Workshop — с CDN, иначе из настроек или запасной.
    /// Прежние номера запоминаем, чтобы узнавать и старые копии.
    /// </summary>
    private async Task ResolveOurWorkshopIdAsync(LauncherSettings s)
    {
        // The current id is the CDN's published one, else the saved one, else the built-in
        // default. If saved 100 with empty history becomes 200 on the CDN, the history turns to
        // [default, 100] and 200 is saved as current. Settings are written only when the id or the
        // history changed.
        var current = await _cdn.PublishedWorkshopIdAsync("@STALKER_RP")
            ?? (s.OurWorkshopId != 0 ? s.OurWorkshopId : 3827154403UL);
        var before = new List<ulong>(s.OurWorkshopIdsBefore ?? []);
        foreach (var known in new[] { 3827154403UL, s.OurWorkshopId })
            if (known != 0 && !before.Contains(known)) before.Add(known);
        before.Remove(current);
        if (current != s.OurWorkshopId || !before.SequenceEqual(s.OurWorkshopIdsBefore ?? []))
        {
            s.OurWorkshopId = current;
            s.OurWorkshopIdsBefore = before;
            _store.Save();
        }
        // _ourIds is rebuilt from scratch each time, so ids dropped from settings stop matching.
        _ourId = current;
        _ourIds.Clear();
        _ourIds.Add(current);
        _ourIds.UnionWith(before);
    }

    /// <summary>
    /// Пока Steam закрыт, записываем нашу сборку из папки Workshop в его учёт —
    /// если это текущая версия с CDN.
    /// </summary>
    private async Task HandOurItemToSteamAsync()
    {
        // Runs only when an id and Workshop path are saved, this id has no failed hand-over, and
        // the Steam client is not running. The id's Workshop folder must hold files, and the CDN
        // must confirm it is the current version. Then the web API details feed
        // WorkshopAdoption.Register. Every outcome and any exception go only to the adoption log.
        try
        {
            var s = _store.Settings;
            var id = s.OurWorkshopId;
            var root = s.WorkshopPath;
            if (id == 0 || string.IsNullOrWhiteSpace(root) || s.OurWorkshopHandOverFailed == id || WorkshopAdoption.SteamRunning()) return;
            var folder = Path.Combine(root, id.ToString(CultureInfo.InvariantCulture));
            if (!HasFiles(folder)) return;
            // Points the CDN service at the local folders and starts a launch without mirrors,
            // since this runs at startup before PlayAsync does either.
            _cdn.UseFolders(_localFiles.ModsRoot, _localFiles.StateRoot);
            _cdn.BeginLaunch(null);
            if (!await _cdn.HoldsCurrentVersionAsync("@STALKER_RP", folder))
            {
                WorkshopAdoption.Log($"{id}: the folder is not the CDN's current version, not handed to Steam");
                return;
            }
            var content = await ServerQueryService.WorkshopItemContentAsync(id);
            if (content is null)
            {
                WorkshopAdoption.Log($"{id}: the Workshop web API gave no content details");
                return;
            }
            var linkCopy = Path.Combine(_localFiles.ModsRoot, "@STALKER_RP");
            var (manifest, size, updated) = content.Value;
            var error = await Task.Run(() => WorkshopAdoption.Register(root, id, s.OurWorkshopIdsBefore ?? [], manifest, size, updated, linkCopy));
            WorkshopAdoption.Log(error is null
                ? $"{id} written into Steam's records (manifest {manifest}, {size} B); a hard-link copy waits in {linkCopy}"
                : $"{id} not handed to Steam: {error}");
            if (error is null)
            {
                // The recorded id lets EnsureOurModAsync later see that Steam did not keep the
                // item.
                s.OurWorkshopHandedOver = id;
                _store.Save();
            }
        }
        catch (Exception e)
        {
            WorkshopAdoption.Log("hand-over failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>Наша ли это сборка: у Workshop — по номеру или имени, у CDN — по папке.</summary>
    private async Task<bool> IsOurModAsync(WorkshopMod mod)
    {
        // Workshop entries match by a known id or by name. CDN entries ask the CDN service for
        // their folder name, and a failed lookup other than cancellation counts as not ours.
        if (mod.Source == ModSource.Workshop)
            return _ourIds.Contains(mod.Id) || ServerQueryService.IsOurModName(mod.Name);
        try
        {
            return string.Equals(await _cdn.FolderOfAsync(mod), "@STALKER_RP", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is not OperationCanceledException) { return false; }
    }

    /// <summary>
    /// Наша сборка: её папку наполняет CDN (см. EnsureOurModOffWorkshopAsync). Steam, не
    /// принявший переданную ему сборку, её больше не получает, а от прежних номеров
    /// в Workshop отписываемся, когда их копии уже перенесены.
    /// </summary>
    private async Task<string> EnsureOurModAsync(WorkshopMod mod, int index, int total, IProgress<ModProgress> progress)
    {
        // If a hand-over of the current id was recorded but Steam does not report it installed,
        // the id is marked failed, and HandOurItemToSteamAsync skips it from then on.
        var s = _store.Settings;
        // Передача в учёт Steam (HandOurItemToSteamAsync) не прижилась, если Steam не считает
        // сборку установленной: этот номер больше не передаём.
        if (s.OurWorkshopHandedOver == _ourId && s.OurWorkshopHandOverFailed != _ourId && !_steam.IsInstalled(_ourId))
        {
            WorkshopAdoption.Log($"{_ourId}: Steam does not hold the handed-over item, no more hand-overs of it");
            s.OurWorkshopHandOverFailed = _ourId;
            _store.Save();
        }
        var cdnMod = new WorkshopMod { Name = "@STALKER_RP", Source = ModSource.Cdn };
        var ownCopy = Path.Combine(_localFiles.ModsRoot, "@STALKER_RP");
        // Our build is filled by the CDN under a fixed folder name, whatever source the server
        // listed it with.
        var folder = await EnsureOurModOffWorkshopAsync(mod.Name, cdnMod, ownCopy, s.WorkshopPath ?? string.Empty, index, total, progress);
        // Unsubscribing comes after the folder is ready, so earlier copies could be moved over
        // first.
        foreach (var id in _ourIds.Where(x => x != _ourId))
            _steam.Unsubscribe(id);
        return folder;
    }

    /// <summary>
    /// Наша сборка, которой нет на Workshop: CDN наполняет папку Workshop (туда же
    /// переносятся прежние копии), а в своей папке лежат жёсткие ссылки на неё.
    /// Без папки Workshop CDN наполняет свою.
    /// </summary>
    private async Task<string> EnsureOurModOffWorkshopAsync(string name, WorkshopMod cdnMod, string ownCopy, string workshopRoot, int index, int total, IProgress<ModProgress> progress)
    {
        // The target is the current id's folder under the Workshop root, or the own copy when no
        // root is known. If both are the same path, the CDN fills it directly.
        var folder = ownCopy;
        if (!string.IsNullOrWhiteSpace(workshopRoot))
            folder = Path.Combine(workshopRoot, _ourId.ToString(CultureInfo.InvariantCulture));
        if (SameFolder(folder, ownCopy))
        {
            folder = await _cdn.EnsureModAsync(cdnMod, index, total, progress);
        }
        else
        {
            WorkshopAdoption.Log($"{_ourId}: not on the Workshop, the CDN keeps {folder}, hard links wait in {ownCopy}");
            // An empty target is seeded by moving in the first earlier id folder that has files.
            if (!HasFiles(folder))
            {
                foreach (var id in _ourIds.Where(x => x != _ourId))
                {
                    var earlier = Path.Combine(workshopRoot, id.ToString(CultureInfo.InvariantCulture));
                    if (!HasFiles(earlier)) continue;
                    StatusText = L.F(L.StatusMovingToWorkshop, name);
                    await Task.Run(() => MoveFolder(earlier, folder));
                    break;
                }
            }
            if (HasFiles(ownCopy))
            {
                if (!HasFiles(folder)) StatusText = L.F(L.StatusMovingToWorkshop, name);
                // LinkMissing is tried between the two folders both ways. If the first call
                // returns a non-null result and the target is still empty, the own copy is moved
                // over instead.
                if (await Task.Run(() => WorkshopAdoption.LinkMissing(ownCopy, folder)) is not null && !HasFiles(folder))
                    await Task.Run(() => MoveFolder(ownCopy, folder));
            }
            await Task.Run(() => WorkshopAdoption.LinkMissing(folder, ownCopy));
            try
            {
                // The CDN tops up the Workshop folder. The own copy is then deleted and rebuilt
                // with LinkCopy from the result, and a link failure is only logged.
                folder = await _cdn.EnsureModAsync(cdnMod, index, total, progress, default, folder);
                var inWorkshop = folder;
                await Task.Run(() =>
                {
                    TryDeleteFolder(ownCopy);
                    var error = WorkshopAdoption.LinkCopy(inWorkshop, ownCopy);
                    if (error is not null) WorkshopAdoption.Log($"no hard links of {inWorkshop} in {ownCopy}: {error}");
                });
            }
            catch (IOException e) when (e is DirectoryNotFoundException or FileNotFoundException)
            {
                // If the Workshop folder vanishes while being filled, the CDN fills the own copy
                // instead and that becomes the result.
                WorkshopAdoption.Log($"{_ourId}: Steam took {folder} away while the CDN filled it ({e.Message}), {ownCopy} takes over");
                folder = await _cdn.EnsureModAsync(cdnMod, index, total, progress);
            }
        }
        var settings = _store.Settings;
        // The final folder is saved for OurModFolderToOpen and written only on change.
        if (settings.OurModFolder != folder)
        {
            settings.OurModFolder = folder;
            _store.Save();
        }
        return folder;
    }

    /// <summary>Первая из папок нашей сборки, где есть файлы; иначе корень модов.</summary>
    private string OurModFolderToOpen()
    {
        // Prefers the folder last used at launch, then the Workshop folder of the saved or
        // built-in id, then the own copy. The first one holding files wins, else the mods root,
        // which OpenModsFolder creates if missing.
        var s = _store.Settings;
        var candidates = new List<string?> { s.OurModFolder };
        if (!string.IsNullOrWhiteSpace(s.WorkshopPath))
        {
            var id = s.OurWorkshopId != 0 ? s.OurWorkshopId : 3827154403UL;
            candidates.Add(Path.Combine(s.WorkshopPath, id.ToString(CultureInfo.InvariantCulture)));
        }
        candidates.Add(Path.Combine(_localFiles.ModsRoot, "@STALKER_RP"));
        return candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c) && HasFiles(c)) ?? _localFiles.ModsRoot;
    }

    private static bool HasFiles(string? dir)
    {
        try
        {
            // Searches subfolders too and stops at the first file found; null, missing folders and
            // unreadable trees count as empty.
            return Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Compares full paths case-insensitively without trailing separators, so "C:\Mods\" and
    /// "c:\mods" are the same folder.
    /// </summary>
    private static bool SameFolder(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    /// <summary>Переносит папку: на том же диске — переименованием, иначе копией с удалением.</summary>
    private static void MoveFolder(string from, string to)
    {
        // Any existing target is deleted first. On the same root the source is renamed; otherwise
        // each file is copied with its write time and the source deleted. I/O and access errors
        // end the move silently, at whatever step it reached.
        try
        {
            if (Directory.Exists(to)) Directory.Delete(to, true);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(to))!);
            if (string.Equals(Path.GetPathRoot(Path.GetFullPath(from)), Path.GetPathRoot(Path.GetFullPath(to)), StringComparison.OrdinalIgnoreCase))
            {
                Directory.Move(from, to);
                return;
            }
            // The prefix is the source's full path plus one separator, so Substring yields each
            // file's relative path: source "D:\a" and file "D:\a\x\y" give "x\y" under the target.
            var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(from)) + Path.DirectorySeparatorChar;
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetFullPath(file).Substring(prefix.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, true);
                File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(file));
            }
            Directory.Delete(from, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDeleteFolder(string dir)
    {
        try { Directory.Delete(dir, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // --- Список модов ---
    private async Task<IReadOnlyList<WorkshopMod>> ResolveModsAsync(string ip, int port, int[] queryPorts, LauncherSettings s)
    {
        // Asks the server's query ports for its mod list, passing our ids, and caches the answer
        // with a UTC stamp and the server's address. Only ServerUnreachableException is handled;
        // other errors propagate to PlayAsync.
        var server = $"{ip}:{port}";
        try
        {
            var mods = await _serverQuery.GetServerModsAsync(ip, queryPorts, [.. _ourIds]);
            s.CachedMods = [.. mods];
            // Stored in round-trip "o" format, which Ago parses back with RoundtripKind.
            s.CachedModsUtc = DateTime.UtcNow.ToString("o");
            s.CachedModsServer = server;
            _store.Save();
            return mods;
        }
        catch (ServerUnreachableException)
        {
            // Сервер не ответил — берём список с сайта, а без него запомненный для этого сервера.
            StatusText = L.ModsFromSite;
            var fromSite = await ModsFromSiteAsync();
            if (fromSite is { Count: > 0 } got) return got;
            // A cache from another server is not used. The key is ip:port, so the same address on
            // another port counts as a different server. Without a usable list, the original
            // exception is rethrown.
            if (s.CachedMods is not { Count: > 0 } cached || s.CachedModsServer != server) throw;
            StatusText = L.F(L.ServerCachedMods, Ago(s.CachedModsUtc), cached.Count);
            // The cached list is used after a two-second pause that shows its age and mod count.
            await Task.Delay(2000);
            return cached;
        }
    }

    /// <summary>
    /// Список модов с сайта и CDN. Нашу сборку с CDN не добавляем,
    /// если сайт уже её перечисляет.
    /// </summary>
    private async Task<IReadOnlyList<WorkshopMod>?> ModsFromSiteAsync()
    {
        try
        {
            // Combines the site's Workshop list with the CDN's published mods. The CDN entry with
            // our build's name is left out when the site already lists ours by id or name. Any
            // failure except cancellation returns null, which ResolveModsAsync treats like an
            // empty list.
            var workshop = await _api.GetModsAsync();
            var ours = await _cdn.GetPublishedModsAsync();
            var siteHasOurs = workshop.Any(m => _ourIds.Contains(m.Id) || ServerQueryService.IsOurModName(m.Name));
            return workshop
                .Concat(ours.Where(b => !siteHasOurs || !string.Equals(b.Name, "@STALKER_RP", StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Сколько времени прошло — коротко, по-русски.
    /// </summary>
    private static string Ago(string isoUtc)
    {
        // An unparseable stamp reads as "earlier", and a future stamp counts as zero. Parts are
        // truncated: 45 min gives 45 min, 5 h 50 min gives 5 h, and 3.5 days gives 3 days.
        if (!DateTime.TryParse(isoUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when))
            return "ранее";
        var diff = DateTime.UtcNow - when.ToUniversalTime();
        if (diff < TimeSpan.Zero) diff = TimeSpan.Zero;
        return diff.TotalMinutes < 1 ? "только что" : diff.TotalHours < 1 ? $"{(int)diff.TotalMinutes} мин назад"
            : diff.TotalDays < 1 ? $"{(int)diff.TotalHours} ч назад" : $"{(int)diff.TotalDays} дн назад";
    }

    /// <summary>
    /// Скорость загрузки за последние пять секунд; на новом моде или при
    /// откате счётчика замер начинается заново.
    /// </summary>
    private sealed class SpeedMeter
    {
        private readonly Queue<(long At, ulong Bytes)> _samples = new();
        private ulong _last;
        private int _mod = -1;

        /// <summary>Скорость в байтах в секунду; меньше секунды замера — null.</summary>
        public double? Sample(int mod, ulong bytes)
        {
            // Environment.TickCount64 is a monotonic millisecond count, so clock changes do not
            // disturb the rate.
            var now = Environment.TickCount64;
            // Samples reset when the mod index changes or the byte count drops.
            if (mod != _mod || bytes < _last) { _samples.Clear(); _mod = mod; }
            _last = bytes;
            _samples.Enqueue((now, bytes));
            while (_samples.Count > 1 && now - _samples.Peek().At > 5000) _samples.Dequeue();
            var (at, from) = _samples.Peek();
            var span = (now - at) / 1000.0;
            // bytes is never below from, because a drop clears the queue before enqueueing.
            return span < 1 ? null : (bytes - from) / span;
        }
    }
    /// <summary>
    /// A zero total gives no text, and done is capped at total. GB is used once the total reaches 1
    /// GiB, else MB: 512 MiB of 2 GiB passes 0.5 and 2. Speed is added only while incomplete and
    /// with a positive rate.
    /// </summary>
    private static string FormatSize(ulong done, ulong total, double? bytesPerSecond = null)
    {
        if (total == 0) return string.Empty;
        if (done > total) done = total;
        var size = total >= 1_073_741_824
            ? L.F(L.SizeGb, done / 1_073_741_824.0, total / 1_073_741_824.0)
            : L.F(L.SizeMb, done / 1_048_576.0, total / 1_048_576.0);
        return bytesPerSecond is > 0 && done < total ? L.F(L.Speed, size, bytesPerSecond.Value / 1_048_576.0) : size;
    }

    /// <summary>
    /// A static field set up with the class, so the embedded tips are read once per process.
    /// </summary>
    private static readonly string[] Tips = LoadTips();

    /// <summary>Ждём окно игры до трёх минут; подпись меняется каждые три секунды.</summary>
    private async Task<bool> WaitForGameWindowAsync()
    {
        // Polls once a second for at most 180 ticks, checking before each caption change. The
        // caption index moves every third tick and wraps: tick 22 gives 7 % 7 = 0.
        string[] captions = ["Запускаю игру…", "Выхожу в Зону…", "Проверяю снаряжение…", "Прогреваю детектор аномалий…", "Досылаю патрон в патронник…", "Ищу тропу мимо аномалий…", "Зона ждёт, сталкер…"];
        for (var tick = 0; tick < 180; tick++)
        {
            if (GameProcess.IsWindowUp()) return true;
            StatusText = captions[(tick / 3) % captions.Length];
            await Task.Delay(1000);
        }
        return false;
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute hands the link to the system's default handler; any failure is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
