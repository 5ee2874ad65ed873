namespace Ralvadex.Messenger.Core.Chat;

/// <summary>
/// Поля ленты постов канала относительно оси левой колонки (как у <c>app-channel-post-row</c>).
/// У строки в канале добавляется padding ленты 16px слева и 4px справа;
/// карточка рисуется с бордером и тенью — собственного отступа не добавляем (тень не режем),
/// но поля не меньше 16px, чтобы карточка не сдвигалась влево.
/// </summary>
public static class ChannelPostInset
{
    /// <summary>Горизонтальный padding ленты (threadScroll) на сайте.</summary>
    public const double ListPadLeft = 16;
    public const double ListPadRight = 4;

    /// <summary>Минимальный отступ поста от края области сообщений (не сдвигает карточку влево).</summary>
    public const double Edge = 16;

    /// <summary>Доп. поля строки относительно ListView (область ListView уже после padding Grid).</summary>
    public static (double Left, double Right) RowMargin(double padLeft, double padRight)
    {
        // Tops each side up to Edge: padLeft 16 gives 0, padRight 4 gives 12. The clamp at 0 means
        // wider padding never produces a negative margin.
        var left = Math.Max(0, Edge - padLeft);
        var right = Math.Max(0, Edge - padRight);
        return (left, right);
    }
}
