/*
 * Picks the background file for the current theme. In light mode the stored choice is returned as
 * is, with blank meaning the default. Dark mode maps each known light preset to its dark
 * counterpart, keeps dark_ names, and falls back to the night file.
 */
namespace Ralvadex.Messenger.Core.Chat;

/// <summary>
/// Ночной фон ленты.
/// </summary>
public static class DarkThemeBackground
{
    public const string NightFile = "mob_main_bg_night.png";
    public const string DefaultLight = "ralvadex_original.png";
    public const string MezenLight = "light_red_mezenskaya.png";

    public static string Resolve(string? stored, bool dark)
    {
        var raw = string.IsNullOrWhiteSpace(stored) ? DefaultLight : stored.Trim();
        if (!dark)
            return raw;

        // This preset has no dark counterpart and ends on the night file, which matches
        // PresetVisible hiding it in dark mode.
        if (raw == MezenLight)
            raw = DefaultLight;

        return raw switch
        {
            DefaultLight => NightFile,
            "light_green_khohloma.png" => "dark_khohloma.png",
            "light_blue_gzhel.png" => "dark_gzhel.png",
            "light_dark_zhostovskaya.png" => "dark_zhostovskaya.png",
            "light_gray_kid.png" => "dark_kid.png",
            "light_green_gorodets.png" => "dark_gorodets.png",
            "cars.png" => "dark_cars.png",
            "friday.png" => "dark_friday.png",
            "IT.png" => "dark_IT.png",
            _ when raw.StartsWith("dark_", StringComparison.Ordinal) => raw,
            _ => NightFile
        };
    }

    public static bool PresetVisible(string fileName, bool dark) =>
        !dark || fileName != MezenLight;
}
