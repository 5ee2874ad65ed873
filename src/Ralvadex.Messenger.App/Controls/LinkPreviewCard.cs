/*
 * Shows one preview under a message for the first recognised link in SourceText, chosen in a fixed
 * priority: an entity card, then an audio stream plate, then a video host plate, then a generic
 * web preview with favicon, title, subtitle and optional image. All four views are built once in
 * the constructor, and ApplySource only switches their visibility and refills their contents. Data
 * is first peeked synchronously from static caches; later results arrive through static Updated
 * events. Those events are subscribed only while the control is loaded and are filtered against
 * the URL currently shown. Clicks on the stream, video or web header open the current URL through
 * the shell.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Ralvadex.Messenger.App.Services;
using static Ralvadex.Messenger.App.Services.DranelorEntityCards;
using Ralvadex.Messenger.App.Windows;
using Ralvadex.Messenger.Core.Channel;
using Ralvadex.Messenger.Core.Chat;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>Превью ссылок: карточка entity, поток 🎧, видео или веб-превью.</summary>
public sealed class LinkPreviewCard : StackPanel
{
    /// <summary>
    /// Static and frozen, so one brush instance serves every card without per-instance allocation.
    /// </summary>
    private static readonly Brush Accent = Freeze(Color.FromRgb(0xD3, 0x2F, 0x2F));
    private static readonly Brush Muted = Freeze(Color.FromRgb(0x6B, 0x6B, 0x6B));
    private static readonly Brush Text = Freeze(Color.FromRgb(0x1A, 0x1A, 0x1A));

    /// <summary>
    /// The default is an empty string, and every change reruns ApplySource, even before the control
    /// is loaded.
    /// </summary>
    public static readonly DependencyProperty SourceTextProperty =
        DependencyProperty.Register(
            nameof(SourceText),
            typeof(string),
            typeof(LinkPreviewCard),
            new PropertyMetadata("", OnSourceChanged));

    private readonly StackPanel _web;
    private readonly ChannelStreamPlate _stream;
    private readonly ChannelVideoHostPlate _video;
    /// <summary>
    /// Non-null only in stream mode; OnPreviewUpdated uses it to send incoming data to the stream
    /// plate instead of the web view.
    /// </summary>
    private ChannelAudioStreamRef? _streamRef;
    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;
    private readonly CachedRemoteImage _icon;
    private readonly CachedRemoteImage _image;
    private readonly TextBlock _warn;
    /// <summary>Карточка DRANELOR entity (контакт/группа/профиль) вместо web‑preview.</summary>
    private readonly StackPanel _entity;
    private readonly TextBlock _entityKind;
    private readonly TextBlock _entityTitle;
    private readonly TextBlock _entityDescription;
    private readonly TextBlock _entityCount;
    private readonly CachedRemoteImage _entityAvatar;
    private readonly Button _entityAction;
    /// <summary>
    /// URL opened on click and matched against preview updates; it stays null in entity mode and
    /// when no link is found, so neither clicks nor preview updates act then.
    /// </summary>
    private string? _url;
    /// <summary>
    /// Matched ordinally against entity updates so that only results for the link currently shown
    /// are rendered.
    /// </summary>
    private string? _entityUrl;
    /// <summary>
    /// Set only by ShowEntity; it is null while the placeholder is shown, which makes the action
    /// button a no-op until real data arrives.
    /// </summary>
    private DranelorEntityCards.Model? _entityModel;
    /// <summary>
    /// True while a confirmation is in flight; it blocks re-entry and keeps the button disabled
    /// even if ShowEntity re-renders meanwhile.
    /// </summary>
    private bool _entityBusy;
    /// <summary>
    /// Keeps the Loaded and Unloaded handlers paired, so repeated Loaded events never add a second
    /// handler to the static events.
    /// </summary>
    private bool _hooked;

    public string SourceText
    {
        get => (string)GetValue(SourceTextProperty);
        set => SetValue(SourceTextProperty, value);
    }

    public LinkPreviewCard()
    {
        Margin = new Thickness(0, 6, 0, 0);
        // Starts hidden; ApplySource makes it visible only once it finds a link.
        Visibility = Visibility.Collapsed;

        // Decodes at 40 px, twice the 20 px layout size.
        _icon = new CachedRemoteImage
        {
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
            DecodePixelWidth = 40,
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center
        };

        _title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Accent,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 34,
            VerticalAlignment = VerticalAlignment.Center
        };

        _subtitle = new TextBlock
        {
            FontSize = 12,
            Foreground = Muted,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 64,
            Margin = new Thickness(0, 4, 0, 0),
            Visibility = Visibility.Collapsed
        };

        var headerLine = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal
        };
        headerLine.Children.Add(_icon);
        _title.Margin = new Thickness(8, 0, 0, 0);
        headerLine.Children.Add(_title);

        var col2 = new StackPanel();
        col2.Children.Add(headerLine);
        col2.Children.Add(_subtitle);

        // The columns are a 3 px accent bar, an 8 px gap and the remaining width for the text; the
        // whole grid shows a hand cursor and opens the link.
        var inner = new Grid { Cursor = Cursors.Hand };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var accent = new System.Windows.Controls.Border
        {
            Width = 3,
            Height = 36,
            Background = Accent,
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
            Opacity = 0.85
        };
        Grid.SetColumn(col2, 2);
        inner.Children.Add(accent);
        inner.Children.Add(col2);
        // Only this header grid opens the link in web mode; the image and the warning text have no
        // click handler.
        inner.MouseLeftButtonUp += OnOpen;

        _warn = new TextBlock
        {
            Text = "Не переходите по ссылке если не уверены в надежности отправителя",
            FontSize = 11,
            Foreground = Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };

        _image = new CachedRemoteImage
        {
            Height = 148,
            Stretch = Stretch.UniformToFill,
            CornerRadius = new CornerRadius(8),
            DecodePixelWidth = 960,
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, 6),
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // Vertical order of the web view is image, then header, then warning.
        _web = new StackPanel();
        _web.Children.Add(_image);
        _web.Children.Add(inner);
        _web.Children.Add(_warn);

        _entityAvatar = new CachedRemoteImage
        {
            Width = 44,
            Height = 44,
            Stretch = Stretch.UniformToFill,
            DecodePixelWidth = 88,
            CornerRadius = new CornerRadius(22),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Top
        };
        _entityKind = new TextBlock
        {
            FontSize = 11,
            Foreground = Muted
        };
        _entityTitle = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Text,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 40
        };
        _entityDescription = new TextBlock
        {
            FontSize = 12,
            Foreground = Muted,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 48,
            Margin = new Thickness(0, 2, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _entityCount = new TextBlock
        {
            FontSize = 12,
            Foreground = Muted,
            Margin = new Thickness(0, 2, 0, 0),
            Visibility = Visibility.Collapsed
        };

        var entityText = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        entityText.Children.Add(_entityKind);
        entityText.Children.Add(_entityTitle);
        entityText.Children.Add(_entityDescription);
        entityText.Children.Add(_entityCount);

        var entityRow = new Grid();
        entityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        entityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(entityText, 1);
        entityRow.Children.Add(_entityAvatar);
        entityRow.Children.Add(entityText);

        // The initial label is replaced by the model's ActionLabel whenever ShowEntity runs.
        _entityAction = MenuDialogShell.GlassButton("Добавить в контакты", primary: true, width: 160);
        // Высота задаётся локально, чтобы карточка оставалась компактной.
        _entityAction.Height = 32;
        _entityAction.HorizontalAlignment = HorizontalAlignment.Left;
        _entityAction.Margin = new Thickness(0, 8, 0, 0);
        _entityAction.Click += OnEntityAction;

        _entity = new StackPanel { Visibility = Visibility.Collapsed };
        _entity.Children.Add(entityRow);
        _entity.Children.Add(_entityAction);

        _stream = new ChannelStreamPlate { Visibility = Visibility.Collapsed };
        _stream.MouseLeftButtonUp += OnOpen;

        _video = new ChannelVideoHostPlate { Visibility = Visibility.Collapsed };
        _video.MouseLeftButtonUp += OnOpen;

        // All four views are children for the whole lifetime, and ApplySource keeps at most one of
        // them visible.
        Children.Add(_entity);
        Children.Add(_stream);
        Children.Add(_video);
        Children.Add(_web);

        // ApplySource runs after subscribing, so an update raised right after its cache peek still
        // reaches this card; on a repeated load it also picks up results that arrived while
        // unloaded.
        Loaded += (_, _) =>
        {
            if (_hooked) return;
            LinkPreviewService.Updated += OnPreviewUpdated;
            DranelorEntityCards.Updated += OnEntityUpdated;
            _hooked = true;
            ApplySource();
        };
        // Unsubscribing here stops the static events from keeping an unloaded card alive and
        // rendering into it.
        Unloaded += (_, _) =>
        {
            if (!_hooked) return;
            LinkPreviewService.Updated -= OnPreviewUpdated;
            DranelorEntityCards.Updated -= OnEntityUpdated;
            _hooked = false;
        };
    }

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((LinkPreviewCard)d).ApplySource();

    private void ApplySource()
    {
        // Entity links are checked first, so a message with both an entity link and an ordinary
        // URL shows only the entity card.
        var entity = MessengerLinkPreviewHtml.FirstDranelorEntity(SourceText);
        if (entity.HasValue)
        {
            // Карточка DRANELOR entity приоритетнее обычного OG-превью.
            _url = null;
            // Clearing the URL and the stream reference makes preview updates and clicks ignore
            // this card while the entity card is shown.
            _streamRef = null;
            _stream.Visibility = Visibility.Collapsed;
            _video.Visibility = Visibility.Collapsed;
            _web.Visibility = Visibility.Collapsed;
            _entity.Visibility = Visibility.Visible;
            _entityUrl = entity.Value.Url;
            Visibility = Visibility.Visible;
            // On a cache hit the card renders at once; otherwise a placeholder is shown and the
            // request's result later arrives through OnEntityUpdated, matched by _entityUrl.
            var cached = DranelorEntityCards.Peek(entity.Value.Url);
            if (cached is not null)
                ShowEntity(cached);
            else
            {
                ShowEntityLoading(entity.Value);
                DranelorEntityCards.Request(entity.Value);
            }
            return;
        }

        // Leaving entity mode clears its state, so a late entity result for the previous text is
        // dropped by the URL check.
        _entityUrl = null;
        _entityModel = null;
        _entity.Visibility = Visibility.Collapsed;

        var stream = ChannelAudioStreamUrl.FirstIn(SourceText);
        if (stream is not null)
        {
            _streamRef = stream;
            _url = stream.Url;
            _web.Visibility = Visibility.Collapsed;
            _video.Visibility = Visibility.Collapsed;
            _stream.Visibility = Visibility.Visible;
            Visibility = Visibility.Visible;
            // The plate renders immediately with whatever the memory cache holds, possibly null. A
            // request is then always issued, and its result refines the plate through
            // OnPreviewUpdated.
            ShowStream(stream, LinkPreviewService.PeekMemory(stream.Url));
            LinkPreviewService.Request(stream.Url);
            return;
        }

        var video = ChannelVideoUrl.FirstIn(SourceText);
        if (video is not null)
        {
            _streamRef = null;
            _url = video.Url;
            _web.Visibility = Visibility.Collapsed;
            _stream.Visibility = Visibility.Collapsed;
            _video.Visibility = Visibility.Visible;
            Visibility = Visibility.Visible;
            // Video links fetch no metadata; the plate is filled only from the parsed link, with
            // no poster input passed.
            _video.Show(video, video.HostLabel, video.Poster(null));
            return;
        }

        // Fallback path: the web view is shown for any ordinary openable URL.
        _streamRef = null;
        _stream.Visibility = Visibility.Collapsed;
        _video.Visibility = Visibility.Collapsed;
        _web.Visibility = Visibility.Visible;

        var url = MessengerLinkPreviewHtml.FirstOpenUrl(SourceText);
        _url = url;
        // When no openable URL exists, the whole control collapses and _url stays null.
        if (url is null)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        Visibility = Visibility.Visible;
        var cachedWeb = LinkPreviewService.PeekMemory(url);
        if (cachedWeb is not null)
        {
            Show(url, cachedWeb);
        }
        else
        {
            // Немедленно — favicon и хост (лёгкие always-on поля).
            Show(url, new LinkPreviewService.Data(
                null,
                null,
                MessengerLinkPreviewHtml.GoogleFaviconUrl(url),
                null));
            // The placeholder above shows only the fallback favicon and the host label; when
            // fetched data arrives, OnPreviewUpdated re-renders if _url still matches.
            LinkPreviewService.Request(url);
        }
    }

    /// <summary>Заглушка пока ответ entity ещё не получен — без спиннера,
    /// чтобы вёрстка не прыгала, когда данные доезжают.</summary>
    private void ShowEntityLoading(MessengerLinkPreviewHtml.DranelorEntityLink link)
    {
        // The kind label is inferred from the link alone: a ChatId means a group, anything else a
        // contact.
        _entityKind.Text = link.ChatId is not null ? "Группа" : "Контакт";
        _entityTitle.Text = "Загрузка…";
        _entityDescription.Visibility = Visibility.Collapsed;
        _entityCount.Visibility = Visibility.Collapsed;
        _entityAvatar.SourceUrl = null;
        _entityAction.Visibility = Visibility.Collapsed;
        // Clearing the model keeps OnEntityAction from acting on data from an earlier link.
        _entityModel = null;
    }

    private void OnEntityUpdated(string url, DranelorEntityCards.Model model)
    {
        // The static event may fire on another thread, so the call re-posts itself to the UI
        // thread before reading _entityUrl or touching controls.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnEntityUpdated(url, model));
            return;
        }

        // Results for any other URL are dropped, for example a request started before SourceText
        // changed.
        if (!string.Equals(url, _entityUrl, StringComparison.Ordinal)) return;
        ShowEntity(model);
    }

    private void ShowEntity(DranelorEntityCards.Model model)
    {
        _entityModel = model;
        _entityKind.Text = model.Kind;
        _entityTitle.Text = model.Title;
        // The avatar URL goes through AbsoluteMediaUrl before it is assigned.
        _entityAvatar.SourceUrl = MenuDialogShell.AbsoluteMediaUrl(model.AvatarUrl);

        if (!string.IsNullOrWhiteSpace(model.Description))
        {
            _entityDescription.Text = model.Description;
            _entityDescription.Visibility = Visibility.Visible;
        }
        else
        {
            _entityDescription.Visibility = Visibility.Collapsed;
        }

        if (!string.IsNullOrWhiteSpace(model.CountLine))
        {
            _entityCount.Text = model.CountLine;
            _entityCount.Visibility = Visibility.Visible;
        }
        else
        {
            _entityCount.Visibility = Visibility.Collapsed;
        }

        if (!string.IsNullOrWhiteSpace(model.ActionLabel))
        {
            _entityAction.Content = model.ActionLabel;
            _entityAction.Visibility = Visibility.Visible;
            // Keeps the button disabled while a confirmation is still running, even after a
            // re-render.
            _entityAction.IsEnabled = !_entityBusy;
        }
        else
        {
            _entityAction.Visibility = Visibility.Collapsed;
        }
    }

    private async void OnEntityAction(object sender, RoutedEventArgs e)
    {
        // Marked handled before the guard, so the click never bubbles to parent elements, even
        // when nothing is done.
        e.Handled = true;
        var model = _entityModel;
        if (model is null || _entityBusy || string.IsNullOrWhiteSpace(model.ActionLabel)) return;

        _entityBusy = true;
        _entityAction.IsEnabled = false;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the finally block needs to
            // touch the button.
            await DranelorEntityCards.ConfirmAsync(model).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failure becomes a toast with the exception message; if no ToastService is
            // registered, GetService returns null and the error is dropped.
            App.Services.GetService<ToastService>()?.ShowMessageToast("Dranelor", ex.Message);
        }
        finally
        {
            _entityBusy = false;
            // Re-enables only a visible button; if a re-render hid it meanwhile, it stays hidden.
            if (_entityAction.Visibility == Visibility.Visible)
                _entityAction.IsEnabled = true;
        }
    }

    private void OnPreviewUpdated(string url, LinkPreviewService.Data data)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnPreviewUpdated(url, data));
            return;
        }

        // Same ordinal URL filter as entity updates; in entity mode _url is null, so nothing
        // matches.
        if (!string.Equals(url, _url, StringComparison.Ordinal)) return;
        // In stream mode the data refreshes the stream plate, and the web view is left untouched.
        var stream = _streamRef;
        if (stream is not null)
        {
            ShowStream(stream, data);
            return;
        }

        Show(url, data);
    }

    private void ShowStream(ChannelAudioStreamRef stream, LinkPreviewService.Data? data)
    {
        // The title is trimmed, and a blank title becomes null. The artist is always null, and the
        // cover is the preview image URL.
        var title = data?.Title?.Trim();
        _stream.Apply(
            stream,
            artist: null,
            title: string.IsNullOrWhiteSpace(title) ? null : title,
            cover: data?.ImageUrl);
    }

    private void Show(string url, LinkPreviewService.Data data)
    {
        // Three candidate labels: the trimmed page title, the host label and a one-line URL capped
        // at 48 characters.
        var host = MessengerLinkPreviewHtml.HostLabel(url);
        var ogTitle = string.IsNullOrWhiteSpace(data.Title) ? null : data.Title.Trim();
        var desc = string.IsNullOrWhiteSpace(data.Description) ? null : data.Description.Trim();
        var shortUrl = MessengerLinkUrls.OneLineLabel(url, 48);

        // Title precedence is page title, then host, then short URL; with no fetched data, the
        // host label becomes the title.
        var primary = ogTitle ?? host ?? shortUrl;
        _title.Text = primary;
        // favicon: показываем всегда, при отсутствии — запасной URL иконки.
        _icon.SourceUrl = string.IsNullOrWhiteSpace(data.FaviconUrl)
            ? MessengerLinkPreviewHtml.GoogleFaviconUrl(url)
            : data.FaviconUrl;

        if (!string.IsNullOrWhiteSpace(data.ImageUrl))
        {
            _image.SourceUrl = data.ImageUrl;
            _image.Visibility = Visibility.Visible;
        }
        else
        {
            _image.SourceUrl = null;
            _image.Visibility = Visibility.Collapsed;
        }

        // A description always wins. With a page title and a host, the host becomes the subtitle;
        // for example, title T, no description and host H give title T and subtitle H. With a
        // title but no host, the short URL is used.
        string? subtitle = null;
        if (desc is not null)
            subtitle = desc;
        else if (ogTitle is not null && host is not null)
            subtitle = host;
        else if (ogTitle is not null)
            subtitle = shortUrl;
        else if (host is not null && !string.Equals(host, primary, StringComparison.Ordinal))
            subtitle = shortUrl;

        // A subtitle equal to the title is hidden, so the same text never appears twice.
        if (!string.IsNullOrWhiteSpace(subtitle) &&
            !string.Equals(subtitle, primary, StringComparison.Ordinal))
        {
            _subtitle.Text = subtitle;
            // A description gets 64 px of height, while a host or URL line gets 32 px.
            _subtitle.MaxHeight = desc is not null ? 64 : 32;
            _subtitle.Visibility = Visibility.Visible;
        }
        else
        {
            _subtitle.Text = "";
            _subtitle.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Does nothing without a URL, so in entity mode and with no link, clicks pass through
    /// unhandled.
    /// </summary>
    private void OnOpen(object sender, MouseButtonEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_url)) return;
        try
        {
            // Shell execution hands the URL to the system's default handler; any exception from
            // the launch is swallowed.
            Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true });
        }
        catch
        {
            // ignore
        }

        // Reached after any launch attempt, failed or not, so the click never reaches parent
        // elements.
        e.Handled = true;
    }

    /// <summary>
    /// A frozen brush is read-only and may be shared across threads, which the static brush fields
    /// rely on.
    /// </summary>
    private static SolidColorBrush Freeze(Color color)
    {
        var b = new SolidColorBrush(color);
        b.Freeze();
        return b;
    }
}
