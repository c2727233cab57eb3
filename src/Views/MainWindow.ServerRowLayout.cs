/*
 * Builds the visual row for one server entry in code: a six-column grid whose cells bind by name
 * to the row's data context (LeftBadge, Title, Badge, Latency, CurrentMark, HasParams,
 * ParamsLabel). RootProvider supplies a MainWindow as the root object, so BuildLayout can attach
 * the params button's click to that window's handler. If no MainWindow root is found, the row is
 * built the same way but the button gets no click handler. Brushes come from resources looked up
 * from each control.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Velberel.UI.Converters;

namespace Velberel.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>Hands BuildLayout this window as the root whose handlers the rows call.</summary>
    private sealed class RootProvider(MainWindow root) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => root;
        public object IntermediateRootObject => root;
        /// <summary>
        /// Only a request for IRootObjectProvider is answered, with this instance; every other
        /// service type gets null.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    private class MainWindowLayout
    {
        public static object BuildLayout(IServiceProvider serviceProvider)
        {
            // Root ends up null if the provider has no IRootObjectProvider or its root is not a
            // MainWindow.
            var root = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as MainWindow;

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("34,*,Auto,Auto,Auto,Auto")
            };

            var flag = new Image
            {
                Width = 24,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            flag.Bind(Image.SourceProperty, new Binding("LeftBadge") { Converter = FlagImageConverter.Instance });
            // Flag and badgeBorder both stay in column 0 because neither gets a column set. Both
            // take visibility from LeftBadge through HasFlagConverter; the border passes the
            // parameter "not".
            flag.Bind(Visual.IsVisibleProperty, new Binding("LeftBadge") { Converter = HasFlagConverter.Instance });
            grid.Children.Add(flag);

            var badgeBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4, 1, 4, 1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A resource observable keeps the background tied to Surface2Brush, so a change to
            // that resource reaches the badge.
            badgeBorder.Bind(Border.BackgroundProperty, badgeBorder.GetResourceObservable("Surface2Brush"));
            badgeBorder.Bind(Visual.IsVisibleProperty, new Binding("LeftBadge")
            {
                Converter = HasFlagConverter.Instance,
                ConverterParameter = "not"
            });

            var badgeText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("LeftBadge"));
            badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("Accent2Brush"));
            badgeBorder.Child = badgeText;
            grid.Children.Add(badgeBorder);

            var title = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The star-sized column makes a long Title trim with an ellipsis rather than push the
            // right-hand columns out of view.
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            grid.Children.Add(title);

            var badge = new TextBlock
            {
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badge, 2);
            badge.Classes.Add("muted");
            badge.Bind(TextBlock.TextProperty, new Binding("Badge"));
            grid.Children.Add(badge);

            var latency = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(latency, 3);
            latency.Classes.Add("muted");
            latency.Bind(TextBlock.TextProperty, new Binding("Latency"));
            grid.Children.Add(latency);

            var currentMark = new TextBlock
            {
                FontSize = 14,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(currentMark, 4);
            currentMark.Bind(TextBlock.TextProperty, new Binding("CurrentMark"));
            currentMark.Bind(TextBlock.ForegroundProperty, currentMark.GetResourceObservable("GreenBrush"));
            grid.Children.Add(currentMark);

            var paramsButton = new Button
            {
                Content = "›",
                FontSize = 18,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(paramsButton, 5);
            paramsButton.Classes.Add("ghost");
            // The button appears only when HasParams binds to true. Its tooltip and automation
            // name share ParamsLabel, so the "›" glyph has a readable name.
            paramsButton.Bind(Visual.IsVisibleProperty, new Binding("HasParams"));
            if (root != null)
            {
                // Each row built with a MainWindow root adds its own subscription to the same
                // window method.
                paramsButton.Click += root.OnServerParamsClick;
            }
            paramsButton.Bind(ToolTip.TipProperty, new Binding("ParamsLabel"));
            paramsButton.Bind(AutomationProperties.NameProperty, new Binding("ParamsLabel"));
            grid.Children.Add(paramsButton);

            // The bindings set no source, so they resolve against whatever DataContext the grid
            // gets where it is placed.
            return grid;
        }
    }
}
