/*
 * Stores values as JSON files under a root directory, with one u{uin} subfolder per account, and
 * also keeps per-account media files. Callers build logical keys with the *Key helpers, such as
 * "u7/im_cache_chats". ResolvePath turns each key into a sanitised .json path under the root, so
 * SaveAsync, LoadAsync, LoadSync, Exists and Delete all refer to the same file. Media bytes go to
 * media_{id}.{ext} files in the account's chat_media_cache folder. A locked in-memory map
 * remembers found and missing media paths so repeated lookups skip the disk probe. MigrateLegacy
 * moves files left in the root into the account folder without overwriting ones already there.
 */
using System.Text.Json;

namespace Ralvadex.Messenger.Core.Cache;

/// <summary>JSON-кеш на диске и кеш медиафайлов по аккаунтам.</summary>
public sealed class JsonDiskCache
{
    /// <summary>
    /// Reads match property names regardless of case, and null properties are left out of the
    /// written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// FindMediaPath probes these extensions in this order, and the first existing media_{id}.{ext}
    /// wins.
    /// </summary>
    private static readonly string[] MediaExts = { "jpg", "jpeg", "png", "webp", "gif", "bin", "mp4", "webm", "mov" };
    private readonly string _root;
    private readonly object _mediaPathGate = new();
    /// <summary>
    /// Maps "{uin}:{mediaId}" to the last known path, or to null when a probe found nothing; it is
    /// read and written only under _mediaPathGate.
    /// </summary>
    private readonly Dictionary<string, string?> _mediaPathByKey = new(StringComparer.Ordinal);

    public JsonDiskCache(string? root = null)
    {
        _root = root ?? AppIdentity.Combine("cache");
        Directory.CreateDirectory(_root);
    }

    public string Root => _root;

