/*
 * Asks Windows for location permission and one position fix. It returns the latitude and
 * longitude, or null when access is denied or the request fails.
 */
using Windows.Devices.Geolocation;

namespace Ralvadex.Messenger.App.Services;

/// <summary>WinRT-геолокация.</summary>
public static class WindowsLocation
{
    public static async Task<(double lat, double lon)?> TryGetAsync()
    {
        try
        {
            var status = await Geolocator.RequestAccessAsync();
            if (status != GeolocationAccessStatus.Allowed)
                return null;

            var locator = new Geolocator { DesiredAccuracy = PositionAccuracy.Default };
            // A cached fix up to two minutes old is accepted, and the request waits at most
            // fifteen seconds.
            var pos = await locator.GetGeopositionAsync(
                maximumAge: TimeSpan.FromMinutes(2),
                timeout: TimeSpan.FromSeconds(15));
            var p = pos.Coordinate.Point.Position;
            return (p.Latitude, p.Longitude);
        }
        catch
        {
            // Any exception, such as a timeout, becomes null, so callers handle only the null
            // result.
            return null;
        }
    }
}
