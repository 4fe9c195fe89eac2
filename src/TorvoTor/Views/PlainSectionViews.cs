/*
 * Placeholder views for sections without content: each one shows a single localized title built in
 * code, and each subclass only chooses its title key.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using TorvoTor.Extensions;

namespace TorvoTor.Views;

/// <summary>A section with no content of its own yet: it shows its title.</summary>
public abstract class PlainSectionView : UserControl
{
    protected PlainSectionView(string titleKey)
    {
        var title = new TextBlock { FontSize = 18, Margin = new Avalonia.Thickness(16), HorizontalAlignment = HorizontalAlignment.Left };
        // LocalizeExtension provides a binding here, so the title follows language changes.
        title.Bind(TextBlock.TextProperty, (Avalonia.Data.BindingBase)new LocalizeExtension(titleKey).ProvideValue(null));
        Content = title;
    }
}

/// <summary>
/// The primary constructor passes the string-table key used for the title.
/// </summary>
public sealed class ProView() : PlainSectionView("TabPro");
public sealed class UpPlusView() : PlainSectionView("TabUpPlus");
public sealed class AdbDoctorView() : PlainSectionView("TabAdbDoctor");
public sealed class CloudSuiteView() : PlainSectionView("TabCloudSuite");
public sealed class ApkUploadView() : PlainSectionView("TabApkUpload");
public sealed class HostsView() : PlainSectionView("TabHosts");
public sealed class FileWatchView() : PlainSectionView("TabWatch");