    /// <summary>
    /// Creates the folder if it is absent, as MediaDir and LinkPreviewDir also do, so callers can
    /// write into the returned path at once.
    /// </summary>
    public string AccountDir(long uin)
    {
        var dir = Path.Combine(_root, $"u{uin}");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public string MediaDir(long uin)
    {
        var dir = Path.Combine(AccountDir(uin), "chat_media_cache");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public string LinkPreviewDir(long uin)
    {
        var dir = Path.Combine(AccountDir(uin), "link_preview_cache");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public async Task SaveAsync<T>(string name, T value, CancellationToken ct = default)
    {
        var path = ResolvePath(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Serialises to a sibling .tmp file first, so the target is replaced only after the whole
        // value is written; a failed or cancelled write leaves the previous file in place.
        var tmp = path + ".tmp";
        await using (var fs = File.Create(tmp))
            await JsonSerializer.SerializeAsync(fs, value, JsonOpts, ct);

        File.Copy(tmp, path, overwrite: true);
        File.Delete(tmp);
    }

    /// <summary>
    /// Returns default both when the file is absent and when reading or parsing fails, including
    /// cancellation through ct, so callers cannot tell a missing entry from an unreadable one.
    /// </summary>
    public async Task<T?> LoadAsync<T>(string name, CancellationToken ct = default)
    {
        var path = ResolvePath(name);
        if (!File.Exists(path))
            return default;
        try
        {
            await using var fs = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(fs, JsonOpts, ct);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Synchronous counterpart of LoadAsync, with the same rule of returning default when the file
    /// is missing or a read fails.
    /// </summary>
    public T? LoadSync<T>(string name)
    {
        var path = ResolvePath(name);
        if (!File.Exists(path))
            return default;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOpts);
        }
        catch
        {
            return default;
        }
    }

    public bool Exists(string name) => File.Exists(ResolvePath(name));

    public void Delete(string name)
    {
        var path = ResolvePath(name);
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Deletes the whole account folder, including its media and link-preview caches.
    /// </summary>
    public void ClearAccount(long uin)
    {
        var dir = Path.Combine(_root, $"u{uin}");
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
    }

    public string ChatsKey(long uin) => $"u{uin}/im_cache_chats";

    public string ContactsKey(long uin) => $"u{uin}/im_cache_contacts";

    public string ProfileKey(long uin) => $"u{uin}/im_cache_profile";

    public string MeKey(long uin) => $"u{uin}/im_cache_me";

    public string DependentsKey(long uin) => $"u{uin}/im_cache_dependents";

    public string ChatMessagesKey(long uin, long chatId) => $"u{uin}/chat_cache_{chatId}";

    public string ReadWatermarksKey(long uin) => $"u{uin}/chat_read_watermarks";

    public string FavoriteNotesKey(long uin) => $"u{uin}/im_favorite_notes";

    /// <summary>
    ///     Переносит IM-файлы из корня кеша в u{uin}/.
    /// </summary>
    public void MigrateLegacy(long uin)
    {
        // Non-positive account ids are ignored.
        if (uin <= 0)
            return;
        var dir = AccountDir(uin);
        foreach (var baseName in new[]
                 {
                     "im_cache_chats",
                     "im_cache_contacts",
                     "im_cache_profile",
                     "im_cache_me",
                     "im_cache_dependents",
                     "chat_read_watermarks",
                     "im_favorite_notes",
                 })
        {
            var legacy = Path.Combine(_root, baseName + ".json");
            var dest = Path.Combine(dir, baseName + ".json");
            TryMove(legacy, dest);
        }

        if (!Directory.Exists(_root))
            return;
        foreach (var file in Directory.EnumerateFiles(_root, "chat_cache_*.json"))
        {
            var name = Path.GetFileName(file);
            // Per-chat files whose name contains "_u" in any case stay in the root; others, e.g.
            // chat_cache_15.json, move to u{uin}/chat_cache_15.json, the path ChatMessagesKey
            // resolves to.
            if (name.Contains("_u", StringComparison.OrdinalIgnoreCase))
                continue;
            var dest = Path.Combine(dir, name);
            TryMove(file, dest);
        }
    }

    /// <summary>
    /// Moves only when the source exists and the destination does not, so a file already in the
    /// account folder is never overwritten; any I/O error is swallowed and the source stays where
    /// it was.
    /// </summary>
    private static void TryMove(string src, string dest)
    {
        try
        {
            if (!File.Exists(src) || File.Exists(dest))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Move(src, dest);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// File.Create overwrites an earlier file with the same id and extension; a file for the same
    /// id under another extension remains, but the map then points at the new one.
    /// </summary>
    public async Task SaveMediaAsync(long uin, long mediaId, Stream content, string? ext, CancellationToken ct = default)
    {
        // A missing or blank ext gives "bin", and a leading dot is stripped, so ".png" and "png"
        // both give media_{id}.png.
        var suffix = string.IsNullOrWhiteSpace(ext) ? "bin" : ext!.TrimStart('.');
        var dir = MediaDir(uin);
        var path = Path.Combine(dir, $"media_{mediaId}.{suffix}");
        await using (var fs = File.Create(path))
        {
            await content.CopyToAsync(fs, ct);
        }

        // The map is updated only after the copy completes; if the copy throws, the map is left as
        // it was.
        lock (_mediaPathGate)
            _mediaPathByKey[$"{uin}:{mediaId}"] = path;
    }

    /// <summary>Путь к кешу медиа по id.</summary>
    public string? FindMediaPath(long uin, long mediaId)
    {
        var key = $"{uin}:{mediaId}";
        lock (_mediaPathGate)
        {
            // A cached null is a remembered miss and returns at once without touching the disk; a
            // cached path whose file is gone is dropped and the folder is probed again.
            if (_mediaPathByKey.TryGetValue(key, out var cached))
            {
                if (cached == null)
                    return null;
                if (File.Exists(cached))
                    return cached;
                _mediaPathByKey.Remove(key);
            }
        }

        var dir = MediaDir(uin);
        if (!Directory.Exists(dir))
        {
            lock (_mediaPathGate)
                _mediaPathByKey[key] = null;
            return null;
        }

        foreach (var ext in MediaExts)
        {
            var path = Path.Combine(dir, $"media_{mediaId}.{ext}");
            if (File.Exists(path))
            {
                lock (_mediaPathGate)
                    _mediaPathByKey[key] = path;
                return path;
            }
        }

        lock (_mediaPathGate)
            _mediaPathByKey[key] = null;
        return null;
    }

    private string ResolvePath(string name)
    {
        // Splits on both slash kinds and drops empty parts, so "u42/im_cache_chats" and
        // "u42\im_cache_chats" both resolve to {root}/u42/im_cache_chats.json; each part is
        // sanitised on its own.
        var sub = string.Join(Path.DirectorySeparatorChar, name
            .Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Sanitize));
        return Path.Combine(_root, sub + ".json");
    }

    /// <summary>
    /// Each character the current platform forbids in file names becomes one underscore.
    /// </summary>
    private static string Sanitize(string name) => string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
}
