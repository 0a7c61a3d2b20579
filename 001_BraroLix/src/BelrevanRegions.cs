/*
 * The relay regions bundled with the app. Their hosts come from BELREVAN_RELAY_HOST (Europe) and
 * BELREVAN_RELAY_HOST_US, so the app can be pointed at relays on this machine; unset, they are
 * localhost.
 */
namespace BraroLix;

internal static class BelrevanRegions
{
    internal static readonly IReadOnlyList<RelayRegion> BuiltIn =
    [
        Region("EU", "Europe", "BELREVAN_RELAY_HOST"),
        Region("US", "North America", "BELREVAN_RELAY_HOST_US"),
    ];

    private static RelayRegion Region(string id, string name, string hostVariable)
    {
        var host = Environment.GetEnvironmentVariable(hostVariable) is { Length: > 0 } value ? value.ToLowerInvariant() : "localhost";
        return new RelayRegion(id, name, host, host, host, "/telemetry");
    }
}
