/*
 * Backs the floating shortcut window. It picks one software pack, turns the repository's filtered
 * shortcuts into section and row view models, and builds the grouped software picker. User choices
 * live in SettingsService.Current, and Save is called after each change. View commands go to
 * private methods that change fields, save settings, and then call one or more of three
 * rebuilders: categories, filtered sections or picker sections. Each rebuilder replaces its whole
 * list and raises PropertyChanged for it, while window actions such as close, expand, pin and
 * feedback leave through events, and a background update check drives the version properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using KeyFloat.Core.Models;
using KeyFloat.Core.Services;
using KeyFloat.Win.Services;

namespace KeyFloat.Win.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Group key given to the pinned section of the picker. Its collapsed state is stored in
    /// CollapsedSoftwareGroups under this key, like any other group.
    /// </summary>
    private const string PinnedGroupKey = "__pinned__";
    private readonly ShortcutRepository _repository;
    private readonly SettingsService _settings;
    private readonly SubmissionService _submissions;
    private readonly StartupService _startup;
    private readonly UpdateService _updates;
    /// <summary>
    /// Maps a normalized executable name (no folder, no extension, trimmed) to a software id,
    /// compared case-insensitively. It is built once in the constructor from the packs available on
    /// Windows.
    /// </summary>
    private readonly Dictionary<string, string> _softwareIdByExecutable;

    private SoftwarePack _selectedSoftware;
    private AppLanguage _language;
    private AppTheme _theme;
    private bool _favoriteOnly;
    private bool _isPinned;
    private bool _isExpanded;
    private bool _isSoftwareSearchActive;
    private bool _isStartupEnabled;
    private bool _isCheckingForUpdate;
    private bool _isUpdateAvailable;
    private bool _updateCheckFailed;
    private Version _latestVersion;
    private Uri _updateDownloadUri;
    /// <summary>
    /// "all" means no category filter, and the code compares against it throughout.
    /// </summary>
    private string _selectedCategoryId = "all";
    private string _query = "";
    private string _softwarePickerQuery = "";
    private IReadOnlyList<ShortcutSectionViewModel> _filteredSections = [];
    /// <summary>
    /// Flat list for the view: each section header view model is followed by that section's row
    /// view models, which is why the list is typed as object.
    /// </summary>
    private IReadOnlyList<object> _filteredRows = [];
    private IReadOnlyList<CategoryViewModel> _categories = [];
    private IReadOnlyList<PickerSectionViewModel> _pickerSections = [];

    public MainViewModel(
        ShortcutRepository repository,
        SettingsService settings,
        SubmissionService submissions,
        StartupService startup,
        UpdateService updates)
    {
        _repository = repository;
        _settings = settings;
        _submissions = submissions;
        _startup = startup;
        _updates = updates;
        // Starts equal to the current version, so LatestVersionText has a value before the first
        // check finishes.
        _latestVersion = updates.CurrentVersion;
        _language = settings.Current.Language;
        _theme = settings.Current.Theme;
        _isPinned = settings.Current.IsPinned;
        _isStartupEnabled = startup.IsEnabled;
        // Null collections in loaded settings are replaced with empty ones before anything reads
        // them.
        settings.Current.PinnedSoftwareIds ??= [];
        settings.Current.CollapsedSoftwareGroups ??= new(StringComparer.Ordinal);
        // Pinned ids are cleaned on every start. Ids that no longer resolve or are not available
        // on Windows are dropped, and duplicates are removed while keeping first-occurrence order.
        settings.Current.PinnedSoftwareIds = settings.Current.PinnedSoftwareIds
            .Where(id => repository.FindSoftware(id)?.IsAvailableOnWindows == true)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Selection falls back from the saved id to a fixed default id, then to the first Windows
        // pack. If no pack is available on Windows, First throws and construction fails.
        _selectedSoftware = repository.FindSoftware(settings.Current.SelectedSoftwareId) is { IsAvailableOnWindows: true } selected
            ? selected
            : repository.FindSoftware("figma") is { IsAvailableOnWindows: true } fallback
                ? fallback
                : repository.Software.First(pack => pack.IsAvailableOnWindows);
        // When two packs list the same executable, GroupBy keeps repository order and the first
        // pack wins. Example: C:\Tools\App.EXE and app.exe both normalize to keys that match App
        // in any case.
        _softwareIdByExecutable = repository.Software
            .Where(pack => pack.IsAvailableOnWindows)
            .SelectMany(pack => pack.WindowsExecutableNames.Select(name => (Executable: NormalizeExecutable(name), pack.Id)))
            .GroupBy(entry => entry.Executable, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Id, StringComparer.OrdinalIgnoreCase);

        ToggleLanguageCommand = new RelayCommand(_ => ToggleLanguage());
        ToggleThemeCommand = new RelayCommand(_ => ToggleTheme());
        TogglePinCommand = new RelayCommand(_ => TogglePin());
        // Only requests the opposite state. IsExpanded changes when the view calls SetExpanded
        // back.
        ToggleExpansionCommand = new RelayCommand(_ => ExpansionRequested?.Invoke(!_isExpanded));
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
        // A null parameter selects all categories.
        SelectCategoryCommand = new RelayCommand(parameter => SelectCategory((string)parameter ?? "all"));
        SelectSoftwareCommand = new RelayCommand(parameter => SelectSoftware(parameter as SoftwarePack));
        ToggleFavoriteCommand = new RelayCommand(parameter => ToggleFavorite(parameter as ShortcutRowViewModel));
        // Accepts a bool or its string form. Anything that does not parse as true turns the
        // favorite filter off.
        SetFavoriteFilterCommand = new RelayCommand(parameter =>
            SetFavoriteFilter(bool.TryParse(parameter?.ToString(), out var enabled) && enabled));
        PickerEntryCommand = new RelayCommand(parameter => ActivatePickerEntry(parameter as PickerEntryViewModel));
        ToggleSoftwarePinCommand = new RelayCommand(parameter => ToggleSoftwarePin(parameter as PickerEntryViewModel));
        TogglePickerSectionCommand = new RelayCommand(parameter => TogglePickerSection(parameter as PickerSectionViewModel));
        // Sets the flag first so the search box is active before the view is asked to focus it.
        ActivateSoftwareSearchCommand = new RelayCommand(_ =>
        {
            IsSoftwareSearchActive = true;
            SoftwareSearchFocusRequested?.Invoke();
        });
        ClearSoftwareSearchCommand = new RelayCommand(_ => SoftwarePickerQuery = "");
        OpenFeedbackCommand = new RelayCommand(_ => FeedbackRequested?.Invoke(this, EventArgs.Empty));
        VersionActionCommand = new RelayCommand(_ => VersionAction());
        // Fire-and-forget: the task is discarded, and the errors it handles appear through the
        // update properties.
        CheckForUpdatesCommand = new RelayCommand(_ => _ = CheckForUpdatesAsync());
        // Runs after every command exists, and raises the initial text notifications and the three
        // list builds.
        RebuildLocalizedState();
        ThemeService.Apply(_theme);
        // Starts an update check during construction without awaiting it.
        _ = CheckForUpdatesAsync();
    }

    public event Action<bool> ExpansionRequested;
    public event EventHandler CloseRequested;
    public event EventHandler SoftwareSelected;
    public event Action<string> SoftwareRequestRequested;
    public event EventHandler FeedbackRequested;
    public event EventHandler ThemeChanged;
    public event EventHandler PinChanged;
    public event Action SoftwareSearchFocusRequested;
    public event Action<string> StartupSettingFailed;
    public event Action<string> UpdateActionFailed;

    public ICommand ToggleLanguageCommand { get; }
    public ICommand ToggleThemeCommand { get; }
    public ICommand TogglePinCommand { get; }
    public ICommand ToggleExpansionCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand SelectCategoryCommand { get; }
    public ICommand SelectSoftwareCommand { get; }
    public ICommand ToggleFavoriteCommand { get; }
    public ICommand SetFavoriteFilterCommand { get; }
    public ICommand PickerEntryCommand { get; }
    public ICommand ToggleSoftwarePinCommand { get; }
    public ICommand TogglePickerSectionCommand { get; }
    public ICommand ActivateSoftwareSearchCommand { get; }
    public ICommand ClearSoftwareSearchCommand { get; }
    public ICommand OpenFeedbackCommand { get; }
    public ICommand VersionActionCommand { get; }
    public ICommand CheckForUpdatesCommand { get; }

    public SoftwarePack SelectedSoftware => _selectedSoftware;
    public AppLanguage Language => _language;
    public AppTheme Theme => _theme;
    public bool IsDarkTheme => Theme == AppTheme.Dark;
    public bool IsLightTheme => Theme == AppTheme.Light;
    public bool IsChinese => _language == AppLanguage.Chinese;
    public bool IsEnglish => _language == AppLanguage.English;
    public bool IsStartupEnabled
    {
        get => _isStartupEnabled;
        set
        {
            if (_isStartupEnabled == value)
            {
                return;
            }

            // The backing field changes only after Windows accepts the setting. On failure,
            // PropertyChanged is still raised with the old value, so a bound toggle that already
            // flipped in the UI reverts.
            if (!_startup.TrySetEnabled(value, out var error))
            {
                OnPropertyChanged(nameof(IsStartupEnabled));
                StartupSettingFailed?.Invoke(error ?? "Windows rejected the startup setting.");
                return;
            }

            SetProperty(ref _isStartupEnabled, value);
            // StartupStateText depends on this flag, so it is re-notified by hand.
            OnPropertyChanged(nameof(StartupStateText));
        }
    }
    public bool IsPinned
    {
        get => _isPinned;
        private set
        {
            // The glyph and tooltip are re-notified only when SetProperty reports a real change.
            if (!SetProperty(ref _isPinned, value))
            {
                return;
            }
            OnPropertyChanged(nameof(PinGlyph));
            OnPropertyChanged(nameof(PinToolTip));
        }
    }
    public bool IsExpanded
    {
        get => _isExpanded;
        private set
        {
            if (!SetProperty(ref _isExpanded, value))
            {
                return;
            }
            OnPropertyChanged(nameof(ExpansionGlyph));
            OnPropertyChanged(nameof(ExpansionToolTip));
        }
    }
    public string Query
    {
        get => _query;
        set
        {
            // Every change rebuilds the filtered sections, so each keystroke re-runs the
            // repository filter.
            if (!SetProperty(ref _query, value))
            {
                return;
            }
            RebuildFilteredSections();
        }
    }
    public string SoftwarePickerQuery
    {
        get => _softwarePickerQuery;
        set
        {
            if (!SetProperty(ref _softwarePickerQuery, value))
            {
                return;
            }
            // Rebuilds the picker sections. An empty query also restores collapsing and the add
            // entries.
            RebuildPickerSections();
            OnPropertyChanged(nameof(HasSoftwarePickerQuery));
        }
    }
    public bool HasSoftwarePickerQuery => !string.IsNullOrWhiteSpace(_softwarePickerQuery);
    public bool IsCheckingForUpdate => _isCheckingForUpdate;
    public bool IsUpdateAvailable => _isUpdateAvailable;
    public bool UpdateCheckFailed => _updateCheckFailed;
    public bool IsVersionActionEnabled => !_isCheckingForUpdate;
    /// <summary>
    /// Fixed, untranslated state names, checked in order: checking beats failed, and failed beats
    /// available.
    /// </summary>
    public string UpdateAutomationStatus => IsCheckingForUpdate
        ? "Checking"
        : UpdateCheckFailed
            ? "CheckFailed"
            : IsUpdateAvailable ? "UpdateAvailable" : "UpToDate";
    public bool IsSoftwareSearchActive
    {
        get => _isSoftwareSearchActive;
        set => SetProperty(ref _isSoftwareSearchActive, value);
    }
    public bool FavoriteOnly
    {
        get => _favoriteOnly;
        set
        {
            if (!SetProperty(ref _favoriteOnly, value))
            {
                return;
            }
            OnPropertyChanged(nameof(AllFilterActive));
            OnPropertyChanged(nameof(FavoriteFilterActive));
            RebuildFilteredSections();
        }
    }
    /// <summary>
    /// True only when neither favorites nor a category narrows the list. It is re-notified whenever
    /// either of them changes.
    /// </summary>
    public bool AllFilterActive => !FavoriteOnly && _selectedCategoryId == "all";
    public bool FavoriteFilterActive => FavoriteOnly;
    public IReadOnlyList<ShortcutSectionViewModel> FilteredSections => _filteredSections;
    public IReadOnlyList<object> FilteredRows => _filteredRows;
    public IReadOnlyList<CategoryViewModel> Categories => _categories;
    public IReadOnlyList<PickerSectionViewModel> PickerSections => _pickerSections;
    /// <summary>
    /// Counts shortcut rows only, not section headers.
    /// </summary>
    public int ShownCount => _filteredSections.Sum(section => section.Items.Count);
    public string ShownCountText => IsChinese ? $"{ShownCount} 项" : $"{ShownCount} items";
    public string ResultTitle
    {
        get
        {
            // A non-blank query takes precedence over both the favorite filter and the category
            // title.
            if (string.IsNullOrWhiteSpace(Query))
            {
                if (FavoriteOnly)
                {
                    return IsChinese ? "已收藏快捷键" : "Favorite shortcuts";
                }
                // A category id that the selected pack lacks yields an empty title.
                return _selectedCategoryId == "all"
                    ? IsChinese ? "全部快捷键" : "All shortcuts"
                    : _selectedSoftware.Categories.FirstOrDefault(category => category.Id == _selectedCategoryId)?.Title(_language) ?? "";
            }
            return IsChinese ? $"搜索结果 · “{Query}”" : $"Search results · “{Query}”";
        }
    }

    public string CompanionText => IsChinese ? "快捷键助手" : "Shortcut companion";
    public string LibraryText => IsChinese ? "快捷键库" : "Shortcut library";
    public string SearchPlaceholder => IsChinese ? "搜索命令、工具或按键" : "Search commands, tools or keys";
    public string AllText => IsChinese ? "全部" : "All";
    public string FavoritesText => IsChinese ? "收藏" : "Favorites";
    public string PlatformText => IsChinese ? "仅 Windows" : "Windows only";
    public string CollapseText => IsChinese ? "收起" : "collapse";
    public string SearchText => IsChinese ? "搜索" : "search";
    public string FeedbackText => IsChinese ? "问题反馈" : "Feedback";
    public string ChooseSoftwareText => IsChinese ? "选择软件" : "Choose software";
    public string SwitchLibraryText => IsChinese ? "切换当前快捷键库" : "Switch the shortcut library";
    public string SoftwareSearchPlaceholder => IsChinese ? "搜索软件名称" : "Search software";
    public string StartupText => IsChinese ? "开机自动启动" : "Run at Windows startup";
    public string StartupDescription => IsChinese ? "登录 Windows 后自动打开 KeyFloat" : "Open KeyFloat after you sign in";
    public string StartupStateText => IsStartupEnabled ? IsChinese ? "已开启" : "On" : IsChinese ? "已关闭" : "Off";
    public string PickerFooterText => IsChinese
        ? "快捷键库已按办公、设计、工程、开发与媒体等场景分类。"
        : "Shortcut packs are grouped by office, design, engineering, development, media, and more.";
    public string LanguageButtonText => IsChinese ? "EN" : "中";
    public string ThemeToolTip => IsChinese
        ? Theme == AppTheme.Dark ? "切换到浅色模式" : "切换到深色模式"
        : Theme == AppTheme.Dark ? "Switch to light mode" : "Switch to dark mode";
    public string PinGlyph => IsPinned ? "\uE718" : "\uE77A";
    public string PinToolTip { get => IsChinese ? (IsPinned ? "取消钉住窗口" : "钉住窗口") : (IsPinned ? "Unpin window" : "Pin window"); }
    public string ExpansionGlyph => IsExpanded ? "\uE70E" : "\uE70D";
    public string ExpansionToolTip { get => IsChinese ? (IsExpanded ? "收起快捷键面板" : "展开快捷键面板") : (IsExpanded ? "Collapse shortcut panel" : "Expand shortcut panel"); }
    public string CloseToolTip => IsChinese ? "关闭窗口" : "Close window";
    public string EmptyTitle => FavoriteOnly ? IsChinese ? "还没有收藏快捷键" : "No favorite shortcuts yet" : IsChinese ? "没有找到快捷键" : "No shortcuts found";
    public string EmptyMessage => FavoriteOnly ? IsChinese ? "点击星标收藏常用命令。" : "Use the star to keep common commands here." : IsChinese ? "试试搜索中文、英文或具体按键。" : "Try a command, tool, or key.";
    public string PinnedSoftwareText => IsChinese ? "置顶" : "Pinned";
    public string VersionTitle => IsChinese ? "版本信息" : "Version information";
    /// <summary>
    /// Shows only major.minor.build, through FormatVersion.
    /// </summary>
    public string CurrentVersionText => (IsChinese ? "当前版本  v" : "Current version  v") + FormatVersion(_updates.CurrentVersion);
    public string LatestVersionText => (IsChinese ? "最新版本  v" : "Latest version  v") + FormatVersion(_latestVersion);
    /// <summary>
    /// Uses the same priority as UpdateAutomationStatus, but localized.
    /// </summary>
    public string UpdateStatusText => IsCheckingForUpdate
        ? IsChinese ? "正在检查更新…" : "Checking for updates..."
        : UpdateCheckFailed
            ? IsChinese ? "暂时无法连接更新服务" : "The update service is temporarily unavailable"
            : IsUpdateAvailable
                ? IsChinese ? "发现新版本，可以立即下载" : "A new version is ready to download"
                : IsChinese ? "当前已是最新版本" : "KeyFloat is up to date";
    /// <summary>
    /// Has no failure branch. After a failed check IsUpdateAvailable is false, so the button offers
    /// to check again.
    /// </summary>
    public string VersionActionText => IsCheckingForUpdate
        ? IsChinese ? "检查中" : "Checking"
        : IsUpdateAvailable
            ? IsChinese ? "下载更新" : "Download update"
            : IsChinese ? "重新检查" : "Check again";

    /// <summary>
    /// Called by the view once the window has actually expanded or collapsed. It does not raise
    /// ExpansionRequested.
    /// </summary>
    public void SetExpanded(bool expanded) => IsExpanded = expanded;

    public void SetLanguage(AppLanguage language)
    {
        // An unchanged language saves nothing and rebuilds nothing.
        if (_language == language)
        {
            return;
        }
        _language = language;
        _settings.Current.Language = language;
        _settings.Save();
        RebuildLocalizedState();
    }

    public void DismissSoftwareSearch() => IsSoftwareSearchActive = false;

    public void ResetSoftwarePicker()
    {
        // Clearing the query rebuilds the picker before the search box is hidden.
        SoftwarePickerQuery = "";
        IsSoftwareSearchActive = false;
    }

    public void SelectForegroundProcess(string processName)
    {
        // Automatic switching to the foreground app is skipped while the panel is expanded, so the
        // list does not change under the user.
        if (IsExpanded || string.IsNullOrWhiteSpace(processName))
        {
            return;
        }
        var executable = NormalizeExecutable(processName);
        // Unknown executables leave the selection unchanged. The switch passes notify false, so
        // SoftwareSelected is raised only for choices the user makes.
        if (_softwareIdByExecutable.TryGetValue(executable, out var softwareId))
        {
            SelectSoftware(_repository.FindSoftware(softwareId), notify: false);
        }
    }

    /// <summary>
    /// The group goes in the slot where SaveFeedback passes the selected software id. The language
    /// code is "zh" or "en", from the current UI language.
    /// </summary>
    public void SaveSoftwareRequest(string group, string name, string contact) =>
        _submissions.Save("software-request", name, contact, group, IsChinese ? "zh" : "en");

    public void SaveFeedback(string message, string contact) =>
        _submissions.Save("feedback", message, contact, _selectedSoftware.Id, IsChinese ? "zh" : "en");

    private void ToggleLanguage() => SetLanguage(IsChinese ? AppLanguage.English : AppLanguage.Chinese);
    private void ToggleTheme()
    {
        // The choice is saved and applied before the notifications, so ThemeChanged listeners see
        // the new theme already in place.
        _theme = Theme == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
        _settings.Current.Theme = _theme;
        _settings.Save();
        ThemeService.Apply(_theme);
        OnPropertyChanged(nameof(Theme));
        OnPropertyChanged(nameof(IsDarkTheme));
        OnPropertyChanged(nameof(IsLightTheme));
        OnPropertyChanged(nameof(ThemeToolTip));
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    private void TogglePin()
    {
        // The setter raises the glyph and tooltip notifications. The new value is then saved, and
        // PinChanged lets the view update the window.
        IsPinned = !IsPinned;
        _settings.Current.IsPinned = IsPinned;
        _settings.Save();
        PinChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ToggleSoftwarePin(PickerEntryViewModel entry)
    {
        var software = entry?.Software;
        if (software is null || !software.IsAvailableOnWindows)
        {
            return;
        }
        var pinned = _settings.Current.PinnedSoftwareIds;
        // Unpinning removes every copy of the id. Pinning inserts at index 0, so the most recently
        // pinned pack heads the pinned section.
        if (pinned.Contains(software.Id, StringComparer.Ordinal))
        {
            pinned.RemoveAll(id => string.Equals(id, software.Id, StringComparison.Ordinal));
        }
        else
        {
            pinned.Insert(0, software.Id);
        }
        _settings.Save();
        RebuildPickerSections();
    }

    private void TogglePickerSection(PickerSectionViewModel section)
    {
        if (section is null || !section.CanCollapse)
        {
            return;
        }

        var collapsed = _settings.Current.CollapsedSoftwareGroups;
        // Add reports false when the group is already collapsed, and then the group is removed, so
        // one call toggles the state.
        if (!collapsed.Add(section.Group))
        {
            collapsed.Remove(section.Group);
        }
        _settings.Save();
        RebuildPickerSections();
    }

    private async Task CheckForUpdatesAsync()
    {
        // Re-entry guard: a second check while one is running returns at once. The flag is set
        // before the first await, so a later call on the same thread always sees it.
        if (_isCheckingForUpdate)
        {
            return;
        }
        _isCheckingForUpdate = true;
        _updateCheckFailed = false;
        // Notifies before awaiting, so the view shows the checking state and disables the version
        // button.
        NotifyUpdateState();
        try
        {
            var result = await _updates.CheckAsync();
            _latestVersion = result.LatestVersion;
            _updateDownloadUri = result.DownloadUri;
            _isUpdateAvailable = result.IsUpdateAvailable;
        }
        catch (Exception exception) when (exception is System.Net.Http.HttpRequestException
            or System.IO.IOException
            or System.IO.InvalidDataException
            or TaskCanceledException
            or UriFormatException)
        {
            // Only network, IO, data, cancellation and URI errors mark the check as failed and
            // reset the latest version to the current one. Other exception types are not caught
            // here.
            _updateCheckFailed = true;
            _isUpdateAvailable = false;
            _updateDownloadUri = null;
            _latestVersion = _updates.CurrentVersion;
        }
        finally
        {
            // Runs on every exit, so the busy flag is cleared and the final state is shown.
            _isCheckingForUpdate = false;
            NotifyUpdateState();
        }
    }

    private void VersionAction()
    {
        if (_isCheckingForUpdate)
        {
            return;
        }
        // With no update or no download address, the button acts as "check again".
        if (!_isUpdateAvailable || _updateDownloadUri is null)
        {
            _ = CheckForUpdatesAsync();
            return;
        }
        try
        {
            _updates.OpenDownload(_updateDownloadUri);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only InvalidOperationException and Win32Exception from opening the download become
            // this localized message through UpdateActionFailed.
            UpdateActionFailed?.Invoke(IsChinese
                ? "无法打开更新下载页"
                : "Windows could not open the update download");
        }
    }

    private void NotifyUpdateState()
    {
        OnPropertyChanged(nameof(IsCheckingForUpdate));
        OnPropertyChanged(nameof(IsUpdateAvailable));
        OnPropertyChanged(nameof(UpdateCheckFailed));
        OnPropertyChanged(nameof(IsVersionActionEnabled));
        OnPropertyChanged(nameof(LatestVersionText));
        OnPropertyChanged(nameof(UpdateStatusText));
        OnPropertyChanged(nameof(VersionActionText));
        OnPropertyChanged(nameof(UpdateAutomationStatus));
    }

    private void SelectCategory(string id)
    {
        // An id that is not a category of the selected pack falls back to all.
        if (id != "all" && !_selectedSoftware.Categories.Any(category => category.Id == id))
        {
            id = "all";
        }
        // Choosing the active category again turns it off. Example: with "edit" selected, the
        // command with "edit" gives "all", and with "view" gives "view". The favorite filter stays
        // as it was.
        _selectedCategoryId = id != "all" && id == _selectedCategoryId ? "all" : id;
        OnPropertyChanged(nameof(AllFilterActive));
        RebuildCategories();
        RebuildFilteredSections();
    }

    private void SetFavoriteFilter(bool favoriteOnly)
    {
        // Switching to All clears a chosen category even when favorites were already off, while
        // switching to Favorites keeps the category. Example: favorites off, category "view",
        // parameter false gives clearsCategory true and changesFilter false, so only the category
        // resets.
        var clearsCategory = !favoriteOnly && _selectedCategoryId != "all";
        var changesFilter = _favoriteOnly != favoriteOnly;
        if (!clearsCategory && !changesFilter)
        {
            return;
        }
        if (clearsCategory)
        {
            _selectedCategoryId = "all";
        }
        if (changesFilter)
        {
            // Writes the field instead of going through the FavoriteOnly setter, so the list is
            // rebuilt once, at the end.
            _favoriteOnly = favoriteOnly;
            OnPropertyChanged(nameof(FavoriteOnly));
            OnPropertyChanged(nameof(FavoriteFilterActive));
        }
        OnPropertyChanged(nameof(AllFilterActive));
        if (clearsCategory)
        {
            RebuildCategories();
        }
        RebuildFilteredSections();
    }

    private void SelectSoftware(SoftwarePack software, bool notify = true)
    {
        // Null, non-Windows or already-selected packs are ignored, so selecting the current pack
        // keeps its filters.
        if (software is null || !software.IsAvailableOnWindows || software.Id == _selectedSoftware.Id)
        {
            return;
        }
        // Fields are written directly rather than through the Query and FavoriteOnly setters,
        // which would each rebuild the list. One rebuild follows the manual notifications.
        _selectedSoftware = software;
        _selectedCategoryId = "all";
        _query = "";
        _favoriteOnly = false;
        _settings.Current.SelectedSoftwareId = software.Id;
        _settings.Save();
        OnPropertyChanged(nameof(SelectedSoftware));
        OnPropertyChanged(nameof(Query));
        OnPropertyChanged(nameof(FavoriteOnly));
        OnPropertyChanged(nameof(AllFilterActive));
        OnPropertyChanged(nameof(FavoriteFilterActive));
        RebuildCategories();
        RebuildFilteredSections();
        if (notify)
        {
            SoftwareSelected?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ToggleFavorite(ShortcutRowViewModel row)
    {
        if (row is null)
        {
            return;
        }
        // Favorites are keyed by both software id and item id, so the same item id in two packs is
        // tracked separately.
        var key = ShortcutRepository.FavoriteKey(_selectedSoftware.Id, row.Item.Id);
        // Add returning false means the key was already a favorite, so it is removed instead.
        if (!_settings.Current.Favorites.Add(key))
        {
            _settings.Current.Favorites.Remove(key);
        }
        _settings.Save();
        // The rebuild refreshes each row's star state, and drops the row when the favorite filter
        // is on.
        RebuildFilteredSections();
    }

    private void ActivatePickerEntry(PickerEntryViewModel entry)
    {
        if (entry is null)
        {
            return;
        }
        // The add entry at the end of each group asks the view to open a software request for that
        // group instead of selecting anything.
        if (entry.IsAdd)
        {
            SoftwareRequestRequested?.Invoke(entry.Group);
            return;
        }
        var software = entry.Software;
        if (software is not null && software.IsAvailableOnWindows)
        {
            SelectSoftware(software);
        }
    }

    private void RebuildLocalizedState()
    {
        // Every language-dependent property is notified here. A new localized property must be
        // added to this list, or it keeps its old text after a switch.
        foreach (var name in new[]
        {
            nameof(Language), nameof(IsChinese), nameof(IsEnglish), nameof(CompanionText), nameof(LibraryText),
            nameof(SearchPlaceholder), nameof(AllText), nameof(FavoritesText), nameof(PlatformText),
            nameof(CollapseText), nameof(SearchText), nameof(FeedbackText), nameof(ChooseSoftwareText),
            nameof(SwitchLibraryText), nameof(SoftwareSearchPlaceholder), nameof(LanguageButtonText),
            nameof(ThemeToolTip), nameof(PinToolTip), nameof(ExpansionToolTip), nameof(CloseToolTip),
            nameof(EmptyTitle), nameof(EmptyMessage), nameof(PickerFooterText), nameof(StartupText),
            nameof(StartupDescription), nameof(StartupStateText), nameof(PinnedSoftwareText),
            nameof(VersionTitle), nameof(CurrentVersionText), nameof(LatestVersionText), nameof(UpdateStatusText),
            nameof(VersionActionText)
        })
        {
            OnPropertyChanged(name);
        }
        // The lists hold localized titles captured when they were built, so they are rebuilt
        // rather than only notified.
        RebuildCategories();
        RebuildPickerSections();
        RebuildFilteredSections();
    }

    private void RebuildCategories()
    {
        // The all entry comes first, followed by the pack's categories in their order.
        var all = new CategoryViewModel("all", IsChinese ? "全部分类" : "All categories", _selectedCategoryId == "all");
        _categories = new List<CategoryViewModel> { all }
            .Concat(_selectedSoftware.Categories.Select(category => new CategoryViewModel(
                category.Id, category.Title(_language), category.Id == _selectedCategoryId)))
            .ToArray();
        OnPropertyChanged(nameof(Categories));
    }

    private void RebuildFilteredSections()
    {
        // The repository applies the category, query and favorite filters. Here each section
        // becomes a view model with an upper-cased localized title, and each row carries its
        // localized title, keys and favorite state.
        _filteredSections = _repository.Filter(
                _selectedSoftware,
                _selectedCategoryId,
                Query,
                FavoriteOnly,
                _settings.Current.Favorites)
            .Select(section => new ShortcutSectionViewModel(
                section.Category.Title(_language).ToUpperInvariant(),
                section.Items.Select(item => new ShortcutRowViewModel(
                    item,
                    item.Title(_language),
                    item.Keys(_language),
                    _settings.Current.Favorites.Contains(ShortcutRepository.FavoriteKey(_selectedSoftware.Id, item.Id))))
                    .ToArray()))
            .ToArray();
        // Flattens the sections for the list view. Example: sections with 3 and 2 items give 7
        // rows (2 headers, 5 items), while ShownCount is 5.
        var rows = new List<object>();
        foreach (var section in _filteredSections)
        {
            rows.Add(new ShortcutSectionHeaderViewModel(section.Title));
            rows.AddRange(section.Items);
        }
        _filteredRows = rows;
        // The result title and empty-state texts depend on the filter, so they are refreshed with
        // the lists.
        OnPropertyChanged(nameof(FilteredSections));
        OnPropertyChanged(nameof(FilteredRows));
        OnPropertyChanged(nameof(ShownCount));
        OnPropertyChanged(nameof(ShownCountText));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyMessage));
    }

    private void RebuildPickerSections()
    {
        // The query is normalized and split on spaces. A pack matches only if every token appears
        // in its normalized name plus id; for example, tokens "foo" and "bar" require both
        // substrings.
        var query = ShortcutRepository.Normalize(_softwarePickerQuery);
        var queryTokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var collapsedGroups = _settings.Current.CollapsedSoftwareGroups;
        // Groups can be collapsed only when there is no query, so search results are never hidden
        // inside a collapsed section.
        var canCollapse = query.Length == 0;
        PickerEntryViewModel CreateEntry(SoftwarePack software)
        {
            var pinned = _settings.Current.PinnedSoftwareIds.Contains(software.Id, StringComparer.Ordinal);
            return PickerEntryViewModel.ForSoftware(
                software,
                IsChinese ? $"{software.ShortcutCount} 项" : $"{software.ShortcutCount} items",
                pinned,
                IsChinese ? pinned ? "取消置顶" : "置顶软件" : pinned ? "Unpin software" : "Pin software");
        }
        PickerSectionViewModel CreateSection(
            string group,
            string title,
            int count,
            IReadOnlyList<PickerEntryViewModel> entries,
            bool isPinnedSection)
        {
            var collapsed = canCollapse && collapsedGroups.Contains(group);
            return new PickerSectionViewModel(
                group,
                title,
                count,
                entries,
                collapsed,
                canCollapse,
                isPinnedSection,
                IsChinese ? collapsed ? "展开分类" : "折叠分类" : collapsed ? "Expand category" : "Collapse category");
        }
        var sections = new List<PickerSectionViewModel>();
        // Pinned ids that no longer resolve or are not available on Windows are skipped here,
        // without changing settings.
        var pinnedSoftware = _settings.Current.PinnedSoftwareIds
            .Select(id => _repository.FindSoftware(id))
            .OfType<SoftwarePack>()
            .Where(software => software.IsAvailableOnWindows)
            .ToArray();
        var pinnedEntries = pinnedSoftware
            .Where(software => queryTokens.Length == 0 || queryTokens.All(token =>
                ShortcutRepository.Normalize(software.Name + " " + software.Id).Contains(token, StringComparison.Ordinal)))
            .Select(CreateEntry)
            .ToArray();
        // The pinned section appears only when at least one pinned pack matches, and its count is
        // all pinned packs, not just the matches. Pinned packs also still appear in their own
        // group.
        if (pinnedEntries.Length > 0)
        {
            sections.Add(CreateSection(PinnedGroupKey, PinnedSoftwareText, pinnedSoftware.Length, pinnedEntries, true));
        }

        foreach (var groupSection in _repository.GroupedSoftware)
        {
            var packs = groupSection.Software.Where(software => software.IsAvailableOnWindows).ToArray();
            var entries = packs
                .Where(software => queryTokens.Length == 0 || queryTokens.All(token =>
                    ShortcutRepository.Normalize(software.Name + " " + software.Id).Contains(token, StringComparison.Ordinal)))
                .Select(CreateEntry)
                .ToList();
            // The add entry is offered only when browsing without a query.
            if (query.Length == 0)
            {
                entries.Add(PickerEntryViewModel.ForAdd(groupSection.Group));
            }
            // Groups with no Windows packs are dropped. With no query the add entry keeps entries
            // non-empty, so only a search can hide a group that has packs.
            if (packs.Length > 0 && entries.Count > 0)
            {
                sections.Add(CreateSection(groupSection.Group, GroupTitle(groupSection.Group, _language), packs.Length, entries, false));
            }
        }
        _pickerSections = sections;
        OnPropertyChanged(nameof(PickerSections));
    }

    private static string FormatVersion(Version version) => $"{version.Major}.{version.Minor}.{version.Build}";
    /// <summary>
    /// Strips any directory and extension, then trims, so a full path and a bare process name map
    /// to the same key.
    /// </summary>
    private static string NormalizeExecutable(string value) => System.IO.Path.GetFileNameWithoutExtension(value).Trim();

    /// <summary>
    /// Localized title for a picker group key. Any key not listed gets a combined
    /// browser-and-productivity title in either language.
    /// </summary>
    public static string GroupTitle(string group, AppLanguage language) =>
        (group, language == AppLanguage.Chinese) switch
        {
            ("office", true) => "办公软件",
            ("office", false) => "Office",
            ("study", true) => "学习与科研",
            ("study", false) => "Study & Research",
            ("design", true) => "设计创意",
            ("design", false) => "Design",
            ("media", true) => "媒体制作",
            ("media", false) => "Media",
            ("architecture", true) => "建筑设计",
            ("architecture", false) => "Architecture",
            ("engineering", true) => "工程制图",
            ("engineering", false) => "Engineering",
            ("modeling", true) => "三维与动画",
            ("modeling", false) => "3D & Animation",
            ("simulation", true) => "仿真与计算",
            ("simulation", false) => "Simulation",
            ("development", true) => "软件开发",
            ("development", false) => "Development",
            ("versionControl", true) => "版本控制与 DevOps",
            ("versionControl", false) => "Version Control & DevOps",
            ("databaseAPI", true) => "数据库与 API",
            ("databaseAPI", false) => "Database & API",
            ("dataAI", true) => "数据与智能",
            ("dataAI", false) => "Data & AI",
            ("electronics", true) => "电子与电气",
            ("electronics", false) => "Electronics & Electrical",
            ("biology", true) => "生物科学",
            ("biology", false) => "Biological Science",
            ("chemistry", true) => "化学与材料",
            ("chemistry", false) => "Chemistry & Materials",
            ("medical", true) => "医学影像",
            ("medical", false) => "Medical Imaging",
            ("gameDevelopment", true) => "游戏开发",
            ("gameDevelopment", false) => "Game Development",
            ("collaboration", true) => "协作与项目管理",
            ("collaboration", false) => "Collaboration & Projects",
            ("browser", true) => "浏览器",
            ("browser", false) => "Browsers",
            ("windowsUtility", true) => "Windows 效率工具",
            ("windowsUtility", false) => "Windows Utilities",
            (_, true) => "浏览器与效率工具",
            _ => "Browsers & Productivity"
        };
}
