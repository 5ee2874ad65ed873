/*
 * Lists family members' visible locations. When the window loads, it fetches the locations JSON
 * and turns each element of the "locations" array into a "name: latitude, longitude" line. The
 * work runs inside the host.DeferContent() scope, and any exception goes to the status line as an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Ralvadex.Messenger.Api;

namespace Ralvadex.Messenger.App.Windows;

public sealed class MapWindow : Window
{
    public MapWindow(BffClient api)
    {
        var host = MenuDialogShell.Attach(this, "Геолокация семьи", "Family.svg", showSave: false, width: 480);
        var list = new ListBox { MinHeight = 80 };
        MenuDialogShell.AddBody(host, MenuDialogShell.SectionTitle("Видимые локации"), list);
        Loaded += async (_, _) =>
        {
            using (host.DeferContent())
            {
                try
                {
                    using var doc = await api.GetJsonAsync("bff/api/location/visible");
                    // Unlike the calendar window, a null document does not return early. It falls
                    // through with zero lines, so the empty-state message is shown.
                    var lines = new List<string>();
                    if (doc != null &&
                        doc.RootElement.TryGetProperty("locations", out var arr) &&
                        arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var loc in arr.EnumerateArray())
                        {
                            var name = loc.TryGetProperty("display_name", out var n) ? n.GetString() : "—";
                            // JsonElement.ToString returns the raw JSON text, so a number such as
                            // 55.75 appears exactly as the server wrote it. A missing coordinate
                            // shows "?".
                            var lat = loc.TryGetProperty("latitude", out var la) ? la.ToString() : "?";
                            var lon = loc.TryGetProperty("longitude", out var lo) ? lo.ToString() : "?";
                            lines.Add($"{name}: {lat}, {lon}");
                        }
                    }
                    list.ItemsSource = lines;
                    if (lines.Count == 0)
                        host.SetStatus("Нет точек или раздел недоступен.");
                }
                catch (Exception ex) { host.SetStatus(ex.Message, isError: true); }
            }
        };
    }
}
