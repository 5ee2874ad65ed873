/*
 * Builds the About dialog inside the shared menu dialog shell. It shows logos, a version label,
 * links to the legal documents, a button that opens the logs folder, an update check and the
 * owner's contact lines. Each link is a text block that runs its action on a left-button release,
 * and failures are reported through the shell's status line instead of being thrown. The version
 * text comes from a VERSION file beside the executable. Eight quick clicks on the version label
 * show the session's base URL in the status line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.Core;
using Ralvadex.Messenger.Core.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>О приложении.</summary>
public sealed class AboutWindow : Window
{
    public AboutWindow()
    {
        var host = MenuDialogShell.Attach(this, "О приложении", "Information.svg", showSave: false);

        // Used when the VERSION file is missing or cannot be read; when the file is read, its
        // contents are trimmed of surrounding whitespace.
        var version = "1.0.0";
        try
        {
            var versionPath = Path.Combine(AppContext.BaseDirectory, "VERSION");
            if (File.Exists(versionPath))
                version = File.ReadAllText(versionPath).Trim();
        }
        catch { /* ignore */ }

        var logo = new Image
        {
            Source = LoadPackBitmap("pack://application:,,,/Assets/full_logo.png"),
            MaxHeight = 140,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 0, 12)
        };

        var versionText = new TextBlock
        {
            Text = AppIdentity.VersionLabel(version),
            Foreground = MenuDialogShell.Accent,
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 0, 0, 4)
        };
        // The tap counter and the time of the last tap are locals captured by the click handler,
        // so they last as long as the window.
        var tapCount = 0;
        var lastTap = DateTime.MinValue;
        versionText.MouseLeftButtonUp += (_, _) =>
        {
            var now = DateTime.UtcNow;
            // A gap longer than 2.5 s restarts the count. For example, with five quick clicks
            // followed by a 3 s pause, the sixth click sets the count to 1. Eight clicks, each
            // within 2.5 s of the one before, reach 8 and show the URL.
            if ((now - lastTap).TotalSeconds > 2.5)
                tapCount = 0;
            lastTap = now;
            tapCount++;
            if (tapCount < 8)
                return;
            tapCount = 0;
            // GetService returns null when SessionStore is not registered, and the status then
            // shows a dash.
            var session = App.Services.GetService<SessionStore>();
            host.SetStatus($"BaseUrl: {session?.State.BaseUrl ?? "—"}");
        };

        var policy = HyperlinkLike("Политика обработки персональных данных", () => OpenLegal(host, "pd_policy.pdf"));
        var offer = HyperlinkLike("Пользовательское соглашение", () => OpenLegal(host, "offer.pdf"));
        var openLogs = HyperlinkLike("Открыть папку логов", () =>
        {
            try
            {
                AppLog.OpenLogsFolder();
                host.SetStatus(AppLog.LogsDirectory);
            }
            catch (Exception ex) { host.SetStatus(ex.Message); }
        });
        var checkUpdates = HyperlinkLike("Проверить обновления", () => AppUpdateUi.CheckFromUserAsync(host));

        var scLogo = new Image
        {
            Source = LoadPackBitmap("pack://application:,,,/Assets/sc_logo.png"),
            MaxHeight = 100,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 8)
        };

        // The elements are passed in the order they are listed. The TextBlock with empty text only
        // adds a spacer margin between the update link and the Documents section.
        MenuDialogShell.AddBody(host,
            logo,
            versionText,
            new TextBlock { Text = "Сборка: Windows", Margin = new Thickness(0, 0, 0, 8) },
            checkUpdates,
            new TextBlock { Text = "", Margin = new Thickness(0, 0, 0, 4) },
            MenuDialogShell.SectionTitle("Документы"),
            policy,
            offer,
            MenuDialogShell.SectionTitle("Диагностика", 16),
            openLogs,
            new TextBlock { Text = AppLog.LogsDirectory, FontSize = 11, Foreground = MenuDialogShell.TextMuted, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap },
            MenuDialogShell.SectionTitle("Разработчик и владелец", 16),
            scLogo,
            Centered("ООО Пример"),
            Centered("Является зарегистрированным оператором персональных данных"),
            Centered("Для информации - info@portal.example", 10),
            Centered("Пресс-служба - press@portal.example"),
            Centered("Для официальных запросов: request@portal.example"),
            Centered("© 2026 Dranelor", 10));
    }

    /// <summary>
    /// The top margin defaults to 4. Callers pass 10 to set a line a little further from the one
    /// above it.
    /// </summary>
    private static TextBlock Centered(string text, double top = 4) => new()
    {
        Text = text,
        TextAlignment = System.Windows.TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, top, 0, 0),
        FontSize = 12.5,
        Foreground = MenuDialogShell.TextPrimary
    };

    /// <summary>
    /// Gives a plain TextBlock a link look with the accent colour, an underline and a hand cursor.
    /// It calls onClick on a left-button release over the text.
    /// </summary>
    private static TextBlock HyperlinkLike(string text, Action onClick)
    {
        var tb = new TextBlock
        {
            Text = text,
            Foreground = MenuDialogShell.Accent,
            TextDecorations = System.Windows.TextDecorations.Underline,
            Cursor = System.Windows.Input.Cursors.Hand,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 4)
        };
        tb.MouseLeftButtonUp += (_, _) => onClick();
        return tb;
    }

    /// <summary>
    /// Builds the document address from the session base URL, or from a fallback host when there is
    /// no session. Trailing slashes are trimmed so that appending "/storage/doc/offer.pdf" never
    /// produces a double slash. UseShellExecute hands the URL to the system's default handler. Any
    /// exception is shown in the status line.
    /// </summary>
    private static void OpenLegal(MenuDialogShell.Host host, string file)
    {
        try
        {
            var session = App.Services.GetService<SessionStore>();
            var baseUrl = (session?.State.BaseUrl ?? "https://portal.example").TrimEnd('/');
            var url = $"{baseUrl}/storage/doc/{file}";
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex) { host.SetStatus(ex.Message); }
    }

    /// <summary>
    /// Returns null when the URI cannot be parsed or the bitmap constructor throws. An Image with a
    /// null Source simply shows nothing.
    /// </summary>
    private static ImageSource? LoadPackBitmap(string packUri)
    {
        try
        {
            return new BitmapImage(new Uri(packUri, UriKind.Absolute));
        }
        catch
        {
            return null;
        }
    }
}
