using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;

namespace TorvoTor.Views;

/// <summary>The sidebar: the TV card, the catalog's keyword box, the sections and a status line.</summary>
public partial class MhsidebarView : UserControl
{
    public static readonly StyledProperty<bool> IsProModeProperty = AvaloniaProperty.Register<MhsidebarView, bool>(nameof(IsProMode));
    public static readonly StyledProperty<string> CurrentSectionProperty =
        AvaloniaProperty.Register<MhsidebarView, string>(nameof(CurrentSection), "Apps", defaultBindingMode: BindingMode.TwoWay);
    public static readonly StyledProperty<bool> IsBusyProperty = AvaloniaProperty.Register<MhsidebarView, bool>(nameof(IsBusy));
    public static readonly StyledProperty<bool> RadarReadyProperty = AvaloniaProperty.Register<MhsidebarView, bool>(nameof(RadarReady));
    public static readonly StyledProperty<bool> IntegWarnProperty = AvaloniaProperty.Register<MhsidebarView, bool>(nameof(IntegWarn));
    public static readonly StyledProperty<string> KeywordFilterProperty =
        AvaloniaProperty.Register<MhsidebarView, string>(nameof(KeywordFilter), string.Empty, defaultBindingMode: BindingMode.TwoWay);

    public MhsidebarView() => InitializeComponent();

    public bool IsProMode { get => GetValue(IsProModeProperty); set => SetValue(IsProModeProperty, value); }
    public string CurrentSection { get => GetValue(CurrentSectionProperty); set => SetValue(CurrentSectionProperty, value); }
    public bool IsBusy { get => GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
    /// <summary>The catalog is built.</summary>
    public bool RadarReady { get => GetValue(RadarReadyProperty); set => SetValue(RadarReadyProperty, value); }
    /// <summary>The catalog could not be (fully) loaded.</summary>
    public bool IntegWarn { get => GetValue(IntegWarnProperty); set => SetValue(IntegWarnProperty, value); }
    public string KeywordFilter { get => GetValue(KeywordFilterProperty); set => SetValue(KeywordFilterProperty, value); }

    private void OnSectionClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string section }) CurrentSection = section;
    }
}
