using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Velberel.UI.Converters;

namespace Velberel.UI.Views
{
    public partial class MainWindow : Window
    {
        private static Control BuildGroupHeader()
        {
            var panel = new StackPanel();

            var title = new TextBlock();
            panel.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;

            var subtitle = new TextBlock();
            panel.Children.Add(subtitle);
            subtitle.Classes.Add("muted");
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitle.FontSize = 11;
            subtitle.Bind(Visual.IsVisibleProperty, new Binding("Subtitle") { Converter = NotEmptyConverter.Instance });

            return panel;
        }

        private static Control BuildServerItem()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("34,*,Auto,Auto,Auto")
            };

            var flag = new Image
            {
                Width = 24,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(flag);
            flag.Bind(Image.SourceProperty, new Binding("CountryCode") { Converter = FlagImageConverter.Instance });
            flag.Bind(Visual.IsVisibleProperty, new Binding("CountryCode") { Converter = HasFlagConverter.Instance });

            var badge = new Border();
            grid.Children.Add(badge);
            badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("Surface2Brush"));
            badge.CornerRadius = new CornerRadius(6);
            badge.Padding = new Thickness(4, 1, 4, 1);
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            badge.VerticalAlignment = VerticalAlignment.Center;
            badge.Bind(Visual.IsVisibleProperty, new Binding("CountryCode")
            {
                Converter = HasFlagConverter.Instance,
                ConverterParameter = "not"
            });

            var badgeText = new TextBlock();
            badge.Child = badgeText;
            badgeText.Bind(TextBlock.TextProperty, new Binding("CountryCode"));
            badgeText.FontSize = 11;
            badgeText.FontWeight = FontWeight.SemiBold;
            badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("Accent2Brush"));

            var name = new TextBlock();
            grid.Children.Add(name);
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.VerticalAlignment = VerticalAlignment.Center;
            name.TextTrimming = TextTrimming.CharacterEllipsis;

            var detail = new TextBlock();
            grid.Children.Add(detail);
            Grid.SetColumn(detail, 2);
            detail.Classes.Add("muted");
            detail.Bind(TextBlock.TextProperty, new Binding("Description"));
            detail.Margin = new Thickness(8, 0, 8, 0);
            detail.VerticalAlignment = VerticalAlignment.Center;

            var latency = new TextBlock();
            grid.Children.Add(latency);
            Grid.SetColumn(latency, 3);
            latency.Classes.Add("muted");
            latency.Bind(TextBlock.TextProperty, new Binding("PingText"));
            latency.VerticalAlignment = VerticalAlignment.Center;

            var status = new TextBlock();
            grid.Children.Add(status);
            Grid.SetColumn(status, 4);
            status.Bind(TextBlock.TextProperty, new Binding("StatusGlyph"));
            status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("GreenBrush"));
            status.FontSize = 14;
            status.Margin = new Thickness(6, 0, 0, 0);
            status.VerticalAlignment = VerticalAlignment.Center;

            return grid;
        }
    }
}
