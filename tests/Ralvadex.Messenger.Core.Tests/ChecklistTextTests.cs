/*
 * Tests the text ChecklistText derives from a checklist card: the list preview line and feed
 * status, which count only items not removed, and the permission fallback.
 */
using Ralvadex.Messenger.Core.Chat;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Core.Tests;

public class ChecklistTextTests
{
    /// <summary>
    /// A removed, unchecked item is always appended, so any count that included it would show one
    /// more item.
    /// </summary>
    private static ChatChecklistDto Card(string? title, params bool?[] checks) => new()
    {
        Title = title,
        Items = [.. checks.Select(c => new ChecklistItemDto { Checked = c }), new ChecklistItemDto { Checked = false, Removed = true }],
    };

    /// <summary>
    /// A blank title gives plain "Список" and no status. A partly done list shows "1 из 2", and a
    /// fully done list says "Готово" in the preview while the status still counts "2 из 2".
    /// </summary>
    [Theory]
    [InlineData(" ", new bool[0], "Список", null)]
    [InlineData("Покупки", new[] { true, false }, "Список: Покупки · 1 из 2", "Выполнено 1 из 2")]
    [InlineData("Покупки", new[] { true, true }, "Список: Покупки · Готово", "Выполнено 2 из 2")]
    public void Preview_and_status_count_only_live_items(string title, bool[] checks, string preview, string? status)
    {
        var card = Card(title, checks.Select(c => (bool?)c).ToArray());

        Assert.Equal(preview, ChecklistText.ListPreview(card));
        Assert.Equal(status, ChecklistText.FeedStatus(card));
    }

    /// <summary>
    /// An unknown value such as "admin" resolves to "check_all".
    /// </summary>
    [Theory]
    [InlineData("edit_all", "edit_all")]
    [InlineData("admin", "check_all")]
    public void Unknown_permission_falls_back_to_check_all(string? raw, string expected) =>
        Assert.Equal(expected, ChecklistText.ResolvedPermission(raw));
}
