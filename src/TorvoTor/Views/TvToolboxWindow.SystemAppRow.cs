#pragma warning disable 1591

namespace TorvoTor.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using TorvoTor.Extensions;
    
    
    /// <summary>
    /// TvToolboxWindow
    /// </summary>
    public partial class TvToolboxWindow : global::Avalonia.Controls.Window {
        
        private partial class XamlClosure_21 {
            
            public static object Build_2(global::System.IServiceProvider param)  {
                var card = new Border();
                card.Margin = new Thickness(0D, 3D, 0D, 3D);
                card.Padding = new Thickness(10D, 10D, 10D, 10D);
                card.CornerRadius = new CornerRadius(8D, 8D, 8D, 8D);
                card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardBackgroundFillColorSecondaryBrush"));

                var layout = new Grid();
                layout.ColumnDefinitions = new ColumnDefinitions();
                layout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1D, GridUnitType.Star)));
                layout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(0D, GridUnitType.Auto)));
                layout.ColumnSpacing = 10D;
                card.Child = layout;

                var info = new StackPanel();
                Grid.SetColumn(info, 0);
                info.Spacing = 2D;
                layout.Children.Add(info);

                var title = new TextBlock();
                title.Bind(TextBlock.TextProperty, new Binding("Name"));
                title.FontWeight = FontWeight.SemiBold;
                title.FontSize = 13D;
                info.Children.Add(title);

                var identifier = new TextBlock();
                identifier.Bind(TextBlock.TextProperty, new Binding("AppId"));
                identifier.FontSize = 11D;
                identifier.Opacity = 0.55;
                info.Children.Add(identifier);

                var description = new TextBlock();
                description.Bind(TextBlock.TextProperty, new Binding("Description"));
                description.FontSize = 11D;
                description.Opacity = 0.55;
                description.TextWrapping = TextWrapping.Wrap;
                info.Children.Add(description);

                var caution = new TextBlock();
                SetLocalized(caution, TextBlock.TextProperty, "lblToolboxSystemAppCaution", param);
                caution.FontSize = 11D;
                caution.Bind(TextBlock.ForegroundProperty, caution.GetResourceObservable("WarnBrush"));
                caution.TextWrapping = TextWrapping.Wrap;
                caution.Bind(Visual.IsVisibleProperty, new Binding("IsCautionRequired"));
                info.Children.Add(caution);

                var launch = new Button();
                Grid.SetColumn(launch, 1);
                launch.Classes.Add("action");
                launch.Width = 90D;
                launch.VerticalAlignment = VerticalAlignment.Center;
                SetLocalized(launch, ContentControl.ContentProperty, "lblToolboxLaunch", param);
                launch.Bind(Button.CommandProperty, new Binding("DataContext.LaunchSystemAppCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
                });
                launch.Bind(Button.CommandParameterProperty, new Binding());
                layout.Children.Add(launch);

                return card;
            }

            private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, global::System.IServiceProvider serviceProvider)
            {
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
    }
}

#pragma warning restore 1591
