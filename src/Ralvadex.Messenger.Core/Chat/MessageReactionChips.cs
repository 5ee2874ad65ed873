/*
 * Turns a message's reactions into one space-separated token string and checks whether the current
 * user reacted with a given smile. Names are compared ignoring case and surrounding colons.
 */
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Core.Chat;

/// <summary>Строка чипов реакций под сообщением: одинаковые смайлы сливаются, счётчики суммируются.</summary>
public static class MessageReactionChips
{
    /// <summary>Токены реакций через пробел; null, если реакций нет.</summary>
    public static string? Format(IReadOnlyList<MessageReactionDto>? reactions, bool showCounts)
    {
        if (reactions is null || reactions.Count == 0)
        {
            return null;
        }

        var chips = new List<(string Name, int Count)>();
        foreach (var reaction in reactions)
        {
            // Whitespace and colons are stripped so :Smile: and smile merge; entries with an empty
            // name are skipped.
            var name = (reaction.SmileName ?? "").Trim().Trim(':');
            if (name.Length == 0)
            {
                continue;
            }

            // A missing, zero or negative count counts as one reaction.
            var count = reaction.Count is > 0 ? reaction.Count.Value : 1;
            var merged = false;
            // A linear search keeps the first spelling and first-seen order, for example smile×2
            // and SMILE×1 become one chip smile with count 3.
            for (var i = 0; i < chips.Count; i++)
            {
                if (string.Equals(chips[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    chips[i] = (chips[i].Name, chips[i].Count + count);
                    merged = true;
                    break;
                }
            }

            if (!merged)
            {
                chips.Add((name, count));
            }
        }

        if (chips.Count == 0)
        {
            return null;
        }

        // When showCounts is false a count of 0 is passed, so tokens carry no number.
        return string.Join(" ", chips.Select(c => Token(c.Name, showCounts ? c.Count : 0)));
    }

    public static bool IncludesMySmile(IReadOnlyList<MessageReactionDto>? reactions, string smile)
    {
        var name = smile.Trim().Trim(':');
        if (name.Length == 0 || reactions is null)
        {
            return false;
        }

        foreach (var reaction in reactions)
        {
            // Only entries marked as the user's own match; a null ReactedByMe counts as not.
            if (reaction.ReactedByMe == true &&
                string.Equals((reaction.SmileName ?? "").Trim().Trim(':'), name,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string Token(string name, int count)
    {
        var body = name.Trim(':');
        if (body.Length == 0)
        {
            body = "like";
        }

        // Names starting with a letter, digit, hyphen or underscore become :name:count, for
        // example :smile:3; any other name, such as an emoji character, is emitted as is with the
        // count appended.
        var bare = body[0] is '-' or ':' or '_' || char.IsLetterOrDigit(body[0]);
        if (!bare)
        {
            return count > 0 ? body + count : body;
        }

        return count > 0 ? $":{body}:{count}" : $":{body}:";
    }
}
