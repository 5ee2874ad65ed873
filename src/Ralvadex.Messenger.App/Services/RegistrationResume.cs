/*
 * Persists an unfinished registration step and its uin to a small JSON file so the flow can resume
 * after a restart. Step and Blocks accept only the two step constants; any other value, a missing
 * file or unreadable JSON counts as no step. Read swallows every error and returns an empty
 * record. Write does not catch, so IO errors surface to the caller of Set, and Clear deletes the
 * file on a best-effort basis.
 */
using System.IO;
using System.Text.Json;
using Ralvadex.Messenger.Core;

namespace Ralvadex.Messenger.App.Services;

/// <summary>
/// Запоминает шаг регистрации (пароль / имя), пока пользователь не завершит анкету.
/// </summary>
public static class RegistrationResume
{
    public const string Password = "password";
    public const string Name = "name";

    private static string PathFile => AppIdentity.Combine("registration-resume.json");

    public static bool Blocks
    {
        get
        {
            var s = Step();
            return s is Password or Name;
        }
    }

    public static string? Step()
    {
        var s = Read().Step;
        // Unknown step strings read back as null rather than being passed on to callers.
        return s is Password or Name ? s : null;
    }

    /// <summary>
    /// Returns an empty string, not null, when no uin was saved or the file can't be read.
    /// </summary>
    public static string Uin() => Read().Uin ?? "";

    /// <summary>
    /// Overwrites the whole file. Saving a null step leaves a file on disk that nonetheless reads
    /// back as no step.
    /// </summary>
    public static void Set(string? step, string uin) =>
        Write(new FileDto { Step = step, Uin = uin });

    public static void Clear()
    {
        try
        {
            if (File.Exists(PathFile))
                File.Delete(PathFile);
        }
        catch
        {
            // best-effort
        }
    }

    private static FileDto Read()
    {
        try
        {
            if (!File.Exists(PathFile)) return new FileDto();
            return JsonSerializer.Deserialize<FileDto>(File.ReadAllText(PathFile)) ?? new FileDto();
        }
        catch
        {
            return new FileDto();
        }
    }

    private static void Write(FileDto dto)
    {
        var dir = Path.GetDirectoryName(PathFile);
        // The directory is created first because WriteAllText does not create missing folders.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllText(PathFile, JsonSerializer.Serialize(dto));
    }

    private sealed class FileDto
    {
        public string? Step { get; set; }
        public string? Uin { get; set; }
    }
}
