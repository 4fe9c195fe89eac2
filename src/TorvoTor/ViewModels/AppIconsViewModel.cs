/*
 * Lets the user pick one PNG file to serve as the icon for every installed app and keeps its path
 * in the app settings. Choose checks that the file starts with the PNG signature before anything
 * is kept, and Clear keeps an empty path. Both go through Keep, which clears the error, saves the
 * settings and calls Refresh. Preview loads a bitmap from the kept path once and caches it, and
 * Refresh disposes that cache so the next read loads the current path.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;

namespace TorvoTor.ViewModels;

/// <summary>App icons: the PNG every installed app gets as its icon ("All apps"), kept as <see cref="AppSettings.AppIconPath"/>.</summary>
public partial class AppIconsViewModel : ViewModelBase
{
    /// <summary>
    /// IsPng compares a file's first eight bytes against these.
    /// </summary>
    private static readonly byte[] PngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
    private readonly ILocalizationService _localization;
    private readonly IDialogService _dialogs;
    private Bitmap? _preview;

    public AppIconsViewModel(ILocalizationService localization, IDialogService dialogs)
    {
        _localization = localization;
        _dialogs = dialogs;
        // A language change runs Refresh, so every label is read again in the new language.
        localization.LanguageChanged += (_, _) => Refresh();
    }

    public string LblAppIcons => _localization.GetString("lblAppIcons");
    public string LblHint => _localization.GetString("hintAppIcons");
    public string LblChoose => _localization.GetString("lblChooseIcon");
    public string LblClear => _localization.GetString("lblClear");

    public string IconPath => AppSettings.Default.AppIconPath;
    public bool HasIcon => IconPath.Length > 0;

    public Bitmap? Preview
    {
        get
        {
            // The bitmap is cached until Refresh. If the file can't be read or decoded, the
            // preview is null instead of an exception, and because the cache stays null the next
            // read tries again.
            try { return _preview ??= HasIcon ? new Bitmap(IconPath) : null; }
            catch (Exception) { return null; }
        }
    }

    [ObservableProperty] private string error = string.Empty;

    /// <summary>Shows the kept value again (after a language change or a backup import).</summary>
    public void Refresh()
    {
        _preview?.Dispose();
        _preview = null;
        // An empty property name tells bindings that every property changed, so labels, IconPath,
        // HasIcon and Preview are all read again.
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand]
    private async Task Choose()
    {
        var path = await _dialogs.PickOpenFileAsync();
        // A cancelled picker leaves both the kept path and the error as they were.
        if (path is null) return;
        if (!IsPng(path))
        {
            Error = _localization.GetString("errNotPng");
            return;
        }
        Keep(path);
    }

    [RelayCommand]
    private void Clear() => Keep(string.Empty);

    private void Keep(string path)
    {
        Error = string.Empty;
        AppSettings.Default.AppIconPath = path;
        AppSettings.Default.Save();
        Refresh();
    }

    /// <summary>The file starts with PNG's signature.</summary>
    public static bool IsPng(string path)
    {
        try
        {
            var head = new byte[8];
            using var file = File.OpenRead(path);
            // With throwOnEndOfStream false, a file shorter than eight bytes gives a smaller count
            // instead of an exception. For example, a 5-byte file returns 5 and the check fails.
            return file.ReadAtLeast(head, 8, throwOnEndOfStream: false) == 8 && head.SequenceEqual(PngSignature);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
