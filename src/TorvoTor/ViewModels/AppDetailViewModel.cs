using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Models;

namespace TorvoTor.ViewModels;

/// <summary>An app's detail sheet: what it is, its release's assets, install.</summary>
public partial class AppDetailViewModel : ViewModelBase
{
    public string Name { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public bool HasDescription => !string.IsNullOrEmpty(Description);
    public string Developer { get; init; } = string.Empty;
    public bool HasSource => SourceUri is not null;
    public Uri? SourceUri { get; init; }
    public string SourceLabel { get; init; } = string.Empty;
    public bool IsAdult { get; init; }
    public bool IsRoot { get; init; }
    public bool HasWarning => IsAdult || IsRoot;
    public string WarningTitle { get; init; } = string.Empty;
    public string WarningText { get; init; } = string.Empty;
    [ObservableProperty] private Bitmap? screenshot;
    public bool HasScreenshot => Screenshot is not null;
    [ObservableProperty] private string favoriteGlyph = "☆";
    [ObservableProperty] private string favoriteTooltip = string.Empty;
    [ObservableProperty] private bool autoUpdate;
    public string AutoUpdateLabel { get; init; } = string.Empty;
    public string AutoUpdateHint { get; init; } = string.Empty;
    public string AssetsHeader { get; init; } = string.Empty;
    [ObservableProperty] private string assetCountText = string.Empty;
    public bool HasMultipleAssets => true;
    public string ShowAllLabel { get; init; } = string.Empty;
    [ObservableProperty] private bool showAllAssets;
    public ObservableCollection<Asset> Assets { get; } = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanInstall))] private Asset? selectedAsset;
    public bool CanInstall => SelectedAsset is not null;
    public string InstallLabel { get; init; } = string.Empty;

    public Task LoadPreviewAsync() => Task.CompletedTask;

    [RelayCommand]
    private void ToggleFavorite() { }
}
