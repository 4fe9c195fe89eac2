/*
 * Builds one row of controls in code for an agent app item: a stretching text column with the
 * item's name, an optional warning, its app id and version, then two buttons. Texts bind to the
 * row's DataContext. The buttons run commands from the enclosing window's DataContext and pass the
 * row item along, so one command set serves every row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using TorvoTor.Extensions;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace TorvoTor.Views;

public partial class TvToolboxWindow : Window
{
    private static Control BuildAgentAppRow(IServiceProvider serviceProvider)
    {
        // The star column gives the text block whatever width is left, while both Auto columns
        // keep the buttons at their natural width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 6,
            Margin = new Thickness(8, 5, 8, 5)
        };

        var info = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        info.Children.Add(headerRow);

        var nameText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        headerRow.Children.Add(nameText);

        var warningText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        warningText.Bind(TextBlock.TextProperty, new Binding("Warning"));
        warningText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarnBrush"));
        // The warning stays hidden while HasWarning is false, leaving only the name in the header.
        warningText.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        headerRow.Children.Add(warningText);

        var detailRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        info.Children.Add(detailRow);

        var appIdText = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.55
        };
        appIdText.Bind(TextBlock.TextProperty, new Binding("AppId"));
        detailRow.Children.Add(appIdText);

        var versionText = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.55
        };
        versionText.Bind(TextBlock.TextProperty, new Binding("Version"));
        detailRow.Children.Add(versionText);

        grid.Children.Add(CreateAgentAppButton(serviceProvider, 1, "lblToolboxLaunch", "LaunchAgentAppCommand"));
        grid.Children.Add(CreateAgentAppButton(serviceProvider, 2, "lblToolboxAgentAppControl", "LaunchAgentAppControlCommand"));

        return grid;
    }

    private static Button CreateAgentAppButton(IServiceProvider serviceProvider, int column, string textKey, string commandName)
    {
        var button = new Button
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(button, column);

        // The localize extension can return a binding or a finished value, so both are handled: a
        // binding is attached to Content, and anything else is assigned as is.
        var content = new LocalizeExtension(textKey).ProvideValue(serviceProvider);
        if (content is BindingBase contentBinding)
            button.Bind(ContentControl.ContentProperty, contentBinding);
        else
            button.Content = content;

        // The path climbs to the nearest ancestor Window and reads the named command from its
        // DataContext. The resolver ignores its arguments and returns the Window type for that
        // path segment.
        button.Bind(Button.CommandProperty, new Binding("$parent[Window].DataContext." + commandName) { TypeResolver = (_, _) => typeof(Window) });
        // A binding with no path yields the button's own DataContext, the row item, so the command
        // receives the app that was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
