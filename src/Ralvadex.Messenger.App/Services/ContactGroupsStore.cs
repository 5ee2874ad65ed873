/*
 * Keeps the user's list of known contact groups and a notification mode for each group name,
 * stored as indented JSON in one file under the app's data folder. One shared instance is loaded
 * when the type is first used, and every change that alters the data writes the whole object back
 * to disk at once. Group names are trimmed and compared without regard to case. The mode "normal"
 * is the default and is returned for any name that has no entry. Server values are merged in
 * through MergeServerOverrides, and keys for single targets are skipped there.
 */
using System.IO;
using System.Text.Json;
namespace Ralvadex.Messenger.App.Services;
public sealed class ContactGroupsStore
{
    private static string PathFile => Ralvadex.Messenger.Core.AppIdentity.Combine("contact-groups.json");
    public HashSet<string> KnownGroups { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> NotifyModes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Loaded once, so the file is read only when the type is first used in the process.
    /// </summary>
    public static ContactGroupsStore Instance { get; } = Load();
    public static ContactGroupsStore Load()
    {
        try
        {
            if (File.Exists(PathFile))
            {
                // Any read or parse error falls through to an empty store, so a damaged file never
                // stops startup.
                var loaded = JsonSerializer.Deserialize<ContactGroupsStore>(File.ReadAllText(PathFile));
                if (loaded is not null)
                {
                    // The collections are rebuilt so that lookups ignore case again and a null in
                    // the JSON becomes an empty collection.
                    loaded.KnownGroups = new HashSet<string>(loaded.KnownGroups ?? new HashSet<string>(), StringComparer.OrdinalIgnoreCase);
                    loaded.NotifyModes = new Dictionary<string, string>(loaded.NotifyModes ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
                    return loaded;
                }
            }
        }
        catch { }
        return new ContactGroupsStore();
    }
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathFile)!);
            // Errors are swallowed, so a failed write leaves the memory state newer than the file.
            File.WriteAllText(PathFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
    public void AddKnown(string name)
    {
        var n = name.Trim();
        // Blank names and the reserved name in the literal are never recorded, and a name already
        // known causes no write.
        if (n.Length == 0 || n.Equals("Семья", StringComparison.OrdinalIgnoreCase)) return;
        if (KnownGroups.Add(n)) Save();
    }
    public void RemoveKnown(string name)
    {
        var n = name.Trim();
        if (n.Length == 0) return;
        // The non-short-circuit | makes sure both removals run, so the mode entry is dropped even
        // when the group was not in KnownGroups.
        if (KnownGroups.Remove(n) | NotifyModes.Remove(n)) Save();
    }
    public void RenameKnown(string oldName, string newName)
    {
        var o = oldName.Trim();
        var n = newName.Trim();
        if (o.Length == 0 || n.Length == 0 || o.Equals(n, StringComparison.OrdinalIgnoreCase)) return;
        var removedKnown = KnownGroups.Remove(o);
        if (removedKnown) KnownGroups.Add(n);
        // The mode moves with the name. For example, old "Work" set to silent becomes new "Team"
        // set to silent.
        if (NotifyModes.Remove(o, out var mode)) NotifyModes[n] = mode;
        // The store saves if the group was known. Otherwise it saves if the new name now has a
        // mode, which covers a mode that was just moved.
        if (removedKnown) Save();
        else if (NotifyModes.ContainsKey(n)) Save();
    }
    public string GetNotifyMode(string groupName)
    {
        var key = groupName.Trim();
        if (key.Length == 0) return "normal";
        // A missing, blank or whitespace-only mode all read as "normal".
        return NotifyModes.TryGetValue(key, out var mode) && !string.IsNullOrWhiteSpace(mode) ? mode : "normal";
    }
    public void SetNotifyMode(string groupName, string mode)
    {
        var key = groupName.Trim();
        if (key.Length == 0) return;
        // "normal" is stored as no entry at all, so setting it only removes a key and saves only
        // if there was one.
        if (mode == "normal") { if (NotifyModes.Remove(key)) Save(); return; }
        NotifyModes[key] = mode;
        Save();
    }
    /// <summary>
    /// Server values win for group keys. Local keys the server does not send are kept. A server
    /// "normal" is stored as an explicit entry.
    /// </summary>
    public void MergeServerOverrides(IReadOnlyDictionary<string, string> server)
    {
        var changed = false;
        foreach (var (key, raw) in server)
        {
            // Keys starting with "@uin:" or "@chat:" belong to single targets and are left out of
            // this group store.
            if (string.IsNullOrWhiteSpace(key) || IsPerTargetKey(key)) continue;
            var mode = NormalizeMode(raw);
            if (!NotifyModes.TryGetValue(key, out var cur) || !string.Equals(cur, mode, StringComparison.OrdinalIgnoreCase))
            {
                NotifyModes[key] = mode;
                changed = true;
            }
        }
        if (changed) Save();
    }
    /// <summary>
    /// The modes cycle normal → silent → off → normal. Any unknown value restarts at "normal".
    /// </summary>
    public static string Cycle(string mode) => mode switch
    {
        "normal" => "silent",
        "silent" => "off",
        _ => "normal"
    };
    /// <summary>
    /// Case and surrounding spaces are ignored, so " Silent " becomes "silent". Null or any other
    /// text becomes "normal".
    /// </summary>
    public static string NormalizeMode(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "off" => "off",
        "silent" => "silent",
        _ => "normal"
    };
    public static bool IsPerTargetKey(string key) =>
        key.StartsWith("@uin:", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("@chat:", StringComparison.OrdinalIgnoreCase);
}
