namespace Ralvadex.Messenger.App.Services;

/// <summary>Шаблон окон: список контактов и отдельные окна чатов или одно окно.</summary>
public enum WindowLayoutMode
{
    Multi,
    Single,
}

/// <summary>Вид строки в списке: карточка или сообщение под именем.</summary>
public enum CardStyleKind
{
    Modern,
    MessageLine,
}

/// <summary>Форма аватара.</summary>
public enum AvatarStyleKind
{
    Round,
    RoundedSquare,
    EdgeFade,
}
