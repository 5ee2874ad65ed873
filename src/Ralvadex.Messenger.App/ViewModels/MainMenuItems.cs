/*
 * View models for navigation and list display: section tabs with selection and badge state, menu
 * entries bound to commands, and list rows. ListItemVm rows come from factories, Header and
 * ActionTile for fixed rows and FromChat and FromContact for data rows. The data factories read
 * AppearanceSettings.Instance at call time to choose subtitle text, status image, margins and card
 * style. Those choices are stored in init-only properties, so a settings change appears only after
 * rows are rebuilt. URL resolution is left to the caller's absUrl and optional statusSmileUrl
 * functions.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralvadex.Messenger.App.Services;

namespace Ralvadex.Messenger.App.ViewModels;

public partial class SectionNavVm : ObservableObject
{
    public ListSectionKind Kind { get; }
    public string Icon { get; }
    public string Title { get; }

    /// <summary>
    /// Generated IsSelected and Badge properties notify the view after construction, while Kind,
    /// Icon and Title stay fixed.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _badge;
    public SectionNavVm(ListSectionKind kind, string icon, string title)
    {
        Kind = kind;
        Icon = icon;
        Title = title;
    }
}

public sealed class MenuItemVm
{
    /// <summary>
    /// One shared frozen brush is the title color for every item created without its own brush.
    /// </summary>
    private static readonly Brush TextPrimaryBrush = FreezeBrush(
        new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)));

    public string Icon { get; }
    public string Title { get; }
    public System.Windows.Input.ICommand Command { get; }

    /// <summary>Цвет подписи.</summary>
    public Brush TitleBrush { get; }

    public MenuItemVm(string icon, string title, System.Windows.Input.ICommand command, Brush titleBrush = null)
    {
        Icon = icon;
        Title = title;
        Command = command;
        // A null titleBrush falls back to the shared default, so TitleBrush always holds a brush.
        TitleBrush = titleBrush ?? TextPrimaryBrush;
    }

    /// <summary>
    /// Freezes in place and returns the same instance, which lets it wrap a new brush inside a
    /// field initializer.
    /// </summary>
    private static Brush FreezeBrush(Brush b)
    {
        b.Freeze();
        return b;
    }
}

public sealed class ListItemVm
{
    public bool IsHeader { get; init; }
    public bool IsActionTile { get; init; }
    public ListActionKind ActionKind { get; init; }
    public string ActionIcon { get; init; }
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string StatusSmileUrl { get; init; }
    public string Presence { get; init; } = "";
    public string Initial { get; init; } = "?";
    public string Avatar { get; init; }
    public bool IsOnline { get; init; }
    public string UnreadText { get; init; }
    public Ralvadex.Messenger.Core.Models.ChatDto Chat { get; init; }
    public Ralvadex.Messenger.Core.Models.ContactDto Contact { get; init; }

    /// <summary>
    /// These defaults match the glass, non-fade layout; Header and ActionTile rows keep them, while
    /// FromChat and FromContact compute their own.
    /// </summary>
    public Thickness RowContentMargin { get; init; } = new Thickness(6, 0, 8, 0);

    public Thickness AvatarMargin { get; init; } = new Thickness(0, 0, 12, 0);

    public bool UseGlassPlaque { get; init; } = true;

    /// <summary>
    /// Header rows carry only a title; Chat, Contact and the other optional fields stay null.
    /// </summary>
    public static ListItemVm Header(string title) => new() { IsHeader = true, Title = title };

    public static ListItemVm ActionTile(ListActionKind kind, string title, string subtitle, string icon) =>
        new()
        {
            IsActionTile = true,
            ActionKind = kind,
            Title = title,
            Subtitle = subtitle,
            ActionIcon = icon,
        };

    public static ListItemVm FromChat(Ralvadex.Messenger.Core.Models.ChatDto c,
        Func<string, string> absUrl,
        Func<string, string> statusSmileUrl = null)
    {
        // A null count is treated as zero. The badge text is null at 0, the number up to 99 and
        // "99+" above, so 5 gives "5" and 150 gives "99+".
        var unread = c.UnreadCount ?? 0;
        var showStatus = AppearanceSettings.Instance.ContactListShowStatus;
        var useGlass = AppearanceSettings.Instance.CardStyle != CardStyleKind.MessageLine;
        // Only private chats can be online, and only when OtherUserStatus equals "online" ignoring
        // case; group chats always read offline.
        var online = c.IsPrivate
            && string.Equals(c.OtherUserStatus, "online", StringComparison.OrdinalIgnoreCase);
        string subtitle;
        // With status shown, a private chat uses its trimmed status text and a group its trimmed
        // short description; otherwise the last message preview or a placeholder is used.
        if (showStatus)
        {
            if (c.IsPrivate)
            {
                var st = (c.OtherMessengerStatusText ?? "").Trim();
                var hasImg = !string.IsNullOrWhiteSpace(c.OtherMessengerStatusSmileUrl);
                subtitle = string.IsNullOrWhiteSpace(st) && !hasImg ? "" : st;
            }
            else
            {
                subtitle = (c.ShortDescription ?? "").Trim();
            }
        }
        else
        {
            subtitle = string.IsNullOrWhiteSpace(c.LastMessagePreview)
                ? "Сообщений пока нет"
                : c.LastMessagePreview;
        }

        // The image is resolved only for private chats with status shown; statusSmileUrl takes
        // precedence over absUrl, and the resolver is called even when the raw URL is null.
        var showImg = showStatus && c.IsPrivate ? (statusSmileUrl ?? absUrl)(c.OtherMessengerStatusSmileUrl) : null;

        var fadeLayout = AppearanceSettings.Instance.AvatarStyle == AvatarStyleKind.EdgeFade;
        // Fade avatars get no left padding and a 4-unit gap; otherwise the gap is 12 and the left
        // padding is 6 for glass cards or 8 for message-line cards.
        var row = fadeLayout
            ? new Thickness(0, 0, 8, 0)
            : useGlass
                ? new Thickness(6, 0, 8, 0)
                : new Thickness(8, 0, 8, 0);
        var avSep = fadeLayout
            ? new Thickness(0, 0, 4, 0)
            : new Thickness(0, 0, 12, 0);

        // The title is copied as given; InitialOf copes with a null or blank title.
        return new ListItemVm
        {
            Title = c.Title,
            Subtitle = subtitle,
            StatusSmileUrl = showImg,
            Initial = InitialOf(c.Title),
            Avatar = absUrl(c.ListAvatarUrl),
            IsOnline = online,
            UnreadText = unread > 0 ? (unread > 99 ? "99+" : unread.ToString()) : null,
            RowContentMargin = row,
            AvatarMargin = avSep,
            UseGlassPlaque = useGlass,
            Chat = c,
        };
    }

    public static ListItemVm FromContact(Ralvadex.Messenger.Core.Models.ContactDto c,
        Func<string, string> absUrl,
        Func<string, string> statusSmileUrl = null)
    {
        var showStatus = AppearanceSettings.Instance.ContactListShowStatus;
        var useGlass = AppearanceSettings.Instance.CardStyle != CardStyleKind.MessageLine;
        var fadeLayout = AppearanceSettings.Instance.AvatarStyle == AvatarStyleKind.EdgeFade;
        var showImg = showStatus
            ? (statusSmileUrl ?? absUrl)(c.MessengerStatusSmileUrl)
            : null;
        // Here the blank check uses the resolved image URL, not the raw one. With status hidden,
        // the text depends only on IsOnline, and null reads as offline.
        var sub = showStatus
            ? (string.IsNullOrWhiteSpace(c.MessengerStatusText) && string.IsNullOrWhiteSpace(showImg)
                ? ""
                : (c.MessengerStatusText ?? "").Trim())
            : (c.IsOnline == true ? "в сети" : "не в сети");

        // Same margin rules as FromChat, driven by the same two appearance settings.
        var row = fadeLayout
            ? new Thickness(0, 0, 8, 0)
            : useGlass
                ? new Thickness(6, 0, 8, 0)
                : new Thickness(8, 0, 8, 0);
        var avSep = fadeLayout
            ? new Thickness(0, 0, 4, 0)
            : new Thickness(0, 0, 12, 0);

        // Contact rows set no UnreadText, so they never show an unread badge.
        return new ListItemVm
        {
            Title = c.Title,
            Subtitle = sub,
            StatusSmileUrl = showImg,
            Initial = InitialOf(c.Title),
            Avatar = absUrl(c.AvatarUrl),
            IsOnline = c.IsOnline == true,
            RowContentMargin = row,
            AvatarMargin = avSep,
            UseGlassPlaque = useGlass,
            Contact = c,
        };
    }

    /// <summary>
    /// Trims the name and upper-cases its first character invariantly, so " anna" gives "A"; a null
    /// or blank name gives "?".
    /// </summary>
    private static string InitialOf(string name)
    {
        var t = (name ?? "").Trim();
        return t.Length == 0 ? "?" : t[..1].ToUpperInvariant();
    }
}
