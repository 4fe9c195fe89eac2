using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TorvoTor.Helpers;
using TorvoTor.Models;

namespace TorvoTor.Views;

/// <summary>
/// Styled "Choose TV" panel — every TV on the local network plus an
/// always-available manual entry.
/// Returns exactly one of: a <see cref="NetworkDevice"/>, <c>IsManual</c>, or
/// <c>IsRescan</c>; <c>null</c> when dismissed without a choice.
/// </summary>
public partial class TvPickerWindow : Window
{
    /// <summary>One row in the device list.</summary>
    public sealed record Row(NetworkDevice Device, string Name, string Subline,
        bool IsReady, bool IsSelected);

    /// <summary>
    /// Rows are built once in the constructor and never change afterwards.
    /// </summary>
    public IReadOnlyList<Row> Rows { get; } = Array.Empty<Row>();
    public string TitleText { get; } = string.Empty;
    public string ManualText { get; } = string.Empty;
    public string ManualHint { get; } = string.Empty;
    public string RescanText { get; } = string.Empty;

    // Required by the AXAML loader.
    public TvPickerWindow() => InitializeComponent();

    public TvPickerWindow(IEnumerable<NetworkDevice> devices, NetworkDevice? selected,
        Func<string, string> localize) : this()
    {
        // A blank device name falls back to the localized generic TV name. The subline is "model ·
        // IP", or just the IP when the model is blank.
        Rows = devices.Select(d => new Row(
            d,
            string.IsNullOrWhiteSpace(d.DeviceName) ? localize("tvCardSamsungTv") : d.DeviceName!,
            string.IsNullOrWhiteSpace(d.ModelName)
                ? d.IpAddress
                : $"{d.ModelName} · {d.IpAddress}",
            d.DebugPortOpen,
            selected != null && selected.IpAddress == d.IpAddress)).ToList();
        TitleText = localize("lblChooseTv");
        ManualText = localize("lblEnterIpManually");
        ManualHint = localize("lblEnterIpHint");
        RescanText = localize("lblRescan");

        DataContext = this;
    }

    private void OnRowClick(object? sender, RoutedEventArgs e)
    {
        // Result order is device, IsManual, IsRescan, and exactly one of them is set.
        if (sender is Button { Tag: Row row })
            Close(new TvPickerResult(row.Device, false, false));
    }

    /// <summary>Closes with the typed IP (IsManual); until one is typed, puts the cursor in the box.</summary>
    private void OnManualClick(object? sender, RoutedEventArgs e)
    {
        var text = IpBox.Text?.Trim() ?? string.Empty;
        if (text.Split('.').Length == 4 && IPAddress.TryParse(text, out _))
            Close(new TvPickerResult(new NetworkDevice(text), true, false));
        else
            IpBox.Focus();
    }

    private void OnIpKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter in the IP box acts like the manual button.
        if (e.Key == Key.Enter) OnManualClick(sender, e);
    }

    private void OnRescanClick(object? sender, RoutedEventArgs e)
        => Close(new TvPickerResult(null, false, true));
}
