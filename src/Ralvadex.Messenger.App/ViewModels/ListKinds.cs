namespace Ralvadex.Messenger.App.ViewModels;

/// <summary>Раздел списка главного меню.</summary>
public enum ListSectionKind
{
    /// <summary>
    /// Declaration order sets the underlying values 0 to 5, so reordering changes them.
    /// </summary>
    Family,
    Feed,
    Contacts,
    Groups,
    Channels,
    Favorites,
}

/// <summary>Действие плитки списка; <see cref="None"/> — обычная строка.</summary>
public enum ListActionKind
{
    None,
    OpenMap,
    OpenCalendar,
}
