/*
 * Holds the application's constant folder, autostart and display names, and resolves the per-user
 * local data root. VersionLabel builds a version label and appends the text of a RELEASED file
 * next to the executable when that file has any. LocalRoot is recomputed on every read: it moves
 * the legacy folder into place if only the legacy one exists, then makes sure the current folder
 * exists. Combine builds paths under LocalRoot, so each call repeats that check.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Ralvadex.Messenger.Core;

/// <summary>Папки/ключи приложения Dranelor.</summary>
public static class AppIdentity
{
    public const string AppFolderName = "quqoodesktop";
    public const string LegacyAppFolderName = "ralvadex-messenger";
    public const string AppUserModelIdMain = "Dranelor.Desktop";
    public const string AutostartValueName = "DranelorDesktop";
    public const string LegacyAutostartValueName = "RalvadexMessenger";
    public const string ProductDisplayName = "Dranelor";
    public const string TrayTooltip = "Dranelor messenger";

    /// <summary>Строка о версии для UI / чата (из RELEASED).</summary>
    public static string VersionLabel(string version)
    {
        // A null or blank version falls back to "1.0", and any other value is trimmed, so " 2.3 "
        // becomes "2.3".
        var v = string.IsNullOrWhiteSpace(version) ? "1.0" : version.Trim();
        // Null means there is no usable release text, which gives just "Версия: 2.3"; otherwise
        // the file text follows "от".
        var released = ReadReleased();
        return string.IsNullOrWhiteSpace(released)
            ? $"Версия: {v}"
            : $"Версия: {v} от {released}";
    }

    /// <summary>Файл RELEASED рядом с exe.</summary>
    private static string? ReadReleased()
    {
        // Any I/O error is treated as having no release text, so building the label never fails
        // because of this file.
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "RELEASED");
            if (!File.Exists(path))
                return null;
            var text = File.ReadAllText(path).Trim();
            return text.Length == 0 ? null : text;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>%LOCALAPPDATA%\quqoodesktop; однократная миграция с ralvadex-messenger.</summary>
    public static string LocalRoot
    {
        get
        {
            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var current = Path.Combine(baseDir, AppFolderName);
            var legacy = Path.Combine(baseDir, LegacyAppFolderName);
            // The migration runs only when the current folder is missing; if both folders exist,
            // the legacy one is left as it is.
            if (!Directory.Exists(current) && Directory.Exists(legacy))
            {
                try
                {
                    Directory.Move(legacy, current);
                }
                catch
                {
                    /* клиент создаст пустые папки; данные останутся в legacy */
                }
            }
            // This does nothing when the folder already exists, so reading the property again is
            // harmless, though each read touches the file system.
            Directory.CreateDirectory(current);
            return current;
        }
    }

    /// <summary>
    /// LocalRoot becomes the first segment, so Combine("a", "b") gives the root followed by a\b.
    /// </summary>
    public static string Combine(params string[] parts) =>
        Path.Combine(new[] { LocalRoot }.Concat(parts).ToArray());
}
