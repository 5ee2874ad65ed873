/*
 * Shared building blocks for the group and channel create/edit forms: length caps for the name,
 * short description and description, a capped text box with a live "n/max" counter, a toggle
 * stacked over a hint, a topic list, age labels, a paired privacy choice, and parsing of an age
 * label back to a number. A counter only matches its box's real limit when it gets the same max
 * that was passed to LimitedBox for that box.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvadex.Messenger.App.Controls;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>Общие элементы форм создания/редактирования групп и каналов.</summary>
internal static class CommunityFormUi
{
    public const int NameMax = 27;
    public const int ShortDescMax = 50;
    public const int DescriptionMax = 1000;

    /// <summary>Поле ввода с жёстким лимитом символов — больше максимума набрать нельзя.</summary>
    public static TextBox LimitedBox(bool multi, int max)
    {
        var box = MenuDialogShell.FieldBox(multi);
        // WPF's MaxLength blocks both typing and pasting past the cap; a value of 0 would mean no
        // limit at all.
        box.MaxLength = max;
        return box;
    }

    /// <summary>Счётчик заполнения лимита: обновляется вместе с полем.</summary>
    public static TextBlock Counter(TextBox box, int max)
    {
        // The initial text uses the box's current length, so a prefilled name of 12 characters
        // shows "12/27" before any edit.
        var counter = new TextBlock
        {
            FontSize = 11,
            Foreground = MenuDialogShell.TextMuted,
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Text = $"{box.Text.Length}/{max}",
        };
        // Length counts UTF-16 chars, the same unit MaxLength enforces, so the counter can reach
        // max but never pass it.
        box.TextChanged += (_, _) => counter.Text = $"{box.Text.Length}/{max}";
        return counter;
    }

    /// <summary>Переключатель и подсказка под ним.</summary>
    public static UIElement ToggleWithHint(CheckBox toggle, string hint)
    {
        // The hint goes in second, so it renders below the toggle.
        var stack = new StackPanel();
        stack.Children.Add(toggle);
        stack.Children.Add(MenuDialogShell.Hint(hint));
        return stack;
    }

    public static readonly string[] Topics =
    [
        "Автомобили", "Бизнес", "Дом и уют", "Еда и кулинария", "Здоровье и спорт",
        "Игры", "Искусство и культура", "Кино и сериалы", "Музыка", "Наука и технологии",
        "Новости", "Образование", "Путешествия", "Развлечения", "Финансы", "Хобби",
    ];

    /// <summary>Варианты возрастного ограничения 0+..18+.</summary>
    public static string[] AgeLabels { get; } = Enumerable.Range(0, 19).Select(i => $"{i}+").ToArray();

    /// <summary>Радиокнопки приватности, одно выделение на группу.</summary>
    public static StackPanel PrivacyRadios(bool isPrivate, string groupName, out RadioButton privateBtn, out RadioButton publicBtn)
    {
        // Both buttons share groupName, so WPF keeps only one checked, and the two initial
        // IsChecked values are complements, so exactly one starts selected.
        privateBtn = new RadioButton { GroupName = groupName, IsChecked = isPrivate, Margin = new Thickness(0, 4, 0, 2), VerticalContentAlignment = VerticalAlignment.Top };
        publicBtn = new RadioButton { GroupName = groupName, IsChecked = !isPrivate, Margin = new Thickness(0, 4, 0, 2), VerticalContentAlignment = VerticalAlignment.Top };
        privateBtn.Content = PrivacyLabel("Приватная", "Не отображается в поиске, а участника можно добавить только приглашением");
        publicBtn.Content = PrivacyLabel("Публичная", "Можно найти через поиск и любой пользователь может в нее вступить");
        var stack = new StackPanel();
        stack.Children.Add(privateBtn);
        stack.Children.Add(publicBtn);
        return stack;
    }

    /// <summary>
    /// Builds a bold title with a wrapped, muted description under it, used as the content of a
    /// radio button.
    /// </summary>
    private static UIElement PrivacyLabel(string title, string description)
    {
        var panel = new StackPanel { Margin = new Thickness(4, 0, 0, 0) };
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Medium, FontSize = 13, Foreground = MenuDialogShell.TextPrimary });
        panel.Children.Add(new TextBlock { Text = description, FontSize = 11.5, Foreground = MenuDialogShell.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) });
        return panel;
    }

    /// <summary>"18+" → 18; пустое или нечисловое значение → 0 (без ограничения).</summary>
    public static int AgeFromLabel(string? label)
        => int.TryParse((label ?? "").Trim().TrimEnd('+'), out var age) ? age : 0;
}
