/*
 * Holds the app-wide notification modes (global, contacts, groups, channels) and a sound choice,
 * stored as indented JSON. It is loaded once into a shared instance and written back in full by
 * Save. The static helpers cycle a mode and build the matching menu label.
 */
using System.IO;
using System.Text.Json;
namespace Ralvadex.Messenger.App.Services;
public sealed class NotificationSettings
{
    private static string PathFile => Ralvadex.Messenger.Core.AppIdentity.Combine("notification-settings.json");
    public string GlobalMode { get; set; } = "normal";
    public string ContactsMode { get; set; } = "normal";
    public string GroupsMode { get; set; } = "normal";
    public string ChannelsMode { get; set; } = "normal";
    public string SoundChoice { get; set; } = "system";
    public static NotificationSettings Instance { get; } = Load();
    public static NotificationSettings Load()
    {
        try
        {
            if (File.Exists(PathFile))
                return JsonSerializer.Deserialize<NotificationSettings>(File.ReadAllText(PathFile)) ?? new();
        }
        catch { }
        return new();
    }
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathFile)!);
            File.WriteAllText(PathFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
    /// <summary>
    /// The modes cycle normal → silent → off → normal. Any unknown value gives "normal".
    /// </summary>
    public static string Cycle(string mode) => mode switch
    {
        "normal" => "silent",
        "silent" => "off",
        _ => "normal"
    };
    /// <summary>
    /// Any mode other than "silent" or "off" gets the enabled wording, and kind is placed into the
    /// text.
    /// </summary>
    public static string Label(string kind, string mode) => mode switch
    {
        "silent" => $"Уведомления {kind}: без звука",
        "off" => $"Уведомления {kind}: выкл.",
        _ => $"Уведомления {kind}: вкл."
    };
    public static string GlobalLabel(string mode) => mode switch
    {
        "silent" => "Уведомления без звука",
        "off" => "Уведомления выключены",
        _ => "Уведомления включены"
    };
}
