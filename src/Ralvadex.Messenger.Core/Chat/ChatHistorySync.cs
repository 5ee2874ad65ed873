namespace Ralvadex.Messenger.Core.Chat
{
    // постраничная загрузка истории: есть ли ещё более старые страницы
    public static class ChatHistorySync
    {
        /// сообщений за один запрос / за страницу истории
        public const int PageSize = 100;

        /// есть ли ещё более старые сообщения после страницы: если известен номер
        /// последней страницы — по нему; иначе по неполной странице
        public static bool HasNextPage(int page, int? lastPage, int fetchedCount, int pageSize)
        {
            if (page < 1 || fetchedCount <= 0) return false;
            // A known last page wins: page 3 of 5 has more even if short.
            if (lastPage is > 0) return page < lastPage.Value;
            // Otherwise only a full page implies more.
            return fetchedCount >= pageSize;
        }
    }
}
