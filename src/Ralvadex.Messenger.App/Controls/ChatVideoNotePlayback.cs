namespace Ralvadex.Messenger.App.Controls;

/// <summary>
/// Кружок «Видеосообщения»: ровно одно активное окно за раз — запуск второго
/// гасит первое.
/// </summary>
internal static class ChatVideoNotePlayback
{
    public static long? ActiveKey { get; private set; }

    public static event Action? Changed;

    public static void Activate(long key)
    {
        // Re-activating the current key does nothing and raises no Changed event.
        if (ActiveKey == key) return;
        ActiveKey = key;
        Changed?.Invoke();
    }

    public static void Stop(long key)
    {
        // Clears only when the key matches, and raises no Changed event.
        if (ActiveKey != key) return;
        ActiveKey = null;
    }

    public static void StopAll()
    {
        ActiveKey = null;
        Changed?.Invoke();
    }
}
