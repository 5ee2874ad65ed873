/*
 * Keeps the size and position of the contact list, chat and main shell windows in one JSON file
 * and caches its contents in memory. Each save reads the cached whole, replaces one section under
 * a lock and rewrites the full file, so sections saved by different windows survive. A missing
 * section loads as its type's Default(), computed from the current work area. The clamp methods
 * keep stored values inside the work area and are applied separately from loading.
 */
using System.IO;
using System.Text.Json;
using Ralvadex.Messenger.Core;

namespace Ralvadex.Messenger.App.Services;

public sealed class WindowGeometryStore
{
    private readonly string _path;
    /// <summary>
    /// Once this is set, the file is never read again. Later loads return this object and saves
    /// replace it.
    /// </summary>
    private UiGeometryFile? _cached;
    private readonly object _gate = new();

    public WindowGeometryStore()
    {
        _path = AppIdentity.Combine("ui_geometry.json");
    }

    public ContactListGeometry LoadContactList()
        => Load().ContactList ?? ContactListGeometry.Default();

    public void SaveContactList(ContactListGeometry g)
    {
        // The read-modify-write runs under one lock, so two saves of different sections cannot
        // overwrite each other's change.
        lock (_gate)
        {
            var f = LoadUnlocked();
            f.ContactList = g;
            SaveUnlocked(f);
        }
    }

    public ChatWindowGeometry LoadChat()
        => Load().Chat ?? ChatWindowGeometry.Default();

    public void SaveChat(ChatWindowGeometry g)
    {
        lock (_gate)
        {
            var f = LoadUnlocked();
            f.Chat = g;
            SaveUnlocked(f);
        }
    }

    public MainShellGeometry LoadMainShell()
        => Load().MainShell ?? MainShellGeometry.Default();

    public void SaveMainShell(MainShellGeometry g)
    {
        lock (_gate)
        {
            var f = LoadUnlocked();
            f.MainShell = g;
            SaveUnlocked(f);
        }
    }

    private UiGeometryFile Load()
    {
        lock (_gate)
            return LoadUnlocked();
    }

    private UiGeometryFile LoadUnlocked()
    {
        if (_cached != null)
            return _cached;

        if (!File.Exists(_path))
        {
            _cached = new UiGeometryFile();
            return _cached;
        }

        try
        {
            // Deserialize yields null for a JSON literal null. That case, a read error and a parse
            // error all end in an empty file object, so a corrupt file just means defaults until
            // the next save overwrites it.
            _cached = JsonSerializer.Deserialize<UiGeometryFile>(File.ReadAllText(_path))
                      ?? new UiGeometryFile();
        }
        catch
        {
            _cached = new UiGeometryFile();
        }

        return _cached;
    }

    private void SaveUnlocked(UiGeometryFile file)
    {
        // The cache is updated before the write. If WriteAllText throws, the exception reaches the
        // Save caller while memory already holds the new values.
        _cached = file;
        File.WriteAllText(_path, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
    }
}

public sealed class UiGeometryFile
{
    public ContactListGeometry? ContactList { get; set; }
    public ChatWindowGeometry? Chat { get; set; }
    public MainShellGeometry? MainShell { get; set; }
}

public sealed class MainShellGeometry
{
    public double Width { get; set; } = 960;
    public double Height { get; set; } = 720;
    public double Left { get; set; }
    public double Top { get; set; }
    public double ListWidth { get; set; }
    public bool ListWidthPinned { get; set; }
    public long? LastChatId { get; set; }

    public static MainShellGeometry Default()
    {
        var wa = System.Windows.SystemParameters.WorkArea;
        var w = Math.Min(960, wa.Width);
        var h = Math.Min(720, wa.Height);
        var left = wa.Left + Math.Max(0, (wa.Width - w) / 2);
        var top = wa.Top + Math.Max(0, (wa.Height - h) / 2);
        return new MainShellGeometry
        {
            Width = w,
            Height = h,
            Left = left,
            Top = top,
            ListWidth = w / 3,
            ListWidthPinned = false,
            LastChatId = null
        };
    }

    public void ClampToWorkArea()
    {
        var wa = System.Windows.SystemParameters.WorkArea;
        // Math.Clamp throws when min exceeds max. Taking the minimum with the work-area size keeps
        // min at or below max on small screens.
        Width = Math.Clamp(Width, Math.Min(640, wa.Width), wa.Width);
        Height = Math.Clamp(Height, Math.Min(420, wa.Height), wa.Height);
        if (ListWidth <= 0)
            ListWidth = Width / 3;
        // The list is at least 240 wide and leaves 320 for the chat pane. For Width 960 the range
        // is 240 to 640. The Max keeps the range valid when Width is under 560.
        ListWidth = Math.Clamp(ListWidth, 240, Math.Max(240, Width - 320));
        // Width and Height are clamped first, so wa.Right - Width is never below wa.Left here.
        Left = Math.Clamp(Left, wa.Left, wa.Right - Width);
        Top = Math.Clamp(Top, wa.Top, wa.Bottom - Height);
    }
}

public sealed class ChatWindowGeometry
{
    public double Width { get; set; } = 480;
    public double Height { get; set; } = 640;

    /// <summary>
    /// The fixed 480x640 ignores the work area, so Clamp is needed on small screens.
    /// </summary>
    public static ChatWindowGeometry Default() => new();

    public void Clamp()
    {
        var wa = System.Windows.SystemParameters.WorkArea;
        Width = Math.Clamp(Width, Math.Min(360, wa.Width), wa.Width);
        Height = Math.Clamp(Height, Math.Min(400, wa.Height), wa.Height);
    }
}

public sealed class ContactListGeometry
{
    public double Width { get; set; } = 360;
    public double Height { get; set; } = 640;
    public double Left { get; set; }
    public double Top { get; set; }
    public string SnapSide { get; set; } = "right";

    public static ContactListGeometry Default()
    {
        var wa = System.Windows.SystemParameters.WorkArea;
        return new ContactListGeometry
        {
            Width = 360,
            Height = Math.Min(640, wa.Height),
            Left = wa.Right - 360 - 8,
            Top = wa.Top + Math.Max(0, (wa.Height - 640) / 2),
            SnapSide = "right"
        };
    }

    public void ClampToWorkArea()
    {
        var wa = System.Windows.SystemParameters.WorkArea;
        Width = Math.Clamp(Width, Math.Min(280, wa.Width), wa.Width);
        Height = Math.Clamp(Height, Math.Min(320, wa.Height), wa.Height);
        Left = Math.Clamp(Left, wa.Left, wa.Right - Width);
        Top = Math.Clamp(Top, wa.Top, wa.Bottom - Height);
    }
}
