/*
 * Shows the family's shared locations as markers on a map page hosted in WebView2, and publishes
 * the user's own location to the server. When the window loads, InitAsync fetches the map catalog,
 * fills the style list and navigates to the local index.html. The page replies with a "boot"
 * message and then a "ready" message. "boot" triggers an init command with a style URL. "ready"
 * runs the own-location fix, the peer fetch, the stale refresh and the marker push. All marker
 * state lives in _markers. Every change to it is followed by PushMarkersAsync, which resends the
 * whole set through PostCmd. PostCmd drops every command until the page has reported in.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Api.Contracts;
using Ralvadex.Messenger.App.Controls;
using Ralvadex.Messenger.Core;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>Карта семьи на ладони.</summary>
public sealed class FamilyMapWindow : Window
{
    /// <summary>
    /// camelCase keeps serialized property names matching the fields the page script reads, such as
    /// cmd, styleUrl and markers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Holds what one map marker shows. The Refreshing flag makes PushMarkersAsync show
    /// "Обновление…" instead of the recency label.
    /// </summary>
    private sealed class MapMarkerState
    {
        public string Key { get; init; } = "";
        public long? Uin { get; init; }
        public string Title { get; set; } = "";
        public string? AvatarUrl { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
        public int? BatteryLevel { get; set; }
        public string? UpdatedAt { get; set; }
        public bool? IsCurrent { get; set; }
        public bool Refreshing { get; set; }
    }

    private readonly BffClient _api;
    private readonly SessionStore _session;
    private readonly IReadOnlyList<ContactDto> _familyContacts;
    /// <summary>
    /// RefreshPeersAsync keeps a location only if its UIN is in this set. The set holds the
    /// positive contact UINs plus the user's own UIN.
    /// </summary>
    private readonly HashSet<long> _familyUins;
    private readonly WebView2 _web;
    private readonly TextBlock _status;
    private readonly TextBlock _attribution;
    private readonly Button _refreshBtn;
    private readonly Button _showBtn;
    private readonly Popup _showPopup;
    private readonly StackPanel _showList;
    private readonly ComboBox _styleBox;
    private DispatcherTimer? _pollTimer;
    /// <summary>
    /// Set by the page's "boot" or "ready" message. Until then PostCmd silently does nothing.
    /// </summary>
    private bool _webReady;
    /// <summary>
    /// Stops a second RefreshAllAsync from starting while one is still polling.
    /// </summary>
    private bool _busyRefresh;
    private MapsCatalogDto? _catalog;
    /// <summary>
    /// The own marker sits under SelfKey. Each peer sits under its UIN as a decimal string, which
    /// is the same key used by marker clicks and the Show popup.
    /// </summary>
    private readonly Dictionary<string, MapMarkerState> _markers = new(StringComparer.Ordinal);
    private double? _selfLat;
    private double? _selfLng;
    private int? _selfBattery;
    /// <summary>
    /// Contains no digits, so it can never clash with a key built from a numeric UIN.
    /// </summary>
    private const string SelfKey = "__self__";

    public FamilyMapWindow(BffClient api, SessionStore session, IReadOnlyList<ContactDto> familyContacts)
    {
        _api = api;
        _session = session;
        _familyContacts = familyContacts;
        // UINs of zero or below are left out, so such contacts can never get a marker.
        _familyUins = familyContacts.Select(c => c.ContactUin).Where(u => u > 0).ToHashSet();
        if (session.State.Uin is { } myUin)
            _familyUins.Add(myUin);

        Title = "Семья на ладони";
        Width = 960;
        Height = 680;
        MinWidth = 640;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Background = MenuDialogShell.Strong;
        MenuDialogSizing.BeginHiddenUntilReady(this);
        MenuDialogSizing.BindOwner(this);

        _web = new WebView2();
        _status = new TextBlock
        {
            FontSize = 12,
            Foreground = MenuDialogShell.TextMuted,
            Margin = new Thickness(8, 4, 8, 4),
        };
        _attribution = new TextBlock
        {
            FontSize = 10,
            Foreground = MenuDialogShell.TextMuted,
            Margin = new Thickness(8, 0, 8, 6),
            TextWrapping = TextWrapping.Wrap,
        };
        _styleBox = new ComboBox
        {
            MinWidth = 120,
            Height = 28,
        };

        _refreshBtn = ToolBtn("Обновить", null);
        _refreshBtn.Click += async (_, _) => await RefreshAllAsync();

        var showIcon = MapIcon("pack://application:,,,/Assets/icons/ZoomMap.svg");
        _showBtn = ToolBtn("Показать", showIcon);
        // Stays disabled until UpdateShowButton finds at least one marker other than the user's
        // own.
        _showBtn.IsEnabled = false;
        _showBtn.Click += (_, _) => ToggleShowPopup();

        var fitIcon = MapIcon("pack://application:,,,/Assets/icons/ZoomOutMap.svg");
        var fitBtn = ToolBtn("Вся семья", fitIcon);
        fitBtn.Click += async (_, _) => await PostCmd(new { cmd = "fitAll" });

        var settingsBtn = ToolBtn("Настройки", null);
        settingsBtn.Click += async (_, _) => await OpenSettingsAsync();

        var styleBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        styleBar.Children.Add(new TextBlock
        {
            Text = "Слой",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Foreground = MenuDialogShell.TextMuted,
            FontSize = 12,
        });
        styleBar.Children.Add(_styleBox);
        // This handler also fires when InitAsync or ResolveInitialStyleUrl sets SelectedIndex.
        // Before _webReady is set, PostCmd drops the resulting setStyle, so the first style
        // reaches the page through the init command.
        _styleBox.SelectionChanged += async (_, _) =>
        {
            if (_styleBox.SelectedItem is MapStylePresetDto preset
                && !string.IsNullOrWhiteSpace(preset.StyleUrl))
                await PostCmd(new { cmd = "setStyle", styleUrl = preset.StyleUrl });
        };

        // StaysOpen false closes the popup on any click outside it. ToggleShowPopup rebuilds the
        // popup's contents each time.
        _showPopup = new Popup { AllowsTransparency = true, StaysOpen = false };
        _showList = new StackPanel();
        _showPopup.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4),
            MaxHeight = 240,
            MinWidth = 180,
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _showList,
            },
        };
        _showPopup.PlacementTarget = _showBtn;
        _showPopup.Placement = PlacementMode.Bottom;

        var toolbar = new DockPanel { Margin = new Thickness(8, 8, 8, 4) };
        var btns = new StackPanel { Orientation = Orientation.Horizontal };
        btns.Children.Add(_showBtn);
        btns.Children.Add(fitBtn);
        btns.Children.Add(_refreshBtn);
        btns.Children.Add(settingsBtn);
        btns.Children.Add(styleBar);
        DockPanel.SetDock(btns, Dock.Left);
        toolbar.Children.Add(btns);
        toolbar.Children.Add(new TextBlock
        {
            Text = "Семья на ладони",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = MenuDialogShell.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(8, 0, 4, 0),
        });

        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        DockPanel.SetDock(_attribution, Dock.Bottom);
        root.Children.Add(toolbar);
        root.Children.Add(_status);
        root.Children.Add(_attribution);
        // Added last so the DockPanel's last child fills all the space left between the toolbar
        // and the two bottom text lines.
        root.Children.Add(_web);
        Content = root;
        Loaded += async (_, _) =>
        {
            // Иначе WebView2 при первом layout сожмёт окно (коллапс резайза / развернул→восстановил).
            using var defer = MenuDialogSizing.DeferContent(this);
            await InitAsync();
        };
        // Stops the poll so ticks no longer start server calls after the window has closed.
        Closed += (_, _) =>
        {
            _pollTimer?.Stop();
            _pollTimer = null;
        };
    }

    /// <summary>
    /// Returns null when creating the icon throws. ToolBtn then builds a text-only button.
    /// </summary>
    private static UIElement? MapIcon(string pack)
    {
        try
        {
            return new SvgIcon
            {
                Source = pack,
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 4, 0),
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The same text is used as the button label and as its tooltip.
    /// </summary>
    private static Button ToolBtn(string tip, UIElement? icon)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon is not null)
            stack.Children.Add(icon);
        stack.Children.Add(new TextBlock
        {
            Text = tip,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = MenuDialogShell.TextPrimary,
        });

        return new Button
        {
            Content = stack,
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(10, 6, 10, 6),
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Background = new SolidColorBrush(Color.FromArgb(34, 0, 0, 0)),
            BorderThickness = new Thickness(0),
        };
    }

    /// <summary>
    /// The catalog is fetched before navigation so the style presets exist when the page's "boot"
    /// message asks for a style. Any exception ends setup with its message in the status line, and
    /// the poll timer is never started.
    /// </summary>
    private async Task InitAsync()
    {
        _status.Text = "Загрузка карты…";
        try
        {
            _catalog = await _api.GetMapsCatalogAsync();
            _attribution.Text = _catalog.AttributionText ?? "";
            _styleBox.ItemsSource = _catalog.StylePresets;
            _styleBox.DisplayMemberPath = "Label";
            if (_catalog.StylePresets.Count > 0)
                _styleBox.SelectedIndex = 0;

            await _web.EnsureCoreWebView2Async();
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // The handler is attached before Source is set, so the page's first messages cannot be
            // missed.
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;

            var htmlPath = Path.GetFullPath(Path.Combine(
                AppContext.BaseDirectory, "Assets", "family-map", "index.html"));
            // If the page file is missing, setup stops here, and neither the map nor the timer
            // starts.
            if (!File.Exists(htmlPath))
            {
                _status.Text = "Не найден Assets/family-map/index.html";
                return;
            }

            _web.Source = new Uri(htmlPath);
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            // Every 60 seconds: quietly re-read peer locations, ask for fresh fixes where
            // snapshots are stale, then redraw.
            _pollTimer.Tick += async (_, _) =>
            {
                await RefreshPeersAsync(quiet: true);
                await RefreshStaleAsync();
                await PushMarkersAsync();
            };
            _pollTimer.Start();
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
    }

    /// <summary>
    /// This is an async void event handler, so every exception is caught here and shown in the
    /// status line. Each message is a JSON string whose "type" chooses the branch.
    /// </summary>
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            // "boot" marks the page as able to take commands. It is answered with init, which
            // passes the chosen style URL to ensureMap.
            if (type == "boot")
            {
                _webReady = true;
                var styleUrl = ResolveInitialStyleUrl();
                await PostCmd(new { cmd = "init", styleUrl });
                return;
            }
            // "ready" loads all data and fits the view to the markers. If no marker exists, it
            // focuses a fixed point at zoom 4 instead.
            if (type == "ready")
            {
                _webReady = true;
                await RefreshSelfAsync();
                await RefreshPeersAsync(quiet: false);
                await RefreshStaleAsync();
                await PushMarkersAsync();
                await PostCmd(new { cmd = "fitAll" });
                if (_markers.Count == 0)
                    await PostCmd(new { cmd = "focus", lat = 55.75, lng = 37.62, zoom = 4 });
                _status.Text = string.IsNullOrWhiteSpace(_status.Text) ? "" : _status.Text;
                return;
            }
            // The key sent back by the page is the same dictionary key that PushMarkersAsync put
            // into each marker.
            if (type == "markerClick")
            {
                var key = root.TryGetProperty("key", out var k) ? k.GetString() : null;
                if (!string.IsNullOrWhiteSpace(key))
                    await OnMarkerClickAsync(key);
            }
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
    }

    /// <summary>
    /// The registry value AppsUseLightTheme decides dark mode. For example, a value of 0 gives dark
    /// = true, so the first preset whose Id or Label contains "dark", or whose URL contains
    /// "dark-matter", is used. Otherwise the first "voyager" match is tried, then the current combo
    /// selection, then the first preset. When the registry key is absent, dark ends up false. When
    /// no preset exists, the catalog URL or a built-in URL is returned.
    /// </summary>
    private string ResolveInitialStyleUrl()
    {
        var presets = _catalog?.StylePresets ?? [];
        var dark = SystemParameters.HighContrast;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            dark = key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch
        {
            // ignore
        }

        var preset = dark
            ? presets.FirstOrDefault(p =>
                p.Id?.Contains("dark", StringComparison.OrdinalIgnoreCase) == true
                || p.Label?.Contains("dark", StringComparison.OrdinalIgnoreCase) == true
                || p.StyleUrl?.Contains("dark-matter", StringComparison.OrdinalIgnoreCase) == true)
            : null;

        preset ??= presets.FirstOrDefault(p =>
            p.Id?.Contains("voyager", StringComparison.OrdinalIgnoreCase) == true
            || p.Label?.Contains("voyager", StringComparison.OrdinalIgnoreCase) == true
            || p.StyleUrl?.Contains("voyager", StringComparison.OrdinalIgnoreCase) == true);

        preset ??= _styleBox.SelectedItem as MapStylePresetDto
                   ?? presets.FirstOrDefault();

        if (preset is not null)
        {
            // Syncing the combo here raises SelectionChanged. Because _webReady is already true at
            // this point, that handler posts its own setStyle.
            var selIndex = presets.IndexOf(preset);
            if (selIndex >= 0)
                _styleBox.SelectedIndex = selIndex;
            return preset.StyleUrl;
        }

        return _catalog?.StyleUrl ?? "https://basemaps.cartocdn.com/gl/voyager-gl-style/style.json";
    }

    /// <summary>
    /// The command is serialized and inlined as a JavaScript object literal inside a self-running
    /// function, which calls the matching window.familyMap method. For example, new { cmd =
    /// "focus", lat = 1.5, lng = 2.5, zoom = 15 } becomes
    /// {"cmd":"focus","lat":1.5,"lng":2.5,"zoom":15}. If familyMap is not defined yet, or cmd
    /// matches no branch, the script does nothing.
    /// </summary>
    private async Task PostCmd(object cmd)
    {
        if (!_webReady || _web.CoreWebView2 is null)
            return;
        var json = JsonSerializer.Serialize(cmd, JsonOpts);
        await _web.CoreWebView2.ExecuteScriptAsync(
            $"(function(){{ var msg = {json}; if(!window.familyMap) return; " +
            "if(msg.cmd==='init') window.familyMap.ensureMap(msg.styleUrl); " +
            "else if(msg.cmd==='setMarkers') window.familyMap.setMarkers(msg.markers||[]); " +
            "else if(msg.cmd==='fitAll') window.familyMap.fitAll(); " +
            "else if(msg.cmd==='focus') window.familyMap.focus(msg.lat,msg.lng,msg.zoom); " +
            "else if(msg.cmd==='setStyle') window.familyMap.setStyle(msg.styleUrl); })();");
    }

    /// <summary>
    /// Always sends the complete marker list, so the page redraws from this whole set every time.
    /// </summary>
    private async Task PushMarkersAsync()
    {
        var list = _markers.Values.Select(m => new
        {
            key = m.Key,
            lat = m.Lat,
            lng = m.Lng,
            title = m.Title,
            avatarUrl = AbsoluteUrl(m.AvatarUrl),
            battery = m.BatteryLevel,
            statusText = m.Refreshing ? "Обновление…" : RecencyLabel(m.UpdatedAt, m.IsCurrent),
        }).ToList();
        await PostCmd(new { cmd = "setMarkers", markers = list });
    }

    /// <summary>
    /// Blank input gives null. Anything starting with "http", in any case, is returned unchanged.
    /// Any other value is joined to the session base URL, with its trailing slash trimmed off. For
    /// example, "a.png" and "/a.png" both give base + "/a.png".
    /// </summary>
    private string? AbsoluteUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return url;
        var baseUrl = (_session.State.BaseUrl ?? "https://messenger.example").TrimEnd('/');
        return url.StartsWith('/') ? baseUrl + url : baseUrl + "/" + url;
    }

    /// <summary>Актуальность строки под ником; время обновления задаёт 5-мин сервер в БД.</summary>
    private static string RecencyLabel(string? updatedAt, bool? isCurrent)
    {
        // An explicit IsCurrent of false wins over any timestamp.
        if (isCurrent is false)
            return "Неактуальна";
        // A null or unparseable timestamp gives an empty label.
        if (!DateTimeOffset.TryParse(updatedAt, out var at))
            return "";
        // A timestamp 90 seconds old gives 1.5 minutes, which is truncated to "1 мин назад". Three
        // hours gives "Более 1 ч назад", and 25 hours gives "Неактуальна". A timestamp in the
        // future gives a negative age, so it shows "Сейчас".
        var age = DateTimeOffset.UtcNow - at.ToUniversalTime();
        if (age.TotalMinutes < 1)
            return "Сейчас";
        if (age.TotalMinutes < 60)
            return $"{(int)age.TotalMinutes} мин назад";
        if (age.TotalHours < 24)
            return "Более 1 ч назад"; // макет: не «3 ч назад» для 5-мин снимка
        return "Неактуальна";
    }

    /// <summary>
    /// Takes a position fix that is no older than 5 seconds, waiting at most 15 seconds. It then
    /// replaces the own marker with a new object, whose Refreshing flag is false, and uploads the
    /// share. The upload expires after 900 seconds. It is visible to the "Семья" group plus the
    /// UINs that the settings allow. This method does not push markers itself; each caller does. If
    /// the upload fails, the new marker stays on the map and the error goes to the status line.
    /// </summary>
    private async Task RefreshSelfAsync()
    {
        try
        {
            var access = await global::Windows.Devices.Geolocation.Geolocator.RequestAccessAsync();
            // When access is denied, the map is moved to the fixed fallback point and no share is
            // sent.
            if (access != global::Windows.Devices.Geolocation.GeolocationAccessStatus.Allowed)
            {
                _status.Text = "Разрешите доступ к геолокации в параметрах Windows";
                await PostCmd(new { cmd = "focus", lat = 55.75, lng = 37.62, zoom = 4 });
                return;
            }

            var geoLocator = new global::Windows.Devices.Geolocation.Geolocator
            {
                DesiredAccuracyInMeters = 50,
            };
            var geo = await geoLocator
                .GetGeopositionAsync(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15));
            _selfLat = geo.Coordinate.Point.Position.Latitude;
            _selfLng = geo.Coordinate.Point.Position.Longitude;
            try
            {
                // Reading the battery may throw. In that case the share and the marker carry no
                // battery level.
                _selfBattery = global::Windows.System.Power.PowerManager.RemainingChargePercent;
            }
            catch
            {
                _selfBattery = null;
            }

            _markers[SelfKey] = new MapMarkerState
            {
                Key = SelfKey,
                Uin = _session.State.Uin,
                Title = _session.State.DisplayName ?? "Я",
                AvatarUrl = _session.State.AvatarUrl,
                Lat = _selfLat!.Value,
                Lng = _selfLng!.Value,
                BatteryLevel = _selfBattery,
                UpdatedAt = DateTimeOffset.UtcNow.ToString("O"),
                IsCurrent = true,
            };

            // A failed settings fetch gives null here, so VisibleUins is sent as null.
            var settings = await SafeLocationSettingsAsync();
            // Явный список UIN, которым разрешено видеть моё местоположение.
            var visibleUins = settings?.Members
                .Where(m => m.CanSeeMyLocation)
                .Select(m => m.Uin)
                .ToList();

            await _api.PutMyLocationShareAsync(new PutLocationShareBody
            {
                Latitude = _selfLat!.Value,
                Longitude = _selfLng!.Value,
                AccuracyM = geo.Coordinate.Accuracy,
                Mode = "live",
                Visibility = "contact_groups",
                VisibleGroups = ["Семья"],
                VisibleUins = visibleUins,
                ExpiresInSeconds = 900,
                BatteryLevel = _selfBattery,
            });
        }
        catch (Exception ex)
        {
            _status.Text = "Геолокация: " + ex.Message;
        }
    }

    /// <summary>Пока карта открыта, снимки старше <see cref="FamilyLocationStale.StaleAfter"/> освежаются:
    /// свой — заново, у близких — автоматическим запросом.</summary>
    private async Task RefreshStaleAsync()
    {
        var now = DateTimeOffset.UtcNow;
        // ToList takes a snapshot first, because RefreshSelfAsync writes to _markers while the
        // loop runs.
        foreach (var m in _markers.Values.Where(m => FamilyLocationStale.NeedsForegroundRefresh(m.UpdatedAt, now)).ToList())
        {
            if (m.Key == SelfKey)
                await RefreshSelfAsync();
            else if (m.Uin is { } uin)
            {
                try { await _api.RequestLocationRefreshAsync(uin, automatic: true); }
                catch { /* тихо: освежение в фоне */ }
            }
        }
    }

    private async Task<FamilyLocationSettingsDto?> SafeLocationSettingsAsync()
    {
        try
        {
            return await _api.GetFamilyLocationSettingsAsync();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rebuilds all peer markers from the server list and keeps the current own marker. Entries for
    /// UINs outside the family set, and the user's own UIN, are skipped. A peer missing from the
    /// new list disappears from the map. When a UIN appears twice, the later entry wins. On
    /// failure, _markers is left as it was.
    /// </summary>
    private async Task RefreshPeersAsync(bool quiet)
    {
        try
        {
            var peers = await _api.GetVisibleLocationsAsync();
            var selfMarker = _markers.TryGetValue(SelfKey, out var self) ? self : null;
            var next = new Dictionary<string, MapMarkerState>(StringComparer.Ordinal);
            if (selfMarker is not null)
                next[SelfKey] = selfMarker;

            foreach (var loc in peers)
            {
                if (!_familyUins.Contains(loc.Uin))
                    continue;
                if (_session.State.Uin is { } myUin && loc.Uin == myUin)
                    continue;

                var c = _familyContacts.FirstOrDefault(x => x.ContactUin == loc.Uin);
                var key = loc.Uin.ToString();
                // Carries a running Refreshing flag over to the new object, so a refresh in
                // progress keeps its label across polls.
                var prevRefreshing = _markers.TryGetValue(key, out var prev) && prev.Refreshing;
                next[key] = new MapMarkerState
                {
                    Key = key,
                    Uin = loc.Uin,
                    Title = loc.DisplayName ?? c?.Title ?? $"UIN {loc.Uin}",
                    AvatarUrl = loc.AvatarUrl ?? c?.AvatarUrl,
                    Lat = loc.Latitude,
                    Lng = loc.Longitude,
                    BatteryLevel = loc.BatteryLevel,
                    UpdatedAt = loc.UpdatedAt,
                    IsCurrent = loc.IsCurrent,
                    Refreshing = prevRefreshing,
                };
            }

            // Peer entries are new objects after this point. Code holding an older reference must
            // look markers up again by key.
            _markers.Clear();
            foreach (var kv in next)
                _markers[kv.Key] = kv.Value;

            UpdateShowButton();
            await PushMarkersAsync();

            if (!quiet)
                _status.Text = _markers.Keys.Any(k => k != SelfKey) ? "" : "Пока нет точек семьи на карте";
        }
        catch (Exception ex)
        {
            if (!quiet)
                _status.Text = ex.Message;
        }
    }

    private void UpdateShowButton()
    {
        var hasOthers = _markers.Keys.Any(k => k != SelfKey);
        _showBtn.IsEnabled = hasOthers;
    }

    /// <summary>
    /// Focuses the clicked marker at zoom 15, then asks for a fresh fix. For a peer, it polls every
    /// 2 seconds, up to 15 times, about 30 seconds in all. It stops as soon as the peer's UpdatedAt
    /// string differs from the value before the request. For example, if a new fix appears on the
    /// third poll, it stops after about 6 seconds.
    /// </summary>
    private async Task OnMarkerClickAsync(string key)
    {
        if (!_markers.TryGetValue(key, out var m))
            return;
        await PostCmd(new { cmd = "focus", lat = m.Lat, lng = m.Lng, zoom = 15 });

        if (key == SelfKey)
        {
            m.Refreshing = true;
            await PushMarkersAsync();
            await RefreshSelfAsync();
            // This clears the flag on the old object. The replacement made by RefreshSelfAsync
            // already starts with Refreshing false.
            m.Refreshing = false;
            await PushMarkersAsync();
            return;
        }

        if (m.Uin is not { } uin)
            return;

        m.Refreshing = true;
        await PushMarkersAsync();
        try
        {
            var before = m.UpdatedAt;
            await _api.RequestLocationRefreshAsync(uin);

            for (var i = 0; i < 15; i++)
            {
                await Task.Delay(2000);
                await RefreshPeersAsync(quiet: true);
                if (_markers.TryGetValue(key, out var next)
                    && !string.Equals(next.UpdatedAt, before, StringComparison.Ordinal))
                    break;
            }
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
        finally
        {
            // The marker is looked up by key again because RefreshPeersAsync replaced the object
            // that m refers to.
            if (_markers.TryGetValue(key, out var done))
                done.Refreshing = false;
            await PushMarkersAsync();
        }
    }

    /// <summary>
    /// Marks every marker as refreshing and refreshes the own location. It then asks the server to
    /// refresh all peers and polls until each returned UIN's UpdatedAt differs from its snapshot,
    /// or until 15 polls of 2 seconds have passed. Keys not yet on the map stay pending.
    /// "Обновлено" is shown even if some keys are still pending at the end.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        if (_busyRefresh)
            return;
        _busyRefresh = true;
        _refreshBtn.IsEnabled = false;

        foreach (var m in _markers.Values)
            m.Refreshing = true;
        await PushMarkersAsync();

        try
        {
            await RefreshSelfAsync();
            var requestedUins = await _api.RequestAllLocationRefreshAsync();
            var pending = requestedUins
                .Select(u => u.ToString())
                .ToHashSet(StringComparer.Ordinal);
            // A key with no marker yet is snapshotted as null. Once it shows up with any
            // timestamp, it counts as updated.
            var snapshots = pending.ToDictionary(
                k => k,
                k => _markers.TryGetValue(k, out var m) ? m.UpdatedAt : null,
                StringComparer.Ordinal);

            for (var i = 0; i < 15 && pending.Count > 0; i++)
            {
                await Task.Delay(2000);
                await RefreshPeersAsync(quiet: true);
                foreach (var key in pending.ToList())
                {
                    if (!_markers.TryGetValue(key, out var m))
                        continue;
                    var before = snapshots.GetValueOrDefault(key);
                    if (!string.Equals(m.UpdatedAt, before, StringComparison.Ordinal))
                        pending.Remove(key);
                }
            }

            _status.Text = "Обновлено";
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
        finally
        {
            foreach (var m in _markers.Values)
                m.Refreshing = false;
            await PushMarkersAsync();
            _busyRefresh = false;
            _refreshBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each call rebuilds the list from the family contacts, sorted by Title, and opens the popup.
    /// Contacts without a marker are dimmed and cannot be clicked. Each click handler looks up the
    /// marker again at click time.
    /// </summary>
    private void ToggleShowPopup()
    {
        _showList.Children.Clear();
        foreach (var c in _familyContacts.OrderBy(c => c.Title))
        {
            var key = c.ContactUin.ToString();
            var onMap = _markers.ContainsKey(key);
            var item = new Border
            {
                Padding = new Thickness(8, 6, 8, 6),
                Cursor = onMap ? Cursors.Hand : Cursors.Arrow,
                Opacity = onMap ? 1 : 0.42,
                Child = new TextBlock { Text = c.Title, FontSize = 13 },
            };
            if (onMap)
            {
                item.MouseLeftButtonUp += async (_, e) =>
                {
                    e.Handled = true;
                    _showPopup.IsOpen = false;
                    if (_markers.TryGetValue(key, out var m))
                        await PostCmd(new { cmd = "focus", lat = m.Lat, lng = m.Lng, zoom = 15 });
                };
            }

            _showList.Children.Add(item);
        }

        // This happens only when the family contact list is empty.
        if (_showList.Children.Count == 0)
        {
            _showList.Children.Add(new TextBlock
            {
                Text = "Нет контактов",
                FontSize = 12,
                Margin = new Thickness(8),
            });
        }

        _showPopup.IsOpen = true;
    }

    /// <summary>
    /// Peers are re-read only when the dialog returns true. The user's own share picks up the new
    /// visibility only on the next RefreshSelfAsync, which reads the settings again.
    /// </summary>
    private async Task OpenSettingsAsync()
    {
        try
        {
            var settings = await _api.GetFamilyLocationSettingsAsync();
            var dlg = new FamilyLocationSettingsWindow(_api, settings) { Owner = this };
            if (dlg.ShowDialog() == true)
                await RefreshPeersAsync(quiet: false);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Настройки геопозиции");
        }
    }
}
