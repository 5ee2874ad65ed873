/*
 * Remembers the reactions the user picked most recently, newest first, and uses them to fill a
 * fixed strip of quick-reaction slots. The list lives in a shared instance, is guarded by a lock
 * and is saved to a JSON file after each change. When there are not enough recent reactions to
 * fill the strip, the remaining slots take items from the given smile sets in order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Ralvadex.Messenger.Core.Models;
namespace Ralvadex.Messenger.App.Services;
public sealed class RecentMessageReactionsStore
{
    public const int QuickReactionStripSlots = 11;
    public static RecentMessageReactionsStore Shared { get; } = new();
    private readonly string _path;
    private readonly object _gate = new();
    private List<string> _names = new();
    private RecentMessageReactionsStore()
    {
        _path = Ralvadex.Messenger.Core.AppIdentity.Combine("recent_reactions.json");
        Load();
    }
    /// <summary>
    /// Names are trimmed and compared without case. A repeat moves to the front instead of being
    /// duplicated, and the list keeps at most 50.
    /// </summary>
    public void Record(string smileName)
    {
        var n = smileName.Trim();
        if (n.Length == 0) return;
        lock (_gate)
        {
            _names.RemoveAll(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
            _names.Insert(0, n);
            while (_names.Count > 50) _names.RemoveAt(_names.Count - 1);
            SaveUnlocked();
        }
    }
    /// <summary>
    /// For example, with recent ["b","a"] and one set holding a, b, c, the result is b, a, c. The
    /// result never has more than QuickReactionStripSlots items or two items with the same name.
    /// </summary>
    public IReadOnlyList<SmileItemDto> PickQuickItems(IReadOnlyList<SmileSetDto> smileSets)
    {
        var flat = smileSets.SelectMany(s => s.Items ?? Enumerable.Empty<SmileItemDto>()).ToList();
        if (flat.Count == 0)
            return Array.Empty<SmileItemDto>();
        var byName = new Dictionary<string, SmileItemDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in flat)
        {
            if (!string.IsNullOrWhiteSpace(it.Name))
                byName.TryAdd(it.Name, it);
        }
        List<string> recent;
        lock (_gate) recent = _names.ToList();
        var ordered = new List<SmileItemDto>(QuickReactionStripSlots);
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in recent)
        {
            if (ordered.Count >= QuickReactionStripSlots) break;
            // Recent names that are not in the current sets are skipped.
            if (byName.TryGetValue(name, out var it) && usedNames.Add(it.Name))
                ordered.Add(it);
        }
        // Any free slots are filled from the sets in their order, skipping blank names and names
        // already used.
        if (ordered.Count < QuickReactionStripSlots)
        {
            foreach (var set in smileSets)
            {
                foreach (var it in set.Items ?? Enumerable.Empty<SmileItemDto>())
                {
                    if (ordered.Count >= QuickReactionStripSlots) break;
                    if (string.IsNullOrWhiteSpace(it.Name) || !usedNames.Add(it.Name)) continue;
                    ordered.Add(it);
                }
                if (ordered.Count >= QuickReactionStripSlots) break;
            }
        }
        return ordered;
    }
    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var loaded = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_path));
            // An empty or null list keeps the default. Blank names are dropped and the rest are
            // trimmed.
            if (loaded is not null && loaded.Count > 0)
                _names = loaded.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
        }
        catch { }
    }
    /// <summary>
    /// Callers hold _gate. Write errors are ignored.
    /// </summary>
    private void SaveUnlocked()
    {
        try { File.WriteAllText(_path, JsonSerializer.Serialize(_names)); } catch { }
    }
}
