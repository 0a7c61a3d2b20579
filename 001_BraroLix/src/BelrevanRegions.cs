/*
 * The relay regions bundled with the app. Every host comes from BELREVAN_RELAY_HOST, so the app
 * can be pointed at a relay on this machine; without it the regions point at localhost.
 */
namespace BraroLix;

internal static class BelrevanRegions
{
    private static string Host => Environment.GetEnvironmentVariable("BELREVAN_RELAY_HOST") is { Length: > 0 } host
        ? host.ToLowerInvariant()
        : "localhost";

    internal static readonly IReadOnlyList<RelayRegion> BuiltIn =
    [
        new("EU", "Europe", Host, Host, Host, "/telemetry"),
        new("US", "North America", Host, Host, Host, "/telemetry"),
    ];
}
