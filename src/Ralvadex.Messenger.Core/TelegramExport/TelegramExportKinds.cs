namespace Ralvadex.Messenger.Core.TelegramExport;

/// <summary>Тип медиа в экспорте.</summary>
public enum TelegramMediaKind
{
    Image,
    Video,
}

/// <summary>Почему файл не вошёл в выгрузку.</summary>
public enum TelegramSkipReason
{
    Service,
    Poll,
    File,
    Voice,
    Sticker,
    RoundVideo,
    MissingFile,
    /// <summary>
    /// Larger than TelegramExportParser.MaxMediaBytes (100 MiB).
    /// </summary>
    TooLarge,
    Empty,
    Other,
    NotChannelPost,
    UnsupportedFormat,
}
