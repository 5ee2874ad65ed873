using Ralvadex.Messenger.Core.Cache;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.Services;

/// <summary>
/// Наборы смайлов, сохранённые на диске (<see cref="JsonDiskCache"/>) с последнего ответа сервера:
/// из них смайлы показываются, пока сеть молчит. Прочитанное держится в памяти до <see cref="Invalidate"/>.
/// </summary>
public static class BundledSmileSets
{
    private const string CacheKey = "smile_sets";
    private static IReadOnlyList<SmileSetDto>? _sets;

    /// <summary>Забыть прочитанное: следующее чтение снова идёт на диск.</summary>
    public static void Invalidate() => _sets = null;

    internal static async Task<IReadOnlyList<SmileSetDto>> LoadAsync(JsonDiskCache cache) =>
        _sets ??= await cache.LoadAsync<List<SmileSetDto>>(CacheKey).ConfigureAwait(false) ?? [];

    internal static async Task StoreAsync(JsonDiskCache cache, IReadOnlyList<SmileSetDto> sets)
    {
        _sets = sets;
        await cache.SaveAsync(CacheKey, sets).ConfigureAwait(false);
    }
}
