/*
 * Shows family calendar events in a list. When the window loads, it fetches the events JSON and
 * turns each element of the "events" array into a "date — title" line. The fetch runs inside a
 * scope from host.DeferContent(), which is disposed on every exit path, including the early return
 * and errors.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Ralvadex.Messenger.Api;

namespace Ralvadex.Messenger.App.Windows;

public sealed class CalendarWindow : Window
{
    public CalendarWindow(BffClient api)
    {
        var host = MenuDialogShell.Attach(this, "Семейный календарь", "Family.svg", showSave: false, width: 480);
        var list = new ListBox { MinHeight = 80 };
        MenuDialogShell.AddBody(host, MenuDialogShell.SectionTitle("События"), list);
        Loaded += async (_, _) =>
        {
            using (host.DeferContent())
            {
                try
                {
                    // A null document ends the handler early: the list stays empty and no status
                    // message is set.
                    using var doc = await api.GetJsonAsync("bff/api/family/calendar/events");
                    if (doc == null)
                        return;
                    var lines = new List<string>();
                    // A missing "events" property, or one that is not an array, leaves zero lines,
                    // and that produces the empty-state message below.
                    if (doc.RootElement.TryGetProperty("events", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var e in arr.EnumerateArray())
                        {
                            // A missing title falls back to a default word. GetString throws on
                            // non-string values, and the catch below reports that error.
                            var title = e.TryGetProperty("title", out var t) ? t.GetString() : "Событие";
                            var when = e.TryGetProperty("event_date", out var s) ? s.GetString() : "";
                            // For example, an event with no "event_date" produces " — title" with
                            // an empty date part.
                            lines.Add($"{when} — {title}");
                        }
                    }
                    list.ItemsSource = lines;
                    if (lines.Count == 0)
                        host.SetStatus("Нет событий или API недоступен.");
                }
                catch (Exception ex) { host.SetStatus(ex.Message, isError: true); }
            }
        };
    }
}
