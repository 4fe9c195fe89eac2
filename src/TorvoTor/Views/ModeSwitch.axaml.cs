/*
 * The header's mode switch. Its styled properties are bound by the main window to the view model's
 * mode flags, licence label and commands. The click handler puts the toggle's checked state back
 * to Pro, so only the bound value ever moves the switch.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace TorvoTor.Views;

/// <summary>The header's Basic/Pro switch with the licence's label; the command asks the licence server.</summary>
public partial class ModeSwitch : UserControl
{
    /// <summary>
    /// Pro is the value the toggle is restored to after each click.
    /// </summary>
    public static readonly StyledProperty<bool> ProProperty = AvaloniaProperty.Register<ModeSwitch, bool>(nameof(Pro));
    public static readonly StyledProperty<bool> UltimateProperty = AvaloniaProperty.Register<ModeSwitch, bool>(nameof(Ultimate));
    public static readonly StyledProperty<bool> TrialNowProperty = AvaloniaProperty.Register<ModeSwitch, bool>(nameof(TrialNow));
    public static readonly StyledProperty<ICommand?> ToggleCommandProperty = AvaloniaProperty.Register<ModeSwitch, ICommand?>(nameof(ToggleCommand));
    /// <summary>
    /// Defaults to an empty string, not null, until the label is bound.
    /// </summary>
    public static readonly StyledProperty<string> LicenseLabelProperty = AvaloniaProperty.Register<ModeSwitch, string>(nameof(LicenseLabel), string.Empty);
    public static readonly StyledProperty<bool> LicenseIsUltimateProperty = AvaloniaProperty.Register<ModeSwitch, bool>(nameof(LicenseIsUltimate));
    public static readonly StyledProperty<ICommand?> UltimateCommandProperty = AvaloniaProperty.Register<ModeSwitch, ICommand?>(nameof(UltimateCommand));

    public ModeSwitch() => InitializeComponent();

    /// <summary>
    /// OnToggleClick uses SetCurrentValue on the toggle, which changes the shown value without
    /// replacing a binding on IsChecked.
    /// </summary>
    public bool Pro { get => GetValue(ProProperty); set => SetValue(ProProperty, value); }
    public bool Ultimate { get => GetValue(UltimateProperty); set => SetValue(UltimateProperty, value); }
    public bool TrialNow { get => GetValue(TrialNowProperty); set => SetValue(TrialNowProperty, value); }
    public ICommand? ToggleCommand { get => GetValue(ToggleCommandProperty); set => SetValue(ToggleCommandProperty, value); }
    public string LicenseLabel { get => GetValue(LicenseLabelProperty); set => SetValue(LicenseLabelProperty, value); }
    public bool LicenseIsUltimate { get => GetValue(LicenseIsUltimateProperty); set => SetValue(LicenseIsUltimateProperty, value); }
    public ICommand? UltimateCommand { get => GetValue(UltimateCommandProperty); set => SetValue(UltimateCommandProperty, value); }

    /// <summary>The switch moves only when the licence server changes the mode, not by the click itself.</summary>
    private void OnToggleClick(object? sender, RoutedEventArgs e) => ((ToggleButton)sender!).SetCurrentValue(ToggleButton.IsCheckedProperty, Pro);
}
