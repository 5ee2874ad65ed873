/*
 * Recognises group system events, from the message type or else from known phrases in the text.
 * FormatLine rewrites such text to start with the actor's name, using the same invite phrase and
 * Suffixes as the recognition check.
 */
namespace Ralvadex.Messenger.Core.Chat;

/// <summary>Системные строки групп (invite/leave/pin): на клиенте без аватара и пузыря.</summary>
public static class GroupSystemNotice
{
    private static readonly string[] Suffixes =
    [
        " присоединился к чату.",
        " покинул чат.",
        " закрепил сообщение.",
        " открепил сообщение.",
        " передал управление группой "
    ];

    public static bool IsNotice(string? messageType, string? text)
    {
        var mt = (messageType ?? "").Trim();
        if (mt.Equals("system", StringComparison.OrdinalIgnoreCase))
            return true;
        // Any explicit type other than system or text rules the message out. An empty type or text
        // falls back to the phrase check.
        if (mt.Length > 0 && !mt.Equals("text", StringComparison.OrdinalIgnoreCase))
            return false;
        return LooksLike(text);
    }

    public static bool LooksLike(string? raw)
    {
        var s = raw?.Trim() ?? "";
        if (s.Length == 0)
            return false;
        if (s.Contains("пригласил в чат", StringComparison.OrdinalIgnoreCase))
            return true;
        foreach (var suffix in Suffixes)
        {
            if (s.Contains(suffix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>Короткая строка по центру ленты.</summary>
    public static string FormatLine(string? raw, string? actorName)
    {
        var s = raw?.Trim() ?? "";
        if (s.Length == 0)
            return "Системное событие";

        var actor = string.IsNullOrWhiteSpace(actorName) ? "Пользователь" : actorName.Trim();
        // The invite form keeps only the actor and drops who was invited.
        if (s.Contains("пригласил в чат", StringComparison.OrdinalIgnoreCase))
            return $"{actor} пригласил в чат пользователя";

        foreach (var suffix in Suffixes)
        {
            var idx = s.IndexOf(suffix, StringComparison.OrdinalIgnoreCase);
            // The first suffix found wins, and everything before it is replaced by the actor: "X
            // покинул чат." with actor "B" becomes "B покинул чат.". For the ownership suffix, the
            // name after it is kept.
            if (idx >= 0)
                return actor + s[idx..];
        }

        return s;
    }
}
