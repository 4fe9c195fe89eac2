/*
 * Builds a window that lists app entries for the given ip and lets the user launch them. The ip
 * constructor creates the view model, makes it the data context, gives three lists templates built
 * in code, and starts loading once the window opens. BuildAppItem makes each app row: an icon, the
 * name, version and optional size, and a launch button. The button calls the window view model's
 * launch command with the row's item.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Windowing;
using TorvoTor.Extensions;
using TorvoTor.Models;
using TorvoTor.Services;
using TorvoTor.ViewModels;
using ToolboxItem = TorvoTor.Models.ToolboxItem;

namespace TorvoTor.Views;

public partial class TvToolboxWindow : Window
{
    public TvToolboxWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to the parameterless constructor runs InitializeComponent first, so AppsList and
    /// the other named lists exist before their templates are set.
    /// </summary>
    public TvToolboxWindow(string ip) : this()
    {
        var vm = new TvToolboxViewModel(ip);
        DataContext = vm;
        // Each template ignores its item and name-scope arguments; the row gets its values from
        // bindings on its own data context.
        AppsList.ItemTemplate = new FuncDataTemplate<ToolboxItem>((_, _) => BuildAppItem());
        SystemAppsList.ItemTemplate = new FuncDataTemplate<ToolboxItem>((_, _) => BuildSystemAppRow(App.Services));
        AgentAppsList.ItemTemplate = new FuncDataTemplate<ToolboxItem>((_, _) => BuildAgentAppRow(App.Services));
        // Loading starts only when the window is opened, not when it is constructed.
        Opened += async (_, _) => await vm.LoadAsync();
    }

    private static Control BuildAppItem()
    {
        // The icon and button columns are Auto, sized to their content, and the text column (*)
        // takes the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
            Margin = new Thickness(8, 5, 8, 5)
        };

        var icon = new Avalonia.Controls.Image
        {
            Width = 28,
            Height = 28,
            Stretch = Stretch.UniformToFill,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(Avalonia.Controls.Image.SourceProperty, new Binding("Icon"));
        grid.Children.Add(icon);

        var textPanel = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        var nameText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        textPanel.Children.Add(nameText);

        var detailsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        textPanel.Children.Add(detailsPanel);

        var versionText = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.55
        };
        versionText.Bind(TextBlock.TextProperty, new Binding("Version"));
        detailsPanel.Children.Add(versionText);

        var sizeText = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.55
        };
        sizeText.Bind(TextBlock.TextProperty, new Binding("Size"));
        // The size text is shown only while HasSize is true, so rows without it show just the
        // version.
        sizeText.Bind(Visual.IsVisibleProperty, new Binding("HasSize"));
        detailsPanel.Children.Add(sizeText);

        var launchButton = new Avalonia.Controls.Button
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(launchButton, 2);
        // The localize extension may return a binding, which must be bound, or plain content,
        // which is assigned directly.
        var launchContent = new LocalizeExtension("lblToolboxLaunch").ProvideValue(null);
        if (launchContent is BindingBase launchBinding)
            launchButton.Bind(ContentControl.ContentProperty, launchBinding);
        else
            launchButton.Content = launchContent;
        // A row's data context is its item, so the command is taken from the enclosing Window's
        // data context; TypeResolver maps the Window name in the path to Avalonia's Window type.
        launchButton.Bind(Avalonia.Controls.Button.CommandProperty, new Binding("$parent[Window].DataContext.LaunchAppCommand") { TypeResolver = (_, _) => typeof(Window) });
        // An empty Binding passes the row's own item as the command parameter.
        launchButton.Bind(Avalonia.Controls.Button.CommandParameterProperty, new Binding());
        grid.Children.Add(launchButton);

        return grid;
    }
}
