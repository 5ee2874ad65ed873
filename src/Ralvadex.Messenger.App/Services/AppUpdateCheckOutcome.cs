namespace Ralvadex.Messenger.App.Services;

/// <summary>Итог проверки обновления.</summary>
public enum AppUpdateCheckOutcome
{
    UpToDate,
    Offer,
    Error,
}
