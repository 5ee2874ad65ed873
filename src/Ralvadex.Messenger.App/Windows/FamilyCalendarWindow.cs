/*
 * Shows the family's calendar as a month grid on the left and the selected day's events on the
 * right. ReloadAsync is the one refresh path. It fetches the events of _month through the API
 * client into _events, then RebuildMonth and RebuildDay redraw both panes from that list, _month
 * and _selected. Month navigation, creating, editing and deleting events, and saving settings all
 * change _month or _selected first and then call ReloadAsync. Clicking a day only redraws both
 * panes and does not refetch. API failures end up in the status line or a message box rather than
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>Месячный календарь семьи с событиями всех участников.</summary>
public sealed class FamilyCalendarWindow : Window
{
    private readonly BffClient _api;
    /// <summary>
    /// Only positive ids are kept, de-duplicated by the set; the set is passed on to the event
    /// dialog.
    /// </summary>
    private readonly HashSet<long> _familyUins;
    private readonly TextBlock _monthTitle;
    private readonly UniformGrid _monthGrid;
    private readonly StackPanel _dayList;
    private readonly TextBlock _dayTitle;
    private readonly TextBlock _status;

    /// <summary>
    /// Always the first day of the shown month: it is built with day 1, and AddMonths on a first
    /// day stays on day 1.
    /// </summary>
    private DateTime _month;
    /// <summary>
    /// May lie outside _month after navigating. In that case no grid cell is highlighted, but the
    /// day pane still shows this date, with events only if they are in the loaded list.
    /// </summary>
    private DateTime _selected;
    /// <summary>
    /// Replaced as a whole on each successful reload and holds only the range fetched for the shown
    /// month.
    /// </summary>
    private List<FamilyCalendarEventDto> _events = new();
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// Monday-first weekday headers; the lead-cell calculation in RebuildMonth relies on this
    /// order.
    /// </summary>
    private static readonly string[] Dow = ["Пн", "Вт", "Ср", "Чт", "Пт", "Сб", "Вс"];

    public FamilyCalendarWindow(BffClient api, IEnumerable<long> familyUins)
    {
        _api = api;
        // Non-positive ids are dropped here.
        _familyUins = familyUins.Where(u => u > 0).ToHashSet();
        var today = DateTime.Today;
        _month = new DateTime(today.Year, today.Month, 1);
        _selected = today;

        Title = "Семейный календарь";
        Width = 720;
        Height = 560;
        MinWidth = 560;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Background = MenuDialogShell.Strong;
        MenuDialogSizing.BeginHiddenUntilReady(this);
        MenuDialogSizing.BindOwner(this);

        _monthTitle = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = MenuDialogShell.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center
        };
        _monthGrid = new UniformGrid { Rows = 7, Columns = 7 };
        _dayList = new StackPanel();
        _dayTitle = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = MenuDialogShell.TextPrimary,
            Margin = new Thickness(0, 0, 0, 8)
        };
        _status = new TextBlock
        {
            FontSize = 12,
            Foreground = MenuDialogShell.TextMuted,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

        // Each click shifts _month and starts its own reload; overlapping reloads are reconciled
        // by the month check in ReloadAsync.
        var prev = NavBtn("‹");
        prev.Click += async (_, _) =>
        {
            _month = _month.AddMonths(-1);
            await ReloadAsync();
        };
        var next = NavBtn("›");
        next.Click += async (_, _) =>
        {
            _month = _month.AddMonths(1);
            await ReloadAsync();
        };

        var settingsBtn = new Button
        {
            Content = "Настройки",
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(10, 6, 10, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = new SolidColorBrush(Color.FromArgb(0x22, 0, 0, 0)),
            BorderThickness = new Thickness(0)
        };
        settingsBtn.Click += async (_, _) => await OpenSettingsAsync();

        var addBtn = new Button
        {
            Content = "Добавить",
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(10, 6, 10, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = MenuDialogShell.Accent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
        // Passing null makes EditEventAsync create a new event instead of updating one.
        addBtn.Click += async (_, _) => await EditEventAsync(null);

        var toolbar = new DockPanel { Margin = new Thickness(12, 12, 12, 8) };
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(prev);
        header.Children.Add(_monthTitle);
        header.Children.Add(next);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        actions.Children.Add(settingsBtn);
        actions.Children.Add(addBtn);
        // The actions panel is added before the header so that, as the last child, the header
        // fills the space left of the docked buttons.
        DockPanel.SetDock(actions, Dock.Right);
        toolbar.Children.Add(actions);
        toolbar.Children.Add(header);

        var dayScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _dayList };
        var right = new DockPanel { Margin = new Thickness(8, 0, 12, 12) };
        DockPanel.SetDock(_dayTitle, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        right.Children.Add(_dayTitle);
        right.Children.Add(_status);
        // Added last, so the scroll area fills the space between the title docked at the top and
        // the status docked at the bottom.
        right.Children.Add(dayScroll);

        var split = new Grid { Margin = new Thickness(12, 0, 0, 0) };
        // With star weights of 1.1 and 1, the month grid gets about 52% of the width and the day
        // pane about 48%.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var monthBorder = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 8, 12),
            Child = _monthGrid
        };
        var dayBorder = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 12, 12),
            Child = right
        };
        Grid.SetColumn(monthBorder, 0);
        Grid.SetColumn(dayBorder, 1);
        split.Children.Add(monthBorder);
        split.Children.Add(dayBorder);

        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        root.Children.Add(split);
        Content = root;

        Loaded += async (_, _) =>
        {
            // The using keeps the object returned by DeferContent until the first reload has
            // finished, then disposes it.
            using var defer = MenuDialogSizing.DeferContent(this);
            await ReloadAsync();
        };
    }

    private static Button NavBtn(string text) => new()
    {
        Content = text,
        Width = 32,
        Height = 28,
        Margin = new Thickness(0, 0, 6, 0),
        FontSize = 16,
        Cursor = System.Windows.Input.Cursors.Hand,
        Background = new SolidColorBrush(Color.FromArgb(0x22, 0, 0, 0)),
        BorderThickness = new Thickness(0)
    };

    private async Task ReloadAsync()
    {
        // The title is set before the fetch, so the target month is visible while the request is
        // still pending.
        _monthTitle.Text = _month.ToString("MMMM yyyy", Ru);
        _status.Text = "Загрузка…";
        // Captures the requested month so a response that arrives after further navigation can be
        // recognised as stale.
        var month = _month;
        try
        {
            var from = _month.ToString("yyyy-MM-dd");
            // Last day of the month, reached by adding a month and stepping back one day. For a
            // 30-day month this gives day 1 through day 30, both as yyyy-MM-dd.
            var to = _month.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");
            var events = await _api.GetFamilyCalendarEventsAsync(from, to);
            // The user navigated again while this request was in flight, so this result is dropped
            // and the later reload does the drawing.
            if (month != _month)
                return;
            _events = events.ToList();
            RebuildMonth();
            RebuildDay();
            _status.Text = "";
        }
        catch (Exception ex)
        {
            // The catch path has no stale-month check. _events stays as it was, so the grid for
            // the new month is drawn from the previously loaded list.
            _status.Text = ex.Message;
            RebuildMonth();
            RebuildDay();
        }
    }

    private void RebuildMonth()
    {
        // The 7x7 grid spends its first row on the weekday headers. The six remaining rows give 42
        // cells, enough for up to 6 lead cells plus 31 days.
        _monthGrid.Children.Clear();
        foreach (var d in Dow)
        {
            _monthGrid.Children.Add(new TextBlock
            {
                Text = d,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = MenuDialogShell.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            });
        }

        var first = _month;
        // DayOfWeek counts from Sunday as 0, and adding 6 mod 7 makes Monday 0 and Sunday 6. A
        // month starting on Wednesday (3) gets (3+6)%7 = 2 empty cells.
        var lead = ((int)first.DayOfWeek + 6) % 7;
        var days = DateTime.DaysInMonth(first.Year, first.Month);
        // Only dates that parse are marked; events with blank or unparsable dates get no dot.
        var eventDates = _events
            .Select(e => ParseDate(e.EventDate))
            .Where(d => d.HasValue)
            .Select(d => d!.Value.Date)
            .ToHashSet();

        // Empty placeholders push day 1 under its weekday column.
        for (var k = 0; k < lead; k++)
            _monthGrid.Children.Add(new Border());

        for (var day = 1; day <= days; day++)
        {
            var date = new DateTime(first.Year, first.Month, day);
            var hasEvents = eventDates.Contains(date);
            // Compared by date only. Selection takes precedence over today's highlight in the
            // background choice below.
            var selected = date == _selected.Date;
            var today = date == DateTime.Today;

            var cell = new Border
            {
                Margin = new Thickness(2),
                Padding = new Thickness(0, 6, 0, 6),
                CornerRadius = new CornerRadius(6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = selected
                    ? MenuDialogShell.Accent
                    : today
                        ? new SolidColorBrush(Color.FromArgb(0x33, 0x21, 0x96, 0xF3))
                        : Brushes.Transparent,
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = day.ToString(CultureInfo.InvariantCulture),
                            FontSize = 13,
                            FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                            Foreground = selected ? Brushes.White : MenuDialogShell.TextPrimary,
                            HorizontalAlignment = HorizontalAlignment.Center
                        },
                        new System.Windows.Shapes.Ellipse
                        {
                            Width = 4,
                            Height = 4,
                            Margin = new Thickness(0, 3, 0, 0),
                            Fill = hasEvents
                                ? (selected ? Brushes.White : MenuDialogShell.Accent)
                                : Brushes.Transparent
                        }
                    }
                }
            };
            // Selecting a day rebuilds the whole grid, which discards this cell and its handler.
            // Nothing here is awaited except an already-completed task.
            cell.MouseLeftButtonUp += async (_, e) =>
            {
                e.Handled = true;
                _selected = date;
                RebuildMonth();
                RebuildDay();
                await Task.CompletedTask;
            };
            _monthGrid.Children.Add(cell);
        }
    }

    private void RebuildDay()
    {
        _dayTitle.Text = _selected.ToString("d MMMM yyyy", Ru);
        _dayList.Children.Clear();
        // Events are sorted by time as plain strings, not parsed times, with a missing time
        // treated as empty so those events come first; ties are broken by title.
        var items = _events
            .Where(e => ParseDate(e.EventDate)?.Date == _selected.Date)
            .OrderBy(e => e.EventTime ?? "")
            .ThenBy(e => e.Title)
            .ToList();

        if (items.Count == 0)
        {
            _dayList.Children.Add(new TextBlock
            {
                Text = "Нет событий",
                Foreground = MenuDialogShell.TextMuted,
                FontSize = 13
            });
            return;
        }

        foreach (var ev in items)
        {
            // A blank time is shown as an all-day event.
            var time = string.IsNullOrWhiteSpace(ev.EventTime) ? "Весь день" : ev.EventTime!;
            // The creator suffix is appended only when a display name is present.
            var who = string.IsNullOrWhiteSpace(ev.CreatorDisplayName) ? "" : " · " + ev.CreatorDisplayName;
            // The first DockPanel child is the right-docked delete button, or a zero-width
            // placeholder for read-only events, so the text stack after it fills the rest.
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x14, 0, 0, 0)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = ev.CanEdit ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                Child = new DockPanel
                {
                    Children =
                    {
                        BuildDayActions(ev),
                        new StackPanel
                        {
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = ev.Title,
                                    FontSize = 13,
                                    FontWeight = FontWeights.SemiBold,
                                    Foreground = MenuDialogShell.TextPrimary,
                                    TextWrapping = TextWrapping.Wrap
                                },
                                new TextBlock
                                {
                                    Text = time + who,
                                    FontSize = 11,
                                    Foreground = MenuDialogShell.TextMuted,
                                    Margin = new Thickness(0, 2, 0, 0)
                                }
                            }
                        }
                    }
                }
            };
            // Only editable events open the editor on click; other cards keep the arrow cursor and
            // have no handler.
            if (ev.CanEdit)
            {
                card.MouseLeftButtonUp += async (_, e) =>
                {
                    // Returns without opening the editor when the mouse-up originated on a Button
                    // element.
                    if (e.OriginalSource is Button)
                        return;
                    e.Handled = true;
                    await EditEventAsync(ev);
                };
            }
            _dayList.Children.Add(card);
        }
    }

    private UIElement BuildDayActions(FamilyCalendarEventDto ev)
    {
        // A zero-width element keeps the card's DockPanel structure the same for read-only events.
        if (!ev.CanEdit)
            return new Border { Width = 0 };

        var remove = new Button
        {
            Content = "✕",
            Width = 28,
            Height = 28,
            Margin = new Thickness(8, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = MenuDialogShell.TextMuted,
            ToolTip = "Удалить"
        };
        DockPanel.SetDock(remove, Dock.Right);
        remove.Click += async (_, e) =>
        {
            e.Handled = true;
            // Anything but Yes cancels the delete before any request is sent.
            if (MessageBox.Show(this, $"Удалить «{ev.Title}»?", "Семейный календарь", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                // A successful delete reloads the month. On failure only the status text changes
                // and the list stays as drawn.
                await _api.DeleteFamilyCalendarEventAsync(ev.Id);
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
        };
        return remove;
    }

    /// <summary>
    /// A null existing event means create; otherwise the event is updated by its Id. The dialog
    /// starts from _selected and gets the family ids.
    /// </summary>
    private async Task EditEventAsync(FamilyCalendarEventDto? existing)
    {
        var dlg = new FamilyCalendarEventDialog(existing, _selected, _familyUins) { Owner = this };
        // Cancelling, or a dialog that produced no body, sends nothing.
        if (dlg.ShowDialog() != true || dlg.Body == null)
            return;
        try
        {
            if (existing is null)
                await _api.CreateFamilyCalendarEventAsync(dlg.Body);
            else
                await _api.UpdateFamilyCalendarEventAsync(existing.Id, dlg.Body);

            // After saving, the view moves to the event's date so a moved or new event is in view.
            // If the date does not parse, the current month and selection are kept.
            var d = ParseDate(dlg.Body.EventDate);
            if (d.HasValue)
            {
                _selected = d.Value;
                _month = new DateTime(d.Value.Year, d.Value.Month, 1);
            }
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Семейный календарь");
        }
    }

    private async Task OpenSettingsAsync()
    {
        try
        {
            var settings = await _api.GetFamilyCalendarSettingsAsync();
            // The window is built from freshly fetched settings. The calendar reloads only when
            // the dialog returns true; fetch or dialog errors go to a message box.
            var w = new FamilyCalendarSettingsWindow(_api, settings) { Owner = this };
            if (w.ShowDialog() == true)
                await ReloadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Настройки календаря");
        }
    }

    /// <summary>
    /// Tries the exact yyyy-MM-dd form first, then a general invariant-culture parse. Blank or
    /// unparsable input gives null. A result may carry a time of day, so callers compare .Date.
    /// </summary>
    private static DateTime? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d;
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d) ? d : null;
    }
}
