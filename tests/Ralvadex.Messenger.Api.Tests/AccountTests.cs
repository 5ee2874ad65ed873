namespace Ralvadex.Messenger.Api.Tests;

[Collection("stand-in")]
public sealed class AccountTests(StandInFixture standIn)
{
    [Fact]
    public async Task ContactIsAddedUpdatedAndDeleted()
    {
        var (api, _) = await standIn.Boris();

        await api.AddContactAsync(100001, alias: "Аня");
        var added = (await api.GetContactsAsync()).Single(c => c.ContactUin == 100001);
        Assert.Equal(("Аня", "Анна Образцова"), (added.Alias, added.DisplayName));

        await api.UpdateContactAsync(added.Id, "Анна", "Работа", note: "коллега");
        var updated = (await api.GetContactsAsync()).Single(c => c.Id == added.Id);
        Assert.Equal(("Анна", "Работа", "коллега"), (updated.Alias, updated.GroupName, updated.Note));

        await api.UpdateContactAsync(added.Id, null, null, clearGroup: true);
        Assert.Null((await api.GetContactsAsync()).Single(c => c.Id == added.Id).GroupName);

        await api.DeleteContactAsync(added.Id, keepHistory: false);
        Assert.DoesNotContain(await api.GetContactsAsync(), c => c.Id == added.Id);
    }

    [Fact]
    public async Task ProfileUpdateIsReadBack()
    {
        var (api, _) = await standIn.Boris();

        await api.UpdateProfileAsync(new Dictionary<string, object?> { ["city"] = "Казань", ["messenger_status_text"] = "на связи" });

        var profile = await api.GetProfileAsync();
        Assert.Equal(("Казань", "на связи"), (profile!.City, profile.MessengerStatusText));
        Assert.Equal("Казань", (await api.GetMeAsync())!.City);
    }

    [Fact]
    public async Task AnEarlierAvatarFromTheHistoryIsAppliedAndDeleted()
    {
        var (api, _) = await standIn.Boris();
        var file = Path.Combine(standIn.NewFolder(), "avatar.png");
        await File.WriteAllBytesAsync(file, [0x89, 0x50, 0x4E, 0x47]);
        await api.UploadProfileAvatarAsync(file);
        await api.UploadProfileAvatarAsync(file);

        var earlier = (await api.GetProfileAvatarHistoryAsync())[^1];
        await api.ApplyProfileAvatarHistoryAsync(earlier.Filename);
        Assert.Equal(earlier.AvatarUrl, (await api.GetProfileAsync())!.AvatarUrl);

        await api.DeleteProfileAvatarHistoryAsync(earlier.Filename);
        Assert.DoesNotContain(await api.GetProfileAvatarHistoryAsync(), h => h.Filename == earlier.Filename);
    }
}
