/*
 * Checks the tariff key that decides access: an effective tariff wins over the stored one, a
 * tariff marked inactive falls back to free, and the value is trimmed and lower-cased.
 */
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Core.Tests;

public class UserAccessTariffTests
{
    // The family section's gate: "free" and "individual" must take the family subscription first.
    [Theory]
    [InlineData("free", "family", null, "family")]
    [InlineData("family", null, false, "free")]
    [InlineData(" Individual ", null, true, "individual")]
    [InlineData("family", "individual", null, "individual")]
    public void Access_key_takes_the_effective_tariff_and_drops_a_lapsed_one(string? tariff, string? effective, bool? active, string expected) =>
        Assert.Equal(expected, new UserDto { Tariff = tariff, TariffEffective = effective, TariffActive = active }.AccessTariffKey);
}
