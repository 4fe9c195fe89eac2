/*
 * Holds an editable list of PiP cameras plus a mosaic style and a sound flag, and writes them back
 * to the stored camera PiP JSON setting. The stored settings are parsed once at construction, and
 * every later change to the list, to any camera's fields, to the mosaic style or to the sound flag
 * calls Save. Save rebuilds the whole settings object from the current state each time. The
 * _loading flag stops these saves while the constructor and the style list rebuild set properties.
 */
using System.Collections.ObjectModel;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.Models;
using TorvoTor.Packaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorvoTor.ViewModels;

/// <summary>
/// Editable list of up to 4 cameras for the CCTV Camera Live PiP feature,
/// persisted to <see cref="AppSettings.CameraPipConfigJson"/>.
/// </summary>
public partial class CameraPipSettingsViewModel : ViewModelBase, IDisposable
{
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// While true, Save returns at once, so property changes made by Load and RebuildMosaicStyles
    /// are not written back to settings.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Every entry here is subscribed to its PropertyChanged, so editing a name or URL saves
    /// immediately.
    /// </summary>
    public ObservableCollection<CameraPipCameraEntry> Cameras { get; } = new();
    public ObservableCollection<MosaicStyleOption> MosaicStyles { get; } = new();

    [ObservableProperty]
    private MosaicStyleOption? _selectedMosaicStyle;

    [ObservableProperty]
    private bool _sound = true;

    public bool HasCameras => Cameras.Count > 0;
    /// <summary>
    /// Gets no change notification of its own; OnCamerasChanged raises it together with HasCameras.
    /// </summary>
    public bool CanAddCamera => Cameras.Count < CameraPipConfigInjector.MaxCameras;

    // --- Localized text bindings ---

    public string LblCameraPipSettings => _localizationService.GetString("lblCameraPipSettings");
    public string LblCameraPipHint => _localizationService.GetString("lblCameraPipHint");
    public string LblCameraPipOnlyNotice => _localizationService.GetString("lblCameraPipOnlyNotice");
    public string LblCameraName => _localizationService.GetString("lblCameraName");
    public string LblCameraVideoUrl => _localizationService.GetString("lblCameraVideoUrl");
    public string LblCameraMjpegUrl => _localizationService.GetString("lblCameraMjpegUrl");
    public string LblCameraPipUrlsHint => _localizationService.GetString("lblCameraPipUrlsHint");
    public string LblAddCamera => _localizationService.GetString("lblAddCamera");
    public string LblNoCameras => _localizationService.GetString("lblNoCameras");
    /// <summary>
    /// The localized template takes the camera limit as its {0} argument.
    /// </summary>
    public string LblCameraPipMaxCameras =>
        string.Format(_localizationService.GetString("lblCameraPipMaxCameras"), CameraPipConfigInjector.MaxCameras);
    public string LblCameraPipMosaicStyle => _localizationService.GetString("lblCameraPipMosaicStyle");
    public string LblCameraPipMosaicStyleHint => _localizationService.GetString("lblCameraPipMosaicStyleHint");
    public string LblCameraPipSound => _localizationService.GetString("lblCameraPipSound");

    public CameraPipSettingsViewModel(ILocalizationService localizationService)
    {
        _localizationService = localizationService;
        // Dispose removes this handler; without Dispose the localization service keeps this
        // instance alive.
        _localizationService.LanguageChanged += OnLanguageChanged;
        // Must run before Load, because Load falls back to MosaicStyles[0] when picking the stored
        // style.
        RebuildMosaicStyles();
        Load();
        // Hooked only after Load, which subscribes its own entries; hooking earlier would
        // subscribe each loaded entry twice.
        Cameras.CollectionChanged += OnCamerasChanged;
    }

