using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.App.Windows;
using Ralvadex.Messenger.Core.Cache;
using Ralvadex.Messenger.Core.Logging;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.Services;

/// <summary>
/// Наборы смайлов с сервера (<see cref="BffClient.GetSmileSetsAsync"/>); копия на диске
/// (<see cref="BundledSmileSets"/>) показывается до ответа сети. Имя смайла → его адрес.
/// </summary>
public sealed class SmileCatalog
{
    private sealed record Snapshot(IReadOnlyList<SmileSetDto> Sets, Dictionary<string, string> UrlByKey);

    private readonly BffClient _api;
    private readonly JsonDiskCache _cache;
    private readonly object _gate = new();
    /// <summary>
    /// Readers on any thread take one snapshot reference. Publish builds a new map and swaps the
    /// whole snapshot, so a published snapshot is never changed afterwards.
    /// </summary>
    private volatile Snapshot? _snapshot;
    private Task? _loading;
    private bool _fromServer;

    public SmileCatalog(BffClient api, JsonDiskCache cache)
    {
        _api = api;
        _cache = cache;
        Instance = this;
    }

    public static SmileCatalog? Instance { get; private set; }

    /// <summary>Текущие наборы; null — ещё ничего не загружено.</summary>
    public IReadOnlyList<SmileSetDto>? Sets => _snapshot?.Sets;

    /// <summary>Абсолютный адрес смайла по имени (можно в двоеточиях) или по адресу из набора; null — не найден.</summary>
    public string? ResolveUrl(string nameOrUrl)
    {
        var key = (nameOrUrl ?? "").Trim();
        // ":smile:" becomes "smile". A bare "::" is longer than nothing but not longer than 2, so
        // it is looked up as it stands rather than as an empty key.
        if (key.Length > 2 && key[0] == ':' && key[^1] == ':')
            key = key[1..^1];
        if (key.Length == 0 || _snapshot is not { } snap)
            return null;
        return snap.UrlByKey.TryGetValue(key, out var url) ? url : null;
    }

    /// <summary>Наборы с сервера, один запрос на всех ждущих; без ответа — копия с диска.</summary>
    public Task EnsureLoadedAsync()
    {
        lock (_gate)
        {
            if (_fromServer)
                return Task.CompletedTask;
            // A finished load that did not set _fromServer (empty answer or error) is started
            // again on the next call. A load still running is shared by every caller.
            if (_loading is null || _loading.IsCompleted)
                _loading = LoadFromServerAsync();
            return _loading;
        }
    }

    /// <summary>Наборы с диска, пока сервер их не дал: при старте и после пустого ответа.</summary>
    public async Task WarmFromAssetsAsync()
    {
        try
        {
            var sets = await BundledSmileSets.LoadAsync(_cache).ConfigureAwait(false);
            // The disk copy only fills an empty catalog and never replaces sets already published
            // from the server or an earlier warm-up.
            if (sets.Count > 0 && _snapshot is null)
                Publish(sets);
        }
        catch (Exception ex)
        {
            AppLog.Warn("smiles", "warm from disk", ex);
        }
    }

    private async Task LoadFromServerAsync()
    {
        try
        {
            var sets = await _api.GetSmileSetsAsync().ConfigureAwait(false);
            if (sets.Count > 0)
            {
                // Publish runs before _fromServer is set, so once EnsureLoadedAsync returns a
                // completed task, Sets is already filled. The disk copy is written only after
                // that.
                Publish(sets);
                lock (_gate)
                    _fromServer = true;
                await BundledSmileSets.StoreAsync(_cache, sets).ConfigureAwait(false);
                return;
            }
            AppLog.Warn("smiles", "server gave no smile sets");
            await WarmFromAssetsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("smiles", "load smile sets", ex);
        }
    }

    private void Publish(IReadOnlyList<SmileSetDto> sets)
    {
        // Keys are case-insensitive. TryAdd keeps the first item on a duplicate name, URL or
        // absolute URL, so earlier sets win.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in sets.SelectMany(s => s.Items ?? []))
        {
            if (string.IsNullOrWhiteSpace(item.Url))
                continue;
            var url = MenuDialogShell.AbsoluteMediaUrl(item.Url)!;
            if (!string.IsNullOrWhiteSpace(item.Name))
                map.TryAdd(item.Name.Trim(), url);
            map.TryAdd(item.Url.Trim(), url);
            map.TryAdd(url, url);
        }
        _snapshot = new Snapshot(sets, map);
    }
}
