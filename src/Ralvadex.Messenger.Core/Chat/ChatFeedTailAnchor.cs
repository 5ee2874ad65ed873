namespace Ralvadex.Messenger.Core.Chat
{
    // закрепление списка сообщений у низа — чистая логика (unit-тесты без браузера):
    // прокручиваем к низу только при появлении новых сообщений (длина выросла) и
    // только если пользователь сейчас у низа. А при подгрузке сообщений вверх
    // (старые добавляются в начало, хвост не меняется) — не двигаем
    public static class ChatFeedTailAnchor
    {
        /// Прокручивать ли к низу: подпись «хвоста» сравнивается с прошлым кадром,
        /// а если пользователь ушёл от низа (pinnedToTail == false), не двигаем
        public static bool ShouldStick(TailSig? prev, TailSig current, bool pinnedToTail)
        {
            // An empty feed or a missing last key never scrolls, and such a frame later counts as
            // no previous frame.
            if (current.Count <= 0 || string.IsNullOrEmpty(current.Key))
                return false;

            // первый кадр с сообщениями всегда кладём у низа (сам вход в чат),
            // а дальше двигаем только при новых сообщениях
            var first = prev is not { Count: > 0, Key.Length: > 0 };
            // On the first frame the pinned flag is ignored.
            if (!first && !pinnedToTail)
                return false;

            // двигаем, только если длина выросла и сменился последний элемент; при подгрузке
            // старых сообщений вверх длина растёт, а хвост прежний
            if (!first && (current.Count <= prev!.Value.Count || current.Key == prev.Value.Key))
                return false;

            // Example: (50,"a") to (51,"b") while pinned sticks; (50,"a") to (150,"a") after
            // loading older does not.
            return true;
        }

        /// подпись ленты: число сообщений и ключ последнего из них
        public readonly record struct TailSig(int Count, string Key);

        /// прокрутка у самого низа (с допуском nearPx)
        public static bool AlreadyAtTail(double offset, double scrollableHeight, double nearPx)
            => scrollableHeight <= 1.0 || offset >= scrollableHeight - nearPx;
    }
}
