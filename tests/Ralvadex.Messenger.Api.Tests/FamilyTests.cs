using Ralvadex.Messenger.Api.Contracts;

namespace Ralvadex.Messenger.Api.Tests;

/// <summary>Behind the Family section's gate: Анна is put on the family tariff in-process, as no route can.</summary>
[Collection("stand-in")]
public sealed class FamilyTests(StandInFixture standIn)
{
    private async Task<(BffClient Anna, BffClient Child, long ChildUin)> AnnaAndANewChild()
    {
        standIn.StandInAccount(100001).Tariff = "family";
        var (anna, _) = await standIn.SignedIn();
        var (child, _, childUin) = await standIn.NewDependent(anna, "ребёнок1");
        return (anna, child, childUin);
    }

    [Fact]
    public async Task AChildsSharedLocationIsSeenByItsGuardian_AndNotOutsideTheFamily()
    {
        var (anna, child, childUin) = await AnnaAndANewChild();
        var (boris, _) = await standIn.Boris();
        Assert.Contains(await child.GetContactsAsync(), c => c.ContactUin == 100001 && c.GroupName == "Семья");

        // As FamilyMapWindow shares: to «Семья», and to the members its settings let see it.
        var members = (await child.GetFamilyLocationSettingsAsync()).Members;
        await child.PutMyLocationShareAsync(new PutLocationShareBody
        {
            Latitude = 55.75,
            Longitude = 37.62,
            VisibleGroups = ["Семья"],
            VisibleUins = members.Where(m => m.CanSeeMyLocation).Select(m => m.Uin).ToList(),
            ExpiresInSeconds = 900,
        });

        var seen = Assert.Single(await anna.GetVisibleLocationsAsync(), l => l.Uin == childUin);
        Assert.Equal((55.75, 37.62), (seen.Latitude, seen.Longitude));
        Assert.DoesNotContain(await boris.GetVisibleLocationsAsync(), l => l.Uin == childUin);
    }

    [Fact]
    public async Task APromotionWithAWrongCodeFails()
    {
        var (anna, _, childUin) = await AnnaAndANewChild();

        await Assert.ThrowsAsync<HttpRequestException>(() => anna.PromoteDependentToIndependentAsync(childUin, "79990000077", "0000", true, true));
    }

    [Fact]
    public async Task AnEventIsSeenInItsMonthByTheMemberItIsSharedWith_WhoCannotEditIt()
    {
        var (anna, child, childUin) = await AnnaAndANewChild();

        var created = await anna.CreateFamilyCalendarEventAsync(new PutFamilyCalendarEventBody { Title = "Врач", EventDate = "2026-05-01", VisibleUins = [childUin] });

        var seen = Assert.Single(await child.GetFamilyCalendarEventsAsync("2026-05-01", "2026-05-31"));
        Assert.Equal((created!.Id, "Врач", false), (seen.Id, seen.Title, seen.CanEdit));
        Assert.Empty(await child.GetFamilyCalendarEventsAsync("2026-06-01", "2026-06-30"));
    }

    [Fact]
    public async Task AnAcceptedInvitationMakesBothFamily_AndShowsTheFamilySectionToTheInvitee()
    {
        standIn.StandInAccount(100001).Tariff = "family";
        var (anna, _) = await standIn.SignedIn();
        var (boris, _) = await standIn.Boris();
        await anna.InviteContactToFamilyAsync((await anna.GetContactsAsync()).Single(c => c.ContactUin == StandInFixture.BorisUin).Id);
        Assert.NotEqual(true, (await boris.GetMeAsync())!.Family!.SectionVisible);

        var invitation = Assert.Single((await boris.GetFamilyInvitationsAsync()).Incoming);
        Assert.Equal(100001, invitation.InviterUin);
        await boris.AcceptFamilyInvitationAsync(invitation.Id);

        Assert.Contains(await anna.GetContactsAsync(), c => c.ContactUin == StandInFixture.BorisUin && c.GroupName == "Семья");
        Assert.Contains(await boris.GetContactsAsync(), c => c.ContactUin == 100001 && c.GroupName == "Семья");
        var me = (await boris.GetMeAsync())!;
        Assert.Equal((true, true), (me.Family!.SectionVisible, me.Family.Inherited));
        Assert.Equal("family", me.AccessTariffKey);
    }
}
