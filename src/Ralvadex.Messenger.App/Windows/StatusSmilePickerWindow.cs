/*
 * A modal picker for the status icon. It builds one tab per smile set from the shared
 * SmileCatalog, each holding a wrapping grid of 36×36 remote images. Clicking an image stores its
 * URL in SelectedUrl, sets DialogResult to true and closes the window. Because setting
 * DialogResult throws unless the window was opened with ShowDialog, callers must show it modally.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.Windows;

internal sealed class StatusSmilePickerWindow : Window
{
    public string? SelectedUrl { get; private set; }

    public StatusSmilePickerWindow()
    {
        Title = "Значок статуса";
        MenuDialogSizing.Apply(this, 420);
        // The fixed height is set after the sizing helper, and SizeToContent is set to Manual, so
        // the window keeps this height.
        Height = MenuDialogShell.Sz(360);
        SizeToContent = SizeToContent.Manual;
        WindowStyle = WindowStyle.ToolWindow;

        var root = new StackPanel { Margin = new Thickness(12) };
        var tabs = new TabControl { Height = 280 };

        // With no catalog or an empty catalog, only a message is shown and no tabs are added.
        var sets = SmileCatalog.Instance?.Sets;
        if (sets == null || sets.Count == 0)
        {
            root.Children.Add(new TextBlock { Text = "Наборы смайликов не найдены." });
        }
        else
        {
            foreach (var set in sets)
            {
                var panel = new WrapPanel();
                var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                foreach (var item in set.Items)
                {
                    // The catalog resolves the item by name. The item's own Url is used when the
                    // catalog is null or resolves to null.
                    var url = SmileCatalog.Instance?.ResolveUrl(item.Name) ?? item.Url;
                    var img = new Controls.CachedRemoteImage
                    {
                        Width = 36,
                        Height = 36,
                        Margin = new Thickness(3),
                        SourceUrl = MenuDialogShell.AbsoluteMediaUrl(url),
                        Background = Brushes.Transparent,
                        Cursor = System.Windows.Input.Cursors.Hand,
                        CornerRadius = new CornerRadius(6)
                    };
                    img.MouseLeftButtonUp += (_, _) =>
                    {
                        // The foreach variable gives each iteration its own url, so each image
                        // reports its own address.
                        SelectedUrl = url;
                        DialogResult = true;
                        Close();
                    };
                    panel.Children.Add(img);
                }

                // Sets without a name get a default header.
                tabs.Items.Add(new TabItem { Header = set.SetName ?? "Набор", Content = scroll });
            }

            root.Children.Add(tabs);
        }

        // The UI scale is applied to the whole tree before it becomes the window content.
        MenuDialogShell.ApplyUiScale(root);
        Content = root;
    }
}
