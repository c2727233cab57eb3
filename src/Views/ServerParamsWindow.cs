/*
 * Builds a modal dialog in code that lists a server's parameters, each as a button that copies its
 * value to the clipboard, with a footer to copy everything or close. The click handlers use the
 * window variable, which is assigned only after the layout is built; they can run only once the
 * dialog is shown, so it is set by then. The status line starts as a hint and becomes a
 * confirmation after each successful copy.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Velberel.UI.Models;
using Velberel.UI.Services;

namespace Velberel.UI.Views;

/// <summary>
/// Shows a server's access values with a "Copy" action on each. Built in code.
/// </summary>
public static class ServerParamsWindow
{
    public static void Show(Window owner, Server server)
    {
        var loc = Loc.Instance;
        // A null parameter list gives an empty dialog, and Copy All then copies an empty string.
        var ps = server.Params ?? new System.Collections.Generic.List<ServerParam>();

        var status = new TextBlock
        {
            Classes = { "muted" },
            Text = loc.T("server.params.hint"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        var list = new StackPanel { Spacing = 4 };
        Window? win = null;

        foreach (var p in ps)
        {
            string value = p.Value;
            var box = new Button
            {
                Classes = { "ghost" },
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Padding = new Avalonia.Thickness(8, 6),
            };
            var content = new StackPanel { Spacing = 2 };
            content.Children.Add(new TextBlock { Classes = { "muted" }, Text = p.Name, FontSize = 12 });
            content.Children.Add(new TextBlock
            {
                Text = p.Value,
                FontFamily = new FontFamily("Consolas, Menlo, monospace"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
            });
            box.Content = content;
            // The button's accessible name is the parameter name, not its stacked name-and-value
            // content.
            Avalonia.Automation.AutomationProperties.SetName(box, p.Name);
            box.Click += (_, _) => CopyTextAsync(win!, status, loc, value);
            list.Children.Add(box);
        }

        var copyAll = new Button { Content = loc.T("server.params.copy_all") };
        copyAll.Click += (_, _) => CopyTextAsync(win!, status, loc,
            string.Join("\n", ps.Select(p => $"{p.Name}: {p.Value}")));
        var closeBtn = new Button { Classes = { "ghost" }, Content = loc.T("close") };
        closeBtn.Click += (_, _) => win!.Close();

        var footer = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };
        footer.Children.Add(copyAll);
        footer.Children.Add(closeBtn);

        var root = new DockPanel { Margin = new Avalonia.Thickness(16), LastChildFill = true };
        DockPanel.SetDock(status, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(status);
        root.Children.Add(footer);
        // The scroll viewer is added last because LastChildFill gives only the final child the
        // space left between the top status line and the bottom footer.
        root.Children.Add(new ScrollViewer { Content = list, Margin = new Avalonia.Thickness(0, 8) });

        win = new Window
        {
            Title = loc.T("server.params") + " — " + server.Title,
            Width = 520, Height = 600, MinWidth = 380, MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = root,
        };
        // ShowDialog's task is not awaited, so Show returns while the dialog is still open.
        win.ShowDialog(owner);
    }

    /// <summary>
    /// Because this is async void, the click handler does not wait for it, and its exceptions do
    /// not reach that handler.
    /// </summary>
    private static async void CopyTextAsync(Window owner, TextBlock status, Loc loc, string text)
    {
        var clip = TopLevel.GetTopLevel(owner)?.Clipboard;
        // If no clipboard is available, the copy is skipped silently and the status keeps its
        // previous text.
        if (clip == null) return;
        await clip.SetTextAsync(text);
        // The confirmation appears only after SetTextAsync has completed.
        status.Text = loc.T("copied");
    }
}
