/*
 * Chooses the sender label and avatar shown in the chat feed. For each one it walks a fixed order
 * of fallback sources and takes the first usable value. Names that are blank, or that match the
 * pattern "UIN" followed by digits, count as unusable.
 */
using System.Text.RegularExpressions;

namespace Ralvadex.Messenger.Core.Chat;

/// <summary>Имя отправителя в ленте чата — не показываем UIN как заголовок.</summary>
public static class ChatFeedSender
{
    private static readonly Regex UinLabel =
        new(@"^UIN\s+\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string? Normalized(string? raw)
    {
        var t = raw?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        // The match is case-insensitive and must cover the whole trimmed string, so "uin 42" is
        // rejected and "UIN 42 x" is kept.
        if (UinLabel.IsMatch(t)) return null;
        return t;
    }

    /// <param name="contactName">Имя собеседника из списка контактов.</param>
    public static string ResolveName(string? messageName, bool mine, bool isPrivate, string? privateTitle,
        string? participantName, string? contactName)
    {
        var fromMsg = Normalized(messageName);
        if (fromMsg != null) return fromMsg;

        // The private chat title is the peer's name, so it is only used for the other side's
        // messages.
        if (!mine && isPrivate)
        {
            var title = Normalized(privateTitle);
            if (title != null) return title;
        }

        var fromPart = Normalized(participantName);
        if (fromPart != null) return fromPart;

        var fromContact = Normalized(contactName);
        if (fromContact != null) return fromContact;

        // Used when no source is usable: the user's own messages get "Я", and anyone else gets
        // "?".
        return mine ? "Я" : "?";
    }

    /// <summary>
    /// Returns the first non-blank trimmed URL, or null if all are blank. Unlike names, URLs are
    /// not checked against the UIN pattern.
    /// </summary>
    public static string? ResolveOtherAvatar(string? messageUrl, string? participantUrl, string? contactUrl,
        string? privatePeerUrl)
    {
        var fromMsg = NonBlank(messageUrl);
        if (fromMsg != null) return fromMsg;

        var fromPart = NonBlank(participantUrl);
        if (fromPart != null) return fromPart;

        var fromContact = NonBlank(contactUrl);
        if (fromContact != null) return fromContact;

        return NonBlank(privatePeerUrl);
    }

    private static string? NonBlank(string? value)
    {
        var t = value?.Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }
}
