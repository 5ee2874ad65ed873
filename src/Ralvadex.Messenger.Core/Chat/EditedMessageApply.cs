using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Core.Chat;

/// <summary>
/// Слияние свежих полей правки в карточку собеседника (без смены MessageId — та же строка в UI).
/// </summary>
public static class EditedMessageApply
{
    /// <summary>
    /// Fields are only overwritten, never cleared. Null or blank values in fresh keep the existing
    /// ones.
    /// </summary>
    public static void Apply(ChatMessageDto existing, ChatMessageDto fresh)
    {
        // A fresh copy carrying only MessageType counts as no edit, so its type is not applied.
        if (fresh.ChannelPost == null && fresh.PlainText == null && string.IsNullOrWhiteSpace(fresh.EditedAt))
            return;

        if (fresh.ChannelPost != null)
            existing.ChannelPost = fresh.ChannelPost;

        if (fresh.PlainText != null)
            existing.PlainText = fresh.PlainText;

        if (!string.IsNullOrWhiteSpace(fresh.EditedAt))
            existing.EditedAt = fresh.EditedAt;

        if (!string.IsNullOrWhiteSpace(fresh.MessageType))
            existing.MessageType = fresh.MessageType;
    }
}