    private void Load()
    {
        _loading = true;
        try
        {
            var settings = CameraPipConfigInjector.ParseSettingsJson(AppSettings.Default.CameraPipConfigJson);
            // Extra stored cameras are dropped. For example, six stored cameras load as the first
            // MaxCameras, and the next save writes only those.
            foreach (var c in settings.Cameras.Take(CameraPipConfigInjector.MaxCameras))
            {
                var entry = new CameraPipCameraEntry { Name = c.Name, VideoUrl = c.VideoUrl, MjpegUrl = c.MjpegUrl };
                entry.PropertyChanged += OnCameraPropertyChanged;
                Cameras.Add(entry);
            }
            // A stored style that matches no option value falls back to the first option, "tiled".
            SelectedMosaicStyle = MosaicStyles.FirstOrDefault(m => m.Value == settings.MosaicStyle) ?? MosaicStyles[0];
            Sound = settings.Sound;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Keeps the per-entry subscriptions in step with additions and removals, then saves the new
    /// list.
    /// </summary>
    private void OnCamerasChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
            foreach (CameraPipCameraEntry c in e.NewItems)
                c.PropertyChanged += OnCameraPropertyChanged;
        if (e.OldItems != null)
            foreach (CameraPipCameraEntry c in e.OldItems)
                c.PropertyChanged -= OnCameraPropertyChanged;

        OnPropertyChanged(nameof(HasCameras));
        OnPropertyChanged(nameof(CanAddCamera));
        Save();
    }

    private void OnCameraPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => Save();

    partial void OnSelectedMosaicStyleChanged(MosaicStyleOption? value) => Save();
    partial void OnSoundChanged(bool value) => Save();

    private void Save()
    {
        if (_loading)
            return;

        // A null selection is saved as "tiled".
        var settings = new CameraPipSettings(
            Cameras.Select(c => new CameraPipCamera(c.Name, c.VideoUrl, c.MjpegUrl)).ToList(),
            SelectedMosaicStyle?.Value ?? "tiled",
            Sound);

        AppSettings.Default.CameraPipConfigJson = CameraPipConfigInjector.ToJson(settings);
        AppSettings.Default.Save();
    }

    [RelayCommand]
    private void AddCamera()
    {
        // Checked here as well, because the command has no CanExecute and can still run at the
        // limit.
        if (CanAddCamera)
            Cameras.Add(new CameraPipCameraEntry());
    }

    [RelayCommand]
    private void RemoveCamera(CameraPipCameraEntry? camera)
    {
        // A null argument is ignored.
        if (camera != null)
            Cameras.Remove(camera);
    }

    private void RebuildMosaicStyles()
    {
        // Read before Clear, so the same style value can be selected again among the new option
        // instances.
        var current = SelectedMosaicStyle?.Value;
        _loading = true;
        try
        {
            MosaicStyles.Clear();
            // New records carry the newly localized names; the selection below is replaced with
            // the matching new instance, so the shown name updates too.
            MosaicStyles.Add(new MosaicStyleOption(
                "tiled",
                _localizationService.GetString("lblCameraPipMosaicTiled")));
            MosaicStyles.Add(new MosaicStyleOption(
                "overlay",
                _localizationService.GetString("lblCameraPipMosaicOverlay")));
            // Null on the constructor's call, since nothing is selected yet; Load then chooses the
            // selection.
            if (current != null)
                SelectedMosaicStyle = MosaicStyles.FirstOrDefault(m => m.Value == current) ?? MosaicStyles[0];
        }
        finally
        {
            _loading = false;
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Rebuilds the style names first, then refreshes every localized label binding.
        RebuildMosaicStyles();
        OnPropertyChanged(nameof(LblCameraPipSettings));
        OnPropertyChanged(nameof(LblCameraPipHint));
        OnPropertyChanged(nameof(LblCameraPipOnlyNotice));
        OnPropertyChanged(nameof(LblCameraName));
        OnPropertyChanged(nameof(LblCameraVideoUrl));
        OnPropertyChanged(nameof(LblCameraMjpegUrl));
        OnPropertyChanged(nameof(LblCameraPipUrlsHint));
        OnPropertyChanged(nameof(LblAddCamera));
        OnPropertyChanged(nameof(LblNoCameras));
        OnPropertyChanged(nameof(LblCameraPipMaxCameras));
        OnPropertyChanged(nameof(LblCameraPipMosaicStyle));
        OnPropertyChanged(nameof(LblCameraPipMosaicStyleHint));
        OnPropertyChanged(nameof(LblCameraPipSound));
    }

    public void Dispose()
    {
        _localizationService.LanguageChanged -= OnLanguageChanged;
    }
}

/// <summary>Selectable mosaic render style.</summary>
public sealed record MosaicStyleOption(string Value, string Name);
