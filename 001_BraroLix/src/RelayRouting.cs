/*
 * Builds each region's endpoint addresses from its hosts, pairs regions with an optional measured
 * latency, and chooses one relay from a snapshot. The choice falls through from the preferred id
 * to the current id to the lowest ready latency, and yields null when no relay is ready.
 */
namespace BraroLix;

internal sealed record RelayRegion(
    string Id,
    string Name,
    string IngestHost,
    string WatchHost,
    string TelemetryHost,
    string TelemetryPath)
{
    internal Uri CatalogUrl => new($"https://{WatchHost}/belrevan/v1/regions.json");
    internal Uri HealthUrl => new($"https://{WatchHost}/belrevan/v1/health");
    internal string TelemetryUrl => $"wss://{TelemetryHost}{TelemetryPath}";
    internal string TokenUrl => $"https://{TelemetryHost}{TelemetryPath}/token";
    internal string StatsUrl => $"https://{WatchHost}/telemetry/stats";
}

internal sealed record RelayHealth(RelayRegion Region, TimeSpan? Latency, bool Legacy)
{
    /// <summary>
    /// A relay counts as reachable only when a latency was recorded; Legacy has no bearing.
    /// </summary>
    internal bool Ready => Latency is not null;
}

internal sealed record RelaySnapshot(IReadOnlyList<RelayHealth> Relays, DateTimeOffset CheckedAt)
{
    internal RelayHealth? For(string id) =>
        Relays.FirstOrDefault(relay => relay.Region.Id == id);

    internal RelayHealth? Select(string preference, string? current = null)
    {
        var preferred = For(preference);
        if (preferred?.Ready == true)
        {
            return preferred;
        }

        var active = For(current!);
        if (active?.Ready == true)
        {
            return active;
        }

        // Equal latencies break by ordinal Id, so 40 ms "eu" beats 40 ms "us".
        return Relays.Where(relay => relay.Ready)
            .OrderBy(relay => relay.Latency)
            .ThenBy(relay => relay.Region.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    internal RelayHealth? KeepAvailableOrSelect(string current, string preference)
    {
        var active = For(current);
        // The current relay is checked before the preference here. Select then gets no current id
        // because that relay was already found unready.
        return active?.Ready == true ? active : Select(preference);
    }
}
