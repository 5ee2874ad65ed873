/*
 * Checks that ChatReadWatermarks in the legacy root file are moved by JsonDiskCache.MigrateLegacy
 * under account 3's key. The map keys are chat ids as strings and the values are longs. After
 * migration the map is loaded asynchronously, extended, saved, and read back synchronously.
 */
using Ralvadex.Messenger.Core.Cache;

namespace Ralvadex.Messenger.Core.Tests;

public sealed class ChatReadWatermarksTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("watermarks").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Legacy_watermarks_move_to_the_account_and_update_in_place()
    {
        File.WriteAllText(Path.Combine(_root, "chat_read_watermarks.json"), """{"byChatId":{"5":42}}""");
        var cache = new JsonDiskCache(_root);
        // MigrateLegacy runs before the first load, so account 3's key already holds the legacy
        // entry "5" → 42.
        cache.MigrateLegacy(3);

        var state = await cache.LoadAsync<ChatReadWatermarks>(cache.ReadWatermarksKey(3));
        Assert.Equal(42, state!.ByChatId["5"]);

        state.ByChatId["6"] = 7;
        await cache.SaveAsync(cache.ReadWatermarksKey(3), state);
        // The synchronous read after the save must see the new entry alongside the migrated one.
        var reloaded = cache.LoadSync<ChatReadWatermarks>(cache.ReadWatermarksKey(3));
        Assert.Equal(new Dictionary<string, long> { ["5"] = 42, ["6"] = 7 }, reloaded!.ByChatId);
    }
}
