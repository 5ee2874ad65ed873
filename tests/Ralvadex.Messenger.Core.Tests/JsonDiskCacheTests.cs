/*
 * Checks the per-account JSON and media cache on disk. Keys map to files under a "u" plus
 * account-id folder, and a missing or broken file loads as null. Old root-level chat caches move
 * into the account folder, and media paths are found again after a save but not after the file is
 * deleted.
 */
using Ralvadex.Messenger.Core.Cache;

namespace Ralvadex.Messenger.Core.Tests;

public sealed class JsonDiskCacheTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root, which Dispose deletes with everything in it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("jsoncache").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private sealed record Row(string? Name, long Count);

    [Fact]
    public async Task Saved_value_loads_back_and_a_missing_or_broken_file_loads_as_default()
    {
        var cache = new JsonDiskCache(_root);
        var key = cache.ChatMessagesKey(5, 42);

        await cache.SaveAsync(key, new Row("чат", 3));

        // Account 5 and chat 42 give the key that maps to u5/chat_cache_42.json under the root.
        Assert.True(File.Exists(Path.Combine(_root, "u5", "chat_cache_42.json")));
        Assert.Equal(new Row("чат", 3), await cache.LoadAsync<Row>(key));
        Assert.Null(cache.LoadSync<Row>("u5/none"));
        File.WriteAllText(Path.Combine(_root, "u5", "broken.json"), "{not json");
        Assert.Null(await cache.LoadAsync<Row>("u5/broken"));
        // A backslash separator in the key resolves to the same broken file, which still loads as
        // null.
        Assert.Null(cache.LoadSync<Row>("u5\\broken"));

        cache.Delete(key);
        Assert.False(cache.Exists(key));
    }

    [Fact]
    public void Legacy_chat_caches_move_into_the_account_folder_without_overwriting()
    {
        File.WriteAllText(Path.Combine(_root, "chat_cache_7.json"), "legacy");
        File.WriteAllText(Path.Combine(_root, "chat_cache_8.json"), "legacy");
        File.WriteAllText(Path.Combine(_root, "chat_cache_9_u2.json"), "other account");
        var cache = new JsonDiskCache(_root);
        // A file already in the account folder must survive the migration, so a legacy file never
        // overwrites it.
        File.WriteAllText(Path.Combine(cache.AccountDir(5), "chat_cache_8.json"), "current");

        cache.MigrateLegacy(5);

        Assert.Equal("legacy", File.ReadAllText(Path.Combine(_root, "u5", "chat_cache_7.json")));
        Assert.Equal("current", File.ReadAllText(Path.Combine(_root, "u5", "chat_cache_8.json")));
        // A root file with an account suffix such as _u2 belongs to another account and stays
        // where it is.
        Assert.True(File.Exists(Path.Combine(_root, "chat_cache_9_u2.json")));
        Assert.False(File.Exists(Path.Combine(_root, "chat_cache_7.json")));
    }

    [Fact]
    public async Task Media_path_is_found_after_save_and_forgotten_after_its_file_goes()
    {
        var cache = new JsonDiskCache(_root);
        Assert.Null(cache.FindMediaPath(5, 9));

        await cache.SaveMediaAsync(5, 9, new MemoryStream([1, 2, 3]), ".png");
        var path = cache.FindMediaPath(5, 9);
        Assert.Equal(Path.Combine(cache.MediaDir(5), "media_9.png"), path);
        // A fresh cache instance on the same root finds the path too, so the lookup does not
        // depend on state kept in one object.
        Assert.Equal(path, new JsonDiskCache(_root).FindMediaPath(5, 9));

        File.Delete(path!);
        // Once the file is gone the lookup returns null, even though this instance saved it.
        Assert.Null(cache.FindMediaPath(5, 9));

        cache.ClearAccount(5);
        Assert.False(Directory.Exists(Path.Combine(_root, "u5")));
    }
}
