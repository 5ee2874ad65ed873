/*
 * Holds the user's appearance choices in one shared instance, which loads them from a JSON file
 * when it is created and writes them back on Save. Fixed tables list the selectable palettes and
 * wallpaper files. CurrentPalette and the bubble brushes derive from PaletteId, and the wallpaper
 * image derives from BackgroundKey. Decoded wallpaper and bubble brushes are cached in static
 * fields; NotifyChanged clears those caches and raises Changed so that subscribers fetch fresh
 * values. A wallpaper that is not on disk is replaced by the built-in image until a background
 * download finishes, which clears the cache and raises Changed again.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralvadex.Messenger.Core;
using Ralvadex.Messenger.Core.Cache;

namespace Ralvadex.Messenger.App.Services;

public sealed class AppearanceSettings
{
    /// <summary>
    /// Its constructor reads appearance.json, so the settings are loaded before any property is
    /// read.
    /// </summary>
    public static AppearanceSettings Instance { get; } = new();

    /// <summary>
    /// The first entry is what CurrentPalette returns when PaletteId matches no Id. Panel and
    /// Strong are the two tones the bubble brushes are derived from.
    /// </summary>
    public static IReadOnlyList<AppearancePaletteInfo> Palettes { get; } =
    [
        new()
        {
            Id = "mint",
            Title = "Мятный",
            Panel = Color.FromRgb(230, 243, 238),
            Strong = Color.FromRgb(239, 248, 244),
        },
        new()
        {
            Id = "neutral",
            Title = "Нейтральный",
            Panel = Color.FromRgb(233, 233, 233),
            Strong = Color.FromRgb(240, 240, 240),
        },
        new()
        {
            Id = "bottle_green",
            Title = "Бутылочный зеленый",
            Panel = Color.FromRgb(226, 240, 232),
            Strong = Color.FromRgb(234, 246, 239),
        },
        new()
        {
            Id = "sky",
            Title = "Небесный",
            Panel = Color.FromRgb(231, 241, 250),
            Strong = Color.FromRgb(239, 246, 252),
        },
        new()
        {
            Id = "azure",
            Title = "Лазурный",
            Panel = Color.FromRgb(221, 234, 248),
            Strong = Color.FromRgb(232, 241, 251),
        },
        new()
        {
            Id = "steel_blue",
            Title = "Стальной синий",
            Panel = Color.FromRgb(215, 228, 244),
            Strong = Color.FromRgb(227, 236, 248),
        },
        new()
        {
            Id = "ocean_blue",
            Title = "Океан",
            Panel = Color.FromRgb(210, 226, 242),
            Strong = Color.FromRgb(222, 234, 247),
        },
        new()
        {
            Id = "lavender",
            Title = "Лавандовый",
            Panel = Color.FromRgb(238, 234, 248),
            Strong = Color.FromRgb(245, 242, 252),
        },
        new()
        {
            Id = "violet_mist",
            Title = "Фиалковый туман",
            Panel = Color.FromRgb(233, 228, 246),
            Strong = Color.FromRgb(241, 236, 250),
        },
        new()
        {
            Id = "peach",
            Title = "Персиковый",
            Panel = Color.FromRgb(247, 236, 229),
            Strong = Color.FromRgb(251, 243, 238),
        },
        new()
        {
            Id = "rose_quartz",
            Title = "Розовый кварц",
            Panel = Color.FromRgb(245, 232, 235),
            Strong = Color.FromRgb(250, 240, 242),
        },
        new()
        {
            Id = "sand",
            Title = "Песочный",
            Panel = Color.FromRgb(243, 238, 227),
            Strong = Color.FromRgb(248, 244, 236),
        },
    ];

    /// <summary>
    /// Keys are the file names stored in BackgroundKey and passed to LoadBackgroundImage.
    /// </summary>
    public static IReadOnlyList<(string Key, string Title)> BackgroundPresets { get; } =
    [
        ("ralvadex_original.png", "Dranelor"),
        ("light_green_khohloma.png", "Хохломская роспись"),
        ("light_blue_gzhel.png", "Гжель"),
        ("light_dark_zhostovskaya.png", "Жостовская роспись"),
        ("light_gray_kid.png", "Мультяшный (детская)"),
        ("light_green_gorodets.png", "Городецкая роспись"),
        ("light_red_mezenskaya.png", "Мезенская роспись"),
        ("cars.png", "Машинки (детская)"),
    ];

    /// <summary>
    /// This is the serialized form of the settings. Enums are stored as strings, and the nullable
    /// ContactListShowStatus lets Load tell an absent key from false.
    /// </summary>
    private sealed class Dto
    {
        public string? PaletteId { get; set; }
        public string? BackgroundKey { get; set; }
        public double FontScale { get; set; } = 1.0;
        public string? CardStyle { get; set; }
        public string? AvatarStyle { get; set; }
        public bool AutoOpenPreviewOnUnread { get; set; }
        public bool? ContactListShowStatus { get; set; }
        public string? WindowLayoutMode { get; set; }
    }

    private readonly string _path;

    /// <summary>Выбор шаблона окна при старте приложения: одно или нескольких окон.</summary>
    public WindowLayoutMode LayoutMode { get; set; }

    public string PaletteId { get; set; } = "mint";
    public string BackgroundKey { get; set; } = "ralvadex_original.png";
    public double FontScale { get; set; } = 1.0;

    public CardStyleKind CardStyle { get; set; }
    public AvatarStyleKind AvatarStyle { get; set; }
    public bool AutoOpenPreviewOnUnread { get; set; }
    public bool ContactListShowStatus { get; set; } = true;

    public event Action? Changed;

    /// <summary>Меняется только при переключении режима окна (Однооконный ↔ Многооконный).</summary>
    public event Action? LayoutModeChanged;

    /// <summary>
    /// The constructor is private, so Instance is the only object. It loads at once and keeps the
    /// defaults when the file is absent or unreadable.
    /// </summary>
    private AppearanceSettings()
    {
        _path = AppIdentity.Combine("appearance.json");
        Load();
    }

    /// <summary>
    /// An unknown PaletteId falls back to the first palette, so a palette is always returned.
    /// </summary>
    public AppearancePaletteInfo CurrentPalette =>
        Palettes.FirstOrDefault(p => p.Id == PaletteId) ?? Palettes[0];

    /// <summary>
    /// These fields form a one-entry cache of the last decoded wallpaper. Because
    /// LoadBackgroundImage is static, the cache is shared by every caller.
    /// </summary>
    private static string? _wallpaperKey;
    private static ImageSource? _wallpaperImage;

    /// <summary>
    /// Путь на диске для локального обоя (папка <c>mob_bgnds</c> рядом с exe,
    /// <c>Assets/mob_bgnds</c> или <c>bundled/mob_bgnds</c>).
    /// </summary>
    public static string? FindLocalBackgroundPath(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return null;

        // Only the last path segment is kept; for example "a/b/c.png" is looked up as "c.png".
        var trimmed = Path.GetFileName(fileName.Trim());

        // The folders are tried in this order, and the first existing file wins.
        foreach (var dir in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, "mob_bgnds"),
                     Path.Combine(AppContext.BaseDirectory, "Assets", "mob_bgnds"),
                     Path.Combine(AppContext.BaseDirectory, "bundled", "mob_bgnds"),
                 })
        {
            var path = Path.Combine(dir, trimmed);
            if (File.Exists(path))
                return path;
        }

        return null;
    }

    public ImageSource? BackgroundImageSource => LoadBackgroundImage(BackgroundKey);

    /// <summary>
    /// Тема подгружается с сервера; пока не скачана — показываем встроенный Dranelor,
    /// затем подменяем, когда файл есть в HTTP-кэше (lazy).
    /// </summary>
    public static ImageSource? LoadBackgroundImage(string? fileName)
    {
        // A blank name means the built-in default. A repeat call with the same key returns the
        // cached image without touching the disk.
        var key = string.IsNullOrWhiteSpace(fileName) ? "ralvadex_original.png" : fileName;
        if (_wallpaperKey == key && _wallpaperImage != null)
            return _wallpaperImage;

        ImageSource? img;
        // The default wallpaper is an embedded pack resource and is never downloaded.
        if (key == "ralvadex_original.png")
        {
            img = PackBitmap("pack://application:,,,/Assets/ralvadex_original.png");
        }
        else
        {
            try
            {
                var localMob = FindLocalBackgroundPath(key);
                if (localMob != null)
                { 
                    // OnLoad reads the whole file during EndInit so the file is not held open.
                    // IgnoreImageCache makes a changed file decode again, DecodePixelWidth 1280
                    // bounds memory for large images, and Freeze lets the image be shared across
                    // threads.
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(Path.GetFullPath(localMob));
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bmp.DecodePixelWidth = 1280;
                    bmp.EndInit();
                    bmp.Freeze();
                    img = bmp;
                }
                else
                {
                    var url = "https://dranelor.example/storage/mob_bgnds/" + key;
                    // A wallpaper that is not found in the local folders is looked up in the
                    // shared HTTP image cache by its server URL.
                    var path = HttpImageCache.Shared.FindLocalPath(url);
                    if (path != null && File.Exists(path))
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(Path.GetFullPath(path));
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        bmp.DecodePixelWidth = 1280;
                        bmp.EndInit();
                        bmp.Freeze();
                        img = bmp;
                    }
                    else
                    {
                        // Until the download completes, the built-in image is shown and cached
                        // under the requested key. The callback then clears that entry and raises
                        // Changed, so the UI asks again and now finds the downloaded file.
                        img = PackBitmap("pack://application:,,,/Assets/ralvadex_original.png");
                        HttpImageCache.Shared.EnsureLocal(url, _ =>
                        {
                            _wallpaperKey = null;
                            _wallpaperImage = null;
                            Instance.Changed?.Invoke();
                        });
                    }
                }
            }
            catch
            {
                // Any file or decoding error also falls back to the built-in image, which is then
                // cached under the requested key.
                img = PackBitmap("pack://application:,,,/Assets/ralvadex_original.png");
            }
        }

        _wallpaperKey = key;
        _wallpaperImage = img;
        return img;
    }

    /// <summary>
    /// Returns null instead of throwing, so the wallpaper image can be null.
    /// </summary>
    private static ImageSource? PackBitmap(string pack)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(pack, UriKind.Absolute);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = 1280;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    // Пузыри сообщений — отдельный тон на светлом wallpaper (не смешиваем PaletteId с BackgroundKey).
    private static string? _bubblePaletteId;
    /// <summary>
    /// The brushes are cached by palette id and are rebuilt together; NotifyChanged clears them.
    /// </summary>
    private static Brush? _bubbleIncoming;
    private static Brush? _bubbleMine;
    private static Brush? _bubbleCluster;

    /// <summary>
    /// Incoming messages use the palette's Panel tone unchanged, own messages use the Strong tone
    /// darkened by 0.07, and the cluster top uses Panel darkened by 0.07. The cache is reused only
    /// while the palette id matches and all three brushes exist.
    /// </summary>
    public (Brush Incoming, Brush Mine, Brush ClusterTop) MessageBubbleBrushes
    {
        get
        {
            var id = CurrentPalette.Id;
            if (_bubblePaletteId == id && _bubbleIncoming != null && _bubbleMine != null && _bubbleCluster != null)
                return (_bubbleIncoming, _bubbleMine, _bubbleCluster);

            var p = CurrentPalette;
            _bubbleIncoming = FreezeBrush(Darken(p.Panel, 0));
            _bubbleMine = FreezeBrush(Darken(p.Strong, 0.07));
            _bubbleCluster = FreezeBrush(Darken(p.Panel, 0.07));
            _bubblePaletteId = id;
            return (_bubbleIncoming, _bubbleMine, _bubbleCluster);
        }
    }

    /// <summary>
    /// Scales each channel toward black and truncates the result; for example, a channel of 240
    /// with blackMix 0.25 becomes 180. Alpha is kept unless one is given.
    /// </summary>
    private static Color Darken(Color c, double blackMix, byte? alpha = null)
    {
        var r = (byte)(c.R * (1.0 - blackMix));
        var g = (byte)(c.G * (1.0 - blackMix));
        var b = (byte)(c.B * (1.0 - blackMix));
        return Color.FromArgb(alpha ?? c.A, r, g, b);
    }

    /// <summary>
    /// Freezing makes the cached brushes immutable and shareable across threads.
    /// </summary>
    private static Brush FreezeBrush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// A missing file keeps the current values, and the catch below ignores a corrupted file.
    /// </summary>
    public void Load()
    {
        if (!File.Exists(_path))
            return;

        try
        {
            var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_path));
            if (dto == null)
                return;

            PaletteId = string.IsNullOrWhiteSpace(dto.PaletteId) ? "mint" : dto.PaletteId;
            BackgroundKey = string.IsNullOrWhiteSpace(dto.BackgroundKey)
                ? "ralvadex_original.png"
                : dto.BackgroundKey;
            // A non-positive scale becomes 1, and every value is snapped to a supported step.
            FontScale = SnapFont(dto.FontScale <= 0 ? 1 : dto.FontScale);
            // Unrecognized strings map to the defaults: Modern cards, Round avatars and the
            // multi-window layout. Only the layout string is compared without regard to case.
            CardStyle = dto.CardStyle == "message_line"
                ? CardStyleKind.MessageLine
                : CardStyleKind.Modern;
            AvatarStyle = dto.AvatarStyle switch
            {
                "rounded_square" => AvatarStyleKind.RoundedSquare,
                "edge_fade" => AvatarStyleKind.EdgeFade,
                _ => AvatarStyleKind.Round,
            };
            AutoOpenPreviewOnUnread = dto.AutoOpenPreviewOnUnread;
            // An absent key deserializes to null, and null means the status is shown.
            ContactListShowStatus = dto.ContactListShowStatus ?? true;
            LayoutMode = string.Equals(dto.WindowLayoutMode, "single", StringComparison.OrdinalIgnoreCase)
                ? WindowLayoutMode.Single
                : WindowLayoutMode.Multi;
        }
        catch
        {
            // ignore corrupted appearance.json
        }
    }

    /// <summary>
    /// The strings written here must match those that Load recognizes, or the setting falls back to
    /// its default on the next Load. FontScale is written as it is and is snapped only on Load.
    /// Write errors reach the caller, and Changed is raised only after the write succeeds.
    /// </summary>
    public void Save()
    {
        var dto = new Dto
        {
            PaletteId = PaletteId,
            BackgroundKey = BackgroundKey,
            FontScale = FontScale,
            CardStyle = CardStyle == CardStyleKind.MessageLine ? "message_line" : "modern",
            AvatarStyle = AvatarStyle switch
            {
                AvatarStyleKind.RoundedSquare => "rounded_square",
                AvatarStyleKind.EdgeFade => "edge_fade",
                _ => "round",
            },
            AutoOpenPreviewOnUnread = AutoOpenPreviewOnUnread,
            ContactListShowStatus = ContactListShowStatus,
            WindowLayoutMode = LayoutMode == WindowLayoutMode.Single ? "single" : "multi",
        };
        File.WriteAllText(_path, JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }));
        NotifyChanged();
    }

    /// <summary>Меняет режим окна (один/много) и сохраняет.</summary>
    public void SetLayoutMode(WindowLayoutMode mode)
    {
        // Setting the current mode does nothing and fires no event. Otherwise Save raises Changed
        // before LayoutModeChanged fires.
        if (LayoutMode == mode)
            return;
        LayoutMode = mode;
        Save();
        LayoutModeChanged?.Invoke();
    }

    /// <summary>
    /// Applies a palette and background without saving them, and a blank argument keeps the current
    /// value. Save persists the preview, while Load restores the values from the file.
    /// </summary>
    public void PreviewChrome(string? paletteId, string? backgroundKey)
    {
        PaletteId = string.IsNullOrWhiteSpace(paletteId) ? PaletteId : paletteId;
        BackgroundKey = string.IsNullOrWhiteSpace(backgroundKey) ? BackgroundKey : backgroundKey;
        NotifyChanged();
    }

    /// <summary>
    /// The bubble brushes are always cleared. The wallpaper cache is cleared only when
    /// BackgroundKey differs from the cached key, so a palette-only change keeps the decoded image.
    /// </summary>
    public void NotifyChanged() 
    {
        _bubblePaletteId = null;
        _bubbleIncoming = _bubbleMine = _bubbleCluster = null;
        if (_wallpaperKey != BackgroundKey)
        {
            _wallpaperKey = null;
            _wallpaperImage = null;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Picks the nearest of four steps; for example, 1.1 gives 1.0. On a tie the earlier step wins,
    /// so 0.875 gives 0.75.
    /// </summary>
    public static double SnapFont(double v) =>
        new[] { 0.75, 1.0, 1.25, 1.5 }.MinBy(s => Math.Abs(s - v));
}
