namespace Ralvadex.Messenger.Core.Cache;

/// <summary>Локальные водяные знаки прочтения (classic ChatReadWatermarkArchive).</summary>
public sealed class ChatReadWatermarks
{
    /// <summary>
    /// Default comparer, so chat ids match case-sensitively, unlike MemorySlotCache keys.
    /// </summary>
    public Dictionary<string, long> ByChatId { get; set; } = new();
}
