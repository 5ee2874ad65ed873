using System.Globalization;

namespace Ralvadex.Messenger.Core;

/// <summary>
/// Устаревший ли снимок геолокации для UI.
/// </summary>
public static class FamilyLocationStale
{
    /// <summary>Старше 5 мин — снимок нужно освежить.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(5);

    public static bool NeedsForegroundRefresh(string? updatedAtIso, DateTimeOffset now)
    {
        // A missing or unparseable timestamp counts as stale.
        if (string.IsNullOrWhiteSpace(updatedAtIso))
            return true;
        if (!DateTimeOffset.TryParse(updatedAtIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at))
            return true;
        // Exactly 5 minutes is stale, e.g. 12:00 vs 12:05; a future timestamp gives a negative
        // span and is not stale.
        return now - at >= StaleAfter;
    }
}
