/*
 * Persists a per-install identifier, and whether the launch ping for it was acknowledged, in a
 * JSON file inside the given directory. The constructor creates the directory and loads the file.
 * When the file is missing, unreadable or holds a blank id, it generates a new GUID, marks it
 * unacknowledged and saves it. ShouldSend stays true until MarkAcked sets the flag and rewrites
 * the file, after which the same id is kept with Acked true.
 */
using System.IO;
using System.Text.Json;

namespace Ralvadex.Messenger.Core;

/// <summary>Локальное состояние пинга о запуске (launch_ping.json).</summary>
public sealed class AppLaunchPingStore
{
    private const string FileName = "launch_ping.json";

    private readonly string _path;

    public string InstallId { get; private set; } = "";

    public bool Acked { get; private set; }

    /// <summary>Нужно отправить пинг при запуске.</summary>
    public bool ShouldSend => !Acked && !string.IsNullOrWhiteSpace(InstallId);

    public AppLaunchPingStore(string directory)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, FileName);
        // Loading happens during construction, so InstallId is never empty once the object exists.
        LoadOrCreate();
    }

    /// <summary>Пинг подтверждён — больше не слать.</summary>
    public void MarkAcked()
    {
        Acked = true;
        // The file is rewritten at once, and write errors are not caught here.
        Save();
    }

    private void LoadOrCreate()
    {
        if (File.Exists(_path))
        {
            try
            {
                var json = File.ReadAllText(_path);
                var file = JsonSerializer.Deserialize<AppLaunchPingFile>(json);
                // The id is trimmed, so a whitespace-only id counts as missing and leads to a new
                // one.
                var id = file?.InstallId?.Trim() ?? "";
                if (id.Length > 0)
                {
                    InstallId = id;
                    // The stored flag is kept only together with a valid id; a file with a blank
                    // id is reset to a new id and false.
                    Acked = file?.Acked ?? false;
                    return;
                }
            }
            catch
            {
                /* пересоздадим ниже */
            }
        }

        // The new id is saved immediately so that later launches reuse it instead of generating
        // another.
        InstallId = Guid.NewGuid().ToString();
        Acked = false;
        Save();
    }

    private void Save()
    {
        var file = new AppLaunchPingFile { InstallId = InstallId, Acked = Acked };
        var json = JsonSerializer.Serialize(file);
        File.WriteAllText(_path, json);
    }

    /// <summary>
    /// Defines the file's shape; its property names match the default serializer settings used both
    /// to read and to write it.
    /// </summary>
    private sealed class AppLaunchPingFile
    {
        public string InstallId { get; set; } = "";

        public bool Acked { get; set; }
    }
}
