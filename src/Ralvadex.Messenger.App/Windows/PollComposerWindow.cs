/*
 * A dialog built in code that collects a new poll, hands it to the caller's callback as a
 * PollComposerSubmit and then closes. Answer rows are added on demand. Each row pairs a text box
 * with a radio button that marks the quiz answer and is visible only while the quiz box is
 * checked. The close-time field and the answer-limit field appear only when their options are
 * chosen. Saving validates every field first and leaves the window open with an error if a check
 * fails.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>Что собрал <see cref="PollComposerWindow"/>. <see cref="CloseMode"/> — "manual" или "at" (<see cref="ClosesAt"/>);
/// <see cref="CorrectIndex"/> — номер правильного варианта викторины; <see cref="MaxChoices"/> null — без предела.</summary>
public sealed record PollComposerSubmit(
    string Question,
    List<string> Options,
    string CloseMode,
    DateTimeOffset? ClosesAt,
    bool Anonymous,
    bool HideResults,
    bool Quiz,
    int? CorrectIndex,
    bool Multiple,
    int? MaxChoices);

/// <summary>Новый опрос: вопрос, варианты, закрытие вручную или в срок, анонимность, скрытые итоги,
/// викторина с правильным ответом, несколько ответов с их пределом. Собранное уходит в колбэк.</summary>
public sealed class PollComposerWindow : Window
{
    /// <summary>
    /// Used both to fill in the default close time and to parse it back, so the two always agree.
    /// </summary>
    private const string TimeFormat = "dd.MM.yyyy HH:mm";

    private readonly StackPanel _options = new();
    private readonly List<(TextBox Text, RadioButton Correct)> _rows = [];
    /// <summary>
    /// Kept as a field because AddOption reads its state when it creates a row.
    /// </summary>
    private readonly CheckBox _quiz = MenuDialogShell.Toggle("Викторина (один правильный ответ)");

    public PollComposerWindow(Action<PollComposerSubmit> onSubmit, string submitButtonText)
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var host = MenuDialogShell.Attach(this, "Опрос", "poll.svg", showSave: true, cancelLabel: "Отмена", saveLabel: submitButtonText);

        var question = MenuDialogShell.FieldBox(multiline: true);
        var add = MenuDialogShell.GlassButton("Добавить вариант", width: 160);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 4, 0, 0);
        add.Click += (_, _) => AddOption();
        // Starts with two empty rows, the fewest the save check accepts.
        AddOption();
        AddOption();

        var closeMode = MenuDialogShell.DropDown(["Вручную", "В заданное время"]);
        closeMode.SelectedIndex = 0;
        var closesAt = MenuDialogShell.FieldBox();
        // Defaults to this time tomorrow, formatted with the invariant culture.
        closesAt.Text = DateTime.Now.AddDays(1).ToString(TimeFormat, CultureInfo.InvariantCulture);
        var closesAtRow = new StackPanel { Visibility = Visibility.Collapsed };
        closesAtRow.Children.Add(MenuDialogShell.FieldLabel("Закрыть (ДД.ММ.ГГГГ ЧЧ:ММ)"));
        closesAtRow.Children.Add(closesAt);
        closeMode.SelectionChanged += (_, _) =>
            closesAtRow.Visibility = closeMode.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;

        var anonymous = MenuDialogShell.Toggle("Анонимный");
        anonymous.IsChecked = true;
        var hideResults = MenuDialogShell.Toggle("Скрыть результаты до закрытия");
        _quiz.Click += (_, _) => ShowCorrectMarks();
        var multiple = MenuDialogShell.Toggle("Несколько ответов");
        var maxChoices = MenuDialogShell.FieldBox();
        var maxRow = new StackPanel { Visibility = Visibility.Collapsed };
        maxRow.Children.Add(MenuDialogShell.FieldLabel("Не больше ответов (пусто — без предела)"));
        maxRow.Children.Add(maxChoices);
        multiple.Click += (_, _) => maxRow.Visibility = multiple.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        host.AddBody(
            MenuDialogShell.FieldLabel("Вопрос", 0), question,
            MenuDialogShell.FieldLabel("Варианты ответа"), _options, add,
            MenuDialogShell.FieldLabel("Закрытие"), closeMode, closesAtRow,
            anonymous, hideResults, _quiz, multiple, maxRow);

        host.OnSave = () =>
        {
            // Blank rows are dropped, so the quiz answer is counted among filled rows only: for
            // rows "A", "", "C" with C marked, correct is 1. A mark on a blank row gives -1, and
            // the quiz check then fails.
            var filled = _rows.Where(r => r.Text.Text.Trim().Length > 0).ToList();
            var quiz = _quiz.IsChecked == true;
            var correct = filled.FindIndex(r => r.Correct.IsChecked == true);
            var at = closeMode.SelectedIndex == 1;
            // Parsed even in manual mode, but used only when the close mode is "at".
            DateTimeOffset? closes = DateTime.TryParseExact(closesAt.Text.Trim(), TimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var when) ? new DateTimeOffset(when) : null;
            var many = multiple.IsChecked == true;
            int? max = int.TryParse(maxChoices.Text.Trim(), out var n) ? n : null;
            // The checks run in this order and only the first failure is shown; an empty limit
            // means no limit, while "0", "-2" or non-numeric text is refused.
            var error = question.Text.Trim().Length == 0 ? "Введите вопрос"
                : filled.Count < 2 ? "Нужно хотя бы два варианта ответа"
                : quiz && correct < 0 ? "Отметьте правильный ответ"
                : at && (closes is null || closes <= DateTimeOffset.Now) ? "Укажите время закрытия в будущем"
                : many && maxChoices.Text.Trim().Length > 0 && max is not > 0 ? "Укажите число ответов"
                : null;
            if (error is not null)
            {
                host.SetStatus(error, isError: true);
                return;
            }
            onSubmit(new PollComposerSubmit(
                question.Text.Trim(),
                filled.Select(r => r.Text.Text.Trim()).ToList(),
                at ? "at" : "manual",
                at ? closes : null,
                anonymous.IsChecked == true,
                hideResults.IsChecked == true,
                quiz,
                quiz ? correct : null,
                many,
                many ? max : null));
            // Closes only after the callback returns.
            Close();
        };
    }

    private void AddOption()
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // All rows share one group name, so marking one answer clears the others; a row added
        // while the quiz box is checked shows its mark at once.
        var correct = new RadioButton
        {
            GroupName = "correct", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Правильный ответ", Visibility = _quiz.IsChecked == true ? Visibility.Visible : Visibility.Collapsed,
        };
        var text = MenuDialogShell.FieldBox();
        row.Children.Add(correct);
        row.Children.Add(text);
        _rows.Add((text, correct));
        _options.Children.Add(row);
    }

    private void ShowCorrectMarks()
    {
        foreach (var (_, correct) in _rows)
            correct.Visibility = _quiz.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }
}
