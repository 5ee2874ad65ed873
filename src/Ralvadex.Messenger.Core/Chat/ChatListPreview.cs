namespace Ralvadex.Messenger.Core.Chat
{
    // превью в списке чатов: вид события (кружок, опрос, список) отделяется от текста —
    // чистый разбор строки превью
    public static class ChatListPreview
    {
        public static Parts Split(string? raw)
        {
            // Null gives no icon and empty text.
            var trimmed = (raw ?? "").Trim();

            // событие без текста — одной иконкой
            if (trimmed == "Кружок")
                return new Parts(Icon: "circle", Text: "");

            // Requiring the colon keeps a longer word that merely starts with Опрос as plain text.
            if (trimmed == "Опрос" || trimmed.StartsWith("Опрос:", StringComparison.Ordinal))
                return new Parts(Icon: "poll", Text: Rest(trimmed, "Опрос"));

            if (trimmed == "Список" || trimmed.StartsWith("Список:", StringComparison.Ordinal))
                return new Parts(Icon: "list", Text: Rest(trimmed, "Список"));

            return new Parts(Icon: null, Text: trimmed);
        }

        private static string Rest(string trimmed, string word)
        {
            if (trimmed == word) return "";
            // Example: "Опрос:: Best?" gives "Best?", since all leading colons are dropped.
            return trimmed[word.Length..].Trim().TrimStart(':').Trim();
        }

        public readonly record struct Parts(string? Icon, string Text);
    }
}
