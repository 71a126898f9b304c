/*
 * Backs the settings page: the constructor discovers installed shells and editors, restores the
 * saved shell choice and font size, reads system info and subscribes to language changes. Most
 * setters write through by loading the current settings and saving a copy with one field changed,
 * and notify only when the value actually changes. The update check and the install share
 * IsCheckingForUpdates as a busy flag, and the install uses the offer stored by the last check.
 * Storage figures come from a dry-run sweep, and cleanup runs a real sweep and then measures
 * again.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Settings;
using NorlaRix.Core.Storage;
using NorlaRix.Core.Watching;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorlaRix.Desktop.ViewModels.Pages;

public sealed partial class SettingsViewModel : PageViewModelBase
{
    private readonly ISettingsStore _settingsStore;
    private readonly ThemeManager _theme;
    private readonly IFileWatcher _watcher;
    private readonly DemoProjectService _demo;
    private readonly IndexSweeper _sweeper;
    private readonly IUpdateService _updates;
    /// <summary>
    /// Offer from the last update check; null means there is nothing to install.
    /// </summary>
    private AvailableUpdate? _offer;
    [ObservableProperty] private bool _isCheckingForUpdates;
    [ObservableProperty] private string _updateStatus = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasOffer))] private string _offeredVersion = string.Empty;
    [ObservableProperty] private bool _offerIsOutsideUpdateWindow;
    private readonly ITerminalSessionFactory _terminals;
    /// <summary>
    /// Index into Shells, not a shell id.
    /// </summary>
    private int _selectedShellIndex;

    public SettingsViewModel(ISettingsStore settingsStore, ThemeManager theme, IFileWatcher watcher,
        IEditorCatalog editors, IShellCatalog shells, ITerminalSessionFactory terminals,
        ISystemInfoProvider systemInfo, IUpdateService updates, IndexSweeper sweeper, DemoProjectService demo)
    {
        _demo = demo;
        _sweeper = sweeper;
        _updates = updates;
        _terminals = terminals;
        // Shells must be filled before the saved shell is looked up below.
        foreach (var shell in shells.DiscoverInstalled()) { Shells.Add(shell); }
        var saved = settingsStore.Load();
        // FindIndex returns -1 when the saved shell is not installed, and Max turns that into 0,
        // the first discovered shell.
        _selectedShellIndex = Math.Max(0, Shells.ToList().FindIndex(sh =>
            string.Equals(sh.Id, saved.DefaultShell, StringComparison.OrdinalIgnoreCase)));
        // Sets the backing field directly so restoring the value does not save it again; a saved
        // 40 becomes 32.
        _terminalFontSize = Math.Clamp(saved.TerminalFontSize, 8, 32);
        _settingsStore = settingsStore;
        _theme = theme;
        _watcher = watcher;
        Editors = new System.Collections.ObjectModel.ObservableCollection<Core.Models.InstalledEditor>(editors.DiscoverInstalled());
        HasEditors = Editors.Count > 0;

        var info = systemInfo.Get();
        OsName = info.OsName;
        OsVersion = info.OsVersion;
        Architecture = info.Architecture;
        RuntimeVersion = info.RuntimeVersion;
        // The language commands raise nothing themselves, so IsEnglish and IsFrench refresh only
        // through this static event.
        LocalizationManager.LanguageChanged += OnLanguageChanged;
    }

    public string AppVersion => BuildInfo.Version;
    public bool CanCheckForUpdates => _updates.IsSupported;
    public bool HasOffer => !string.IsNullOrEmpty(OfferedVersion);

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // Returns at once if a check or install is still running.
        if (IsCheckingForUpdates) { return; }
        IsCheckingForUpdates = true;
        try
        {
            var offer = await _updates.CheckAsync();
            _offer = offer;
            // An empty string makes HasOffer false, which is notified along with OfferedVersion.
            OfferedVersion = offer?.Version ?? string.Empty;
            OfferIsOutsideUpdateWindow = offer?.IsOutsideUpdateWindow ?? false;
            UpdateStatus = offer is null
                ? Loc.Get("Settings_Update_UpToDate")
                : Loc.Format("Settings_Update_Available", offer.Version);
        }
        finally { IsCheckingForUpdates = false; }
    }

    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        var offer = _offer;
        // Copies the field into a local so the same offer is used across the await.
        if (offer is null || IsCheckingForUpdates) { return; }
        IsCheckingForUpdates = true;
        try
        {
            var handedOff = await _updates.DownloadAndInstallAsync(offer);
            // The status changes only on failure.
            if (!handedOff) { UpdateStatus = Loc.Get("Settings_Update_Failed"); }
        }
        finally { IsCheckingForUpdates = false; }
    }

    public System.Collections.ObjectModel.ObservableCollection<Core.Models.InstalledShell> Shells { get; }
        = new System.Collections.ObjectModel.ObservableCollection<Core.Models.InstalledShell>();
    public System.Collections.ObjectModel.ObservableCollection<Core.Models.InstalledEditor> Editors { get; }
    public bool HasEditors { get; }
    public string OsName { get; }
    public string OsVersion { get; }
    public string Architecture { get; }
    public string RuntimeVersion { get; }
    public string OsDescription => $"{OsName} {OsVersion}";

    public bool IsEnglish => LocalizationManager.CurrentLanguage == AppLanguage.English;
    public bool IsFrench => LocalizationManager.CurrentLanguage == AppLanguage.French;
    public bool IsDark => _theme.Current == AppTheme.Dark;
    public bool IsLight => _theme.Current == AppTheme.Light;
    public bool IsTerminalSupported => _terminals.IsSupported && Shells.Count > 0;

    public int SelectedShellIndex
    {
        get => _selectedShellIndex;
        set
        {
            // SetProperty is true only on a real change, and the range check skips saving for -1
            // or an empty Shells list, though the field still takes the value.
            if (SetProperty(ref _selectedShellIndex, value) && value >= 0 && value < Shells.Count)
            {
                // Reloads before saving so only DefaultShell changes and other stored settings are
                // kept.
                _settingsStore.Save(_settingsStore.Load() with { DefaultShell = Shells[value].Id });
            }
        }
    }

    private double _terminalFontSize = 13;

    /// <summary>The terminal font size (px), clamped to 8–32 and persisted.</summary>
    public double TerminalFontSize
    {
        get => _terminalFontSize;
        set
        {
            // Rounds, then clamps: 12.6 becomes 13, 40 becomes 32, and 3.2 becomes 8.
            var clamped = Math.Clamp(Math.Round(value), 8, 32);
            if (SetProperty(ref _terminalFontSize, clamped))
            {
                _settingsStore.Save(_settingsStore.Load() with { TerminalFontSize = clamped });
            }
        }
    }

    public bool IsAutoReindex
    {
        get => _watcher.Enabled;
        set
        {
            // Skips the watcher, the save and the notification when nothing changes.
            if (_watcher.Enabled == value) { return; }
            _watcher.Enabled = value;
            _settingsStore.Save(_settingsStore.Load() with { AutoReindex = value });
            // Notifies by hand because the getter reads the watcher, not a backing field.
            OnPropertyChanged();
        }
    }

    public bool IsProjectHeaderVisible
    {
        // Reads the store on every get; there is no cached copy.
        get => _settingsStore.Load().ShowProjectHeader;
        set
        {
            var settings = _settingsStore.Load();
            if (settings.ShowProjectHeader == value) { return; }
            _settingsStore.Save(settings with { ShowProjectHeader = value });
            OnPropertyChanged();
        }
    }

    public bool IsDemoProjectVisible
    {
        get => _settingsStore.Load().ShowDemoProject;
        set
        {
            if (_settingsStore.Load().ShowDemoProject == value) { return; }
            // The task is not awaited, and this setter writes nothing to the store itself.
            _ = _demo.SetEnabledAsync(value);
            OnPropertyChanged();
        }
    }

    [RelayCommand]
    private void UseEnglish() => SwitchLanguage(AppLanguage.English);

    [RelayCommand]
    private void UseFrench() => SwitchLanguage(AppLanguage.French);

    [RelayCommand]
    private void UseDark() => SwitchTheme(AppTheme.Dark);

    [RelayCommand]
    private void UseLight() => SwitchTheme(AppTheme.Light);

    private void SwitchLanguage(AppLanguage language)
    {
        if (LocalizationManager.CurrentLanguage == language) { return; }
        LocalizationManager.SetLanguage(language);
        _settingsStore.Save(_settingsStore.Load() with { Language = language });
    }

    private void SwitchTheme(AppTheme theme)
    {
        // Same-theme requests do nothing, not even raise notifications.
        if (_theme.Current == theme) { return; }
        _theme.SetTheme(theme);
        OnPropertyChanged(nameof(IsDark));
        OnPropertyChanged(nameof(IsLight));
    }

    /// <summary>
    /// Raised by LocalizationManager after any language switch.
    /// </summary>
    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(IsEnglish));
        OnPropertyChanged(nameof(IsFrench));
    }

    [ObservableProperty] private string _storageSummary = string.Empty;
    [ObservableProperty] private string _storageReclaimable = string.Empty;

    /// <summary>Measures the cache without deleting anything.</summary>
    public void RefreshStorage()
    {
        try
        {
            // dryRun: true reports what a sweep would remove without deleting anything.
            var report = _sweeper.SweepNow(dryRun: true);
            StorageSummary = Loc.Format("Settings_Storage_Holds",
                report.Kept.Count, Mb(report.BytesKept));
            // The reclaimable count adds removed entries to removed diff caches.
            StorageReclaimable = report.BytesRemoved > 0
                ? Loc.Format("Settings_Storage_Reclaimable",
                    report.Removed.Count + report.DiffCachesRemoved, Mb(report.BytesRemoved))
                : Loc.Get("Settings_Storage_Clean");
        }
        catch
        {
            // On any failure both lines are blanked rather than left showing old figures.
            StorageSummary = string.Empty;
            StorageReclaimable = string.Empty;
        }
    }

    [ObservableProperty] private bool _isSweeping;

    [RelayCommand]
    private async Task CleanUpStorageAsync()
    {
        if (IsSweeping) { return; }
        IsSweeping = true;
        try
        {
            // Task.Run keeps the sweep off the calling thread; the dry-run refresh afterwards
            // shows what is left.
            await Task.Run(() => _sweeper.SweepNow(dryRun: false));
            RefreshStorage();
        }
        finally { IsSweeping = false; }
    }

    /// <summary>
    /// Divides by 1024², rounds to whole numbers and uses invariant group separators: 10,485,760
    /// bytes gives "10 MB", and 1,500,000,000 gives "1,431 MB".
    /// </summary>
    private static string Mb(long bytes) =>
        (bytes / (1024.0 * 1024.0)).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
}
