/*
 * Builds, in code, one card row for a system app entry, with no XAML template. The row's text
 * binds to its DataContext item (Name, AppId, Description, IsCautionRequired). Its launch button
 * reaches up to the enclosing Window's DataContext for LaunchSystemAppCommand and passes the row's
 * own item as the parameter. SetLocalized resolves localized strings through LocalizeExtension, so
 * code-built controls get the same text handling as markup.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TorvoTor.Extensions;

namespace TorvoTor.Views;

public partial class TvToolboxWindow : Window
{
    /// <summary>
    /// The returned control has no DataContext of its own, so its bindings only resolve once the
    /// caller places it where the item is inherited, such as an items template.
    /// </summary>
    private static Control BuildSystemAppRow(IServiceProvider serviceProvider)
    {
        var card = new Border();
        card.Margin = new Thickness(0, 3, 0, 3);
        card.Padding = new Thickness(10, 10, 10, 10);
        card.CornerRadius = new CornerRadius(8, 8, 8, 8);
        // The resource observable tracks later changes to that brush resource instead of reading
        // it once.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardBackgroundFillColorSecondaryBrush"));

        var layout = new Grid();
        layout.ColumnDefinitions = new ColumnDefinitions();
        // The star column takes the leftover width, so the text wraps beside the auto-sized button
        // column.
        layout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        layout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
        layout.ColumnSpacing = 10;
        card.Child = layout;

        var info = new StackPanel();
        Grid.SetColumn(info, 0);
        info.Spacing = 2;
        layout.Children.Add(info);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.FontWeight = FontWeight.SemiBold;
        title.FontSize = 13;
        info.Children.Add(title);

        var identifier = new TextBlock();
        identifier.Bind(TextBlock.TextProperty, new Binding("AppId"));
        identifier.FontSize = 11;
        identifier.Opacity = 0.55;
        info.Children.Add(identifier);

        var description = new TextBlock();
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.FontSize = 11;
        description.Opacity = 0.55;
        description.TextWrapping = TextWrapping.Wrap;
        info.Children.Add(description);

        var caution = new TextBlock();
        SetLocalized(caution, TextBlock.TextProperty, "lblToolboxSystemAppCaution", serviceProvider);
        caution.FontSize = 11;
        caution.Bind(TextBlock.ForegroundProperty, caution.GetResourceObservable("WarnBrush"));
        caution.TextWrapping = TextWrapping.Wrap;
        // The caution line stays in the layout but is hidden unless the item's IsCautionRequired
        // is true.
        caution.Bind(Visual.IsVisibleProperty, new Binding("IsCautionRequired"));
        info.Children.Add(caution);

        var launch = new Button();
        Grid.SetColumn(launch, 1);
        launch.Classes.Add("action");
        launch.Width = 90;
        launch.VerticalAlignment = VerticalAlignment.Center;
        SetLocalized(launch, ContentControl.ContentProperty, "lblToolboxLaunch", serviceProvider);
        // The row's DataContext is the item, so the command is looked up on the ancestor Window's
        // DataContext.
        launch.Bind(Button.CommandProperty, new Binding("DataContext.LaunchSystemAppCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // A path-less binding passes the whole row item as the command parameter.
        launch.Bind(Button.CommandParameterProperty, new Binding());
        layout.Children.Add(launch);

        return card;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        // ProvideValue may return a binding or a plain value. A binding is attached so it keeps
        // updating, and any other value is set once.
        object value = new LocalizeExtension(key).ProvideValue(serviceProvider);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
