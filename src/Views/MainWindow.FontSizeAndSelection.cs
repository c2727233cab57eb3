/*
 * Scales the window content and minimum size by a named font size, and forwards server list
 * selections to the view model's select command.
 */
using Avalonia.Controls;

namespace Velberel.UI.Views;

public partial class MainWindow : Avalonia.Controls.Window
{

    /// <summary>
    /// Any other value, including null, falls back to 1.0.
    /// </summary>
    static double ScaleOf(string size) => size switch
    {
        "medium" => 1.12,
        "large" => 1.25,
        _ => 1.0
    };

    void ApplyFontSize(string size)
    {
        var scale = ScaleOf(size);
        var zoom = this.FindControl<Avalonia.Controls.LayoutTransformControl>("Zoom");
        // At 1.0 the transform is cleared instead of holding an identity scale.
        if (zoom != null)
            zoom.LayoutTransform = scale == 1.0 ? null : new Avalonia.Media.ScaleTransform(scale, scale);
        // With "large" and a base width of 800, MinWidth becomes 1000 and a narrower window is
        // widened.
        MinWidth = BaseMinWidth * scale;
        MinHeight = BaseMinHeight * scale;
        if (Width < MinWidth) Width = MinWidth;
        if (Height < MinHeight) Height = MinHeight;
    }

    private async void OnServerSelectionChanged(
        object? sender,
        Avalonia.Controls.SelectionChangedEventArgs e)
    {
        if (DataContext is not Velberel.UI.ViewModels.MainViewModel vm)
        {
            return;
        }

        if (sender is not Avalonia.Controls.ListBox list)
        {
            return;
        }

        // A cleared selection is ignored.
        if (list.SelectedItem is not Velberel.UI.ViewModels.ServerItem selected)
        {
            return;
        }

        await vm.SelectServerCommand.ExecuteAsync(selected);
    }
}
