/*
 * The sidebar control. Its styled properties mirror the main view model's state. CurrentSection
 * and KeywordFilter bind two-way by default, so a section button click or text typed in the
 * keyword box flows back to the view model, where a keyword change rebuilds the catalog groups.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using TorvoTor.ViewModels;

namespace TorvoTor.Views;

/// <summary>The sidebar: the TV card, the catalog's keyword box, the sections and a status line.</summary>
public partial class SidebarView : UserControl
{
    public static readonly StyledProperty<bool> IsProModeProperty = AvaloniaProperty.Register<SidebarView, bool>(nameof(IsProMode));
    /// <summary>
    /// The default, the Apps section, matches the view model's starting section.
    /// </summary>
    public static readonly StyledProperty<string> CurrentSectionProperty =
        AvaloniaProperty.Register<SidebarView, string>(nameof(CurrentSection), MainWindowViewModel.AppsSection, defaultBindingMode: BindingMode.TwoWay);
    public static readonly StyledProperty<bool> IsBusyProperty = AvaloniaProperty.Register<SidebarView, bool>(nameof(IsBusy));
    public static readonly StyledProperty<bool> IsCatalogBuiltProperty = AvaloniaProperty.Register<SidebarView, bool>(nameof(IsCatalogBuilt));
    public static readonly StyledProperty<bool> IsCatalogIncompleteProperty = AvaloniaProperty.Register<SidebarView, bool>(nameof(IsCatalogIncomplete));
    /// <summary>
    /// Two-way by default so typing reaches the view model's keyword filter.
    /// </summary>
    public static readonly StyledProperty<string> KeywordFilterProperty =
        AvaloniaProperty.Register<SidebarView, string>(nameof(KeywordFilter), string.Empty, defaultBindingMode: BindingMode.TwoWay);

    public SidebarView() => InitializeComponent();

    public bool IsProMode { get => GetValue(IsProModeProperty); set => SetValue(IsProModeProperty, value); }
    public string CurrentSection { get => GetValue(CurrentSectionProperty); set => SetValue(CurrentSectionProperty, value); }
    public bool IsBusy { get => GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
    /// <summary>The catalog is built.</summary>
    public bool IsCatalogBuilt { get => GetValue(IsCatalogBuiltProperty); set => SetValue(IsCatalogBuiltProperty, value); }
    /// <summary>The catalog could not be (fully) loaded.</summary>
    public bool IsCatalogIncomplete { get => GetValue(IsCatalogIncompleteProperty); set => SetValue(IsCatalogIncompleteProperty, value); }
    public string KeywordFilter { get => GetValue(KeywordFilterProperty); set => SetValue(KeywordFilterProperty, value); }

    /// <summary>
    /// Buttons carry their section name in Tag, which must match a MainWindowViewModel section
    /// constant; for example, "Remote" makes IsRemoteSection true.
    /// </summary>
    private void OnSectionClick(object? sender, RoutedEventArgs e)
    {
        // A sender that is not a button with a string Tag leaves the section unchanged.
        if (sender is Button { Tag: string section }) CurrentSection = section;
    }
}
