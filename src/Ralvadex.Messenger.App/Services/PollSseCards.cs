/*
 * Pulls poll and checklist payloads out of an event's JSON data object, reading snake_case
 * property names case-insensitively, and passes a poll on to ChatMessageMerge.ApplyPollCard for a
 * message row.
 */
using System.Collections.Generic;
using System.Text.Json;
using Ralvadex.Messenger.Core.Chat;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.Services;

internal static class PollSseCards
{
    static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// The "polls" and "poll" properties are read independently. The result is true if a single
    /// poll parsed or the list is non-empty, so {"polls":[]} gives false. data must be a JSON
    /// object, and a malformed value throws from Deserialize.
    /// </summary>
    public static bool TryRead(JsonElement data, out ChatPollDto? poll, out List<ChatPollDto>? polls)
    {
        poll = null;
        polls = null;
        if (data.TryGetProperty("polls", out var pollsEl) && pollsEl.ValueKind == JsonValueKind.Array)
            polls = JsonSerializer.Deserialize<List<ChatPollDto>>(pollsEl.GetRawText(), Opts);
        if (data.TryGetProperty("poll", out var pollEl) && pollEl.ValueKind == JsonValueKind.Object)
            poll = JsonSerializer.Deserialize<ChatPollDto>(pollEl.GetRawText(), Opts);
        return poll is not null || (polls is { Count: > 0 });
    }

    public static void Apply(ChatMessageDto row, ChatPollDto poll, List<ChatPollDto>? polls) =>
        ChatMessageMerge.ApplyPollCard(row, poll, polls);

    public static ChatChecklistDto? ReadChecklist(JsonElement data)
    {
        // An absent property, a JSON null or any non-object value gives null.
        if (!data.TryGetProperty("checklist", out var checklistEl)
            || checklistEl.ValueKind != JsonValueKind.Object)
            return null;
        return JsonSerializer.Deserialize<ChatChecklistDto>(checklistEl.GetRawText(), Opts);
    }
}
