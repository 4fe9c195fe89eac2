using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorvoTor.ViewModels;

/// <summary>The Apps section: the community catalog.</summary>
public partial class MainWindowViewModel
{
    // ----- catalog -----

    public ObservableCollection<CatalogGroup> CatalogGroups { get; } = new();

    public int CatalogColumns => 2;

    [ObservableProperty]
    private string keywordFilter = string.Empty;

    [ObservableProperty]
    private bool radar2ItemsBuilt;

    [ObservableProperty]
    private bool catalogIntegWarn;

    [RelayCommand]
    private void ShowAll(CatalogGroup? group) { }

    [RelayCommand]
    private Task OpenRow(CatalogRow? row) => Task.CompletedTask;

    public Task EnsureReleasesLoadedAsync() => Task.CompletedTask;
}
