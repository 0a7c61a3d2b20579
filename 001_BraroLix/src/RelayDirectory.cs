/*
 * Keeps the list of relay regions that can be chosen, starting from the bundled set or a catalog
 * cached on disk. Each RefreshAsync call first runs discovery if it is due, then probes every
 * current region in parallel and returns a timestamped snapshot. Discovery asks every current
 * region for its catalog, validates each reply against the bundled regions, keeps the highest
 * revision and saves its raw bytes to the cache path. Discovery runs again after five minutes once
 * a valid catalog arrives, or after 45 seconds when none does. Health checks and TCP connect
 * timing give each region a status and a latency.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace BraroLix;

internal sealed partial class RelayDirectory
{
    /// <summary>
    /// Catalog JSON as received; with the web defaults, property names match case-insensitively.
    /// </summary>
    private sealed record CatalogDocument(
        int Schema,
        long Revision,
        CatalogEntry[] Regions);

    // Exact public wire fields only; unknown metadata is ignored.
    private sealed record CatalogEntry(
        string Id,
        string Name,
        string IngestHost,
        string WatchHost);

    /// <summary>
    /// A validated catalog: Regions holds every bundled region plus accepted dynamic ones,
    /// AdvertisedIds holds only the ids the document listed, and Payload keeps the exact bytes so a
    /// saved cache goes through the same checks when loaded.
    /// </summary>
    private sealed record RelayCatalog(
        long Revision,
        IReadOnlyList<RelayRegion> Regions,
        HashSet<string> AdvertisedIds,
        byte[] Payload);

    private sealed record HealthDocument(int Schema, string Region, bool Ready);

    internal const string Automatic = "AUTO";
    internal const string CatalogPath = "/belrevan/v1/regions.json";
    internal const string HealthPath = "/belrevan/v1/health";

    private const int Schema = 1;
    /// <summary>
    /// Caps both the entries in one document and the merged total of bundled plus dynamic regions.
    /// </summary>
    private const int MaxRelays = 12;
    private const int MaxCatalogBytes = 16 * 1024;
    private static readonly TimeSpan CatalogInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CatalogRetryInterval = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);
    private readonly IReadOnlyList<RelayRegion> _bundled;
    private readonly string _cachePath;
    private readonly HttpClient _http;
    // Injectable so tests can exercise the no-health fallback without a
    // live network; defaults to the real TCP connect probe.
    private readonly Func<RelayRegion, CancellationToken, Task<TimeSpan?>> _ping;
    private RelayCatalog? _catalog;
    /// <summary>
    /// Starts at the default minimum, so the first RefreshAsync always runs discovery.
    /// </summary>
    private DateTimeOffset _discoverAgainAt;
    // Redirects and ambient cookies are disabled on all relay requests.
    private static readonly HttpClient RelayHttp = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false, UseCookies = false
    });

    internal RelayDirectory(
        IReadOnlyList<RelayRegion> bundled,
        string cachePath,
        int ingestPort,
        HttpClient? http = null,
        Func<RelayRegion, CancellationToken, Task<TimeSpan?>>? ping = null)
    {
        _bundled = bundled;
        _cachePath = cachePath;
        _http = http ?? RelayHttp;
        // The default probe captures ingestPort, so every region is timed against the same port.
        _ping = ping ?? ((region, ct) => PingIngestAsync(region.IngestHost, ingestPort, ct));
        try
        {
            var file = new FileInfo(_cachePath);
            // Cache files above the catalog limit are skipped; a failed parse leaves _catalog
            // null, so Regions falls back to the bundled list.
            if (file.Exists && file.Length <= MaxCatalogBytes)
            {
                _catalog = ParseCatalog(File.ReadAllBytes(_cachePath));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable cache simply triggers one fresh discovery pass.
        }
    }

    internal IReadOnlyList<RelayRegion> Regions =>
        _catalog?.Regions ?? _bundled;

    /// <summary>
    /// Example: " eu-west " becomes "EU-WEST"; null, "" or "1EU" become AUTO.
    /// </summary>
    internal static string NormalizePreference(string? value)
    {
        var normalized = value?.Trim().ToUpperInvariant();
        return IsRegionId(normalized) ? normalized! : Automatic;
    }

    internal async Task<RelaySnapshot> RefreshAsync(CancellationToken ct)
    {
        if (DateTimeOffset.UtcNow >= _discoverAgainAt)
        {
            await DiscoverAsync(ct).ConfigureAwait(false);
        }

        // The flag is true for a bundled region that the current catalog does not advertise,
        // including every bundled region while no catalog is loaded.
        var results = await Task.WhenAll(Regions.Select(region =>
            ProbeAsync(
                region,
                IsBundled(region.Id) && _catalog?.AdvertisedIds.Contains(region.Id) != true,
                ct))).ConfigureAwait(false);
        return new RelaySnapshot(results, DateTimeOffset.UtcNow);
    }

    private async Task DiscoverAsync(CancellationToken ct)
    {
        // Catalogs are requested from the current region list, so a catalog that adds regions
        // widens the next discovery pass.
        var fetched = (await Task.WhenAll(Regions.Select(region =>
                ReadCatalogAsync(region.CatalogUrl, ct))).ConfigureAwait(false))
            .OfType<RelayCatalog>();
        var catalog = fetched
            .OrderByDescending(catalog => catalog.Revision)
            .FirstOrDefault();
        _discoverAgainAt = DateTimeOffset.UtcNow +
                           (catalog == null ? CatalogRetryInterval : CatalogInterval);
        // Parsed revisions are at least 1, so with no catalog loaded any valid one is accepted; an
        // equal revision is ignored.
        if (catalog == null || catalog.Revision <= (_catalog?.Revision ?? 0)) return;
        // Memory is updated before disk, so a failed cache write still leaves the new catalog in
        // use.
        _catalog = catalog;
        string? temporary = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            // A unique temporary name followed by an overwriting move keeps a half-written file
            // from replacing the cache.
            temporary = _cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(temporary, catalog.Payload, ct).ConfigureAwait(false);
            File.Move(temporary, _cachePath, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Cache is an optimization only.
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this delete only
            // clears a leftover from a failed write.
            if (temporary != null)
            {
                try { File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// A stalled or malformed preflight preserves the previous assignment.
    private async Task<RelayCatalog?> ReadCatalogAsync(Uri url, CancellationToken ct)
    {
        // The linked source adds a three-second limit; that timeout yields null, while
        // cancellation by the caller's token propagates.
        using var timeout = CancellationTokenSource
            .CreateLinkedTokenSource(ct);
        timeout.CancelAfter(RequestTimeout);
        try
        {
            using var response = await _http.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token).ConfigureAwait(false);
            // Redirects are not followed, so a 3xx reply is rejected here like any other non-200
            // status.
            if (response.StatusCode != HttpStatusCode.OK) return null;
            var bytes = await ReadBoundedAsync(
                response.Content,
                MaxCatalogBytes,
                timeout.Token).ConfigureAwait(false);
            return ParseCatalog(bytes);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (Exception exception)
            when (exception is HttpRequestException or IOException) { return null; }
    }

    private RelayCatalog? ParseCatalog(byte[]? bytes)
    {
        if (bytes == null) return null;
        try
        {
            var catalog = JsonSerializer.Deserialize<CatalogDocument>(
                bytes,
                JsonSerializerOptions.Web);
            if (catalog?.Schema != Schema ||
                catalog.Revision < 1 ||
                catalog.Regions == null ||
                catalog.Regions.Length is < 1 or > MaxRelays)
            {
                return null;
            }

            // Seeded with all bundled regions, so the result always contains them whether or not
            // the document lists them.
            var bundledByID = _bundled.ToDictionary(
                region => region.Id,
                StringComparer.Ordinal);
            // Every host already used by a bundled region is reserved; a dynamic row may not reuse
            // one.
            var origins = new HashSet<string>(
                _bundled.SelectMany(region => new[] { region.IngestHost, region.WatchHost }),
                StringComparer.OrdinalIgnoreCase);
            var advertised = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in catalog.Regions)
            {
                // Ids are upper-cased and hosts lower-cased before checking, so "eu-west" matches
                // a bundled "EU-WEST"; the name is trimmed, but the id is not.
                var id = entry?.Id?.ToUpperInvariant();
                var name = entry?.Name?.Trim();
                var host = entry?.IngestHost?.ToLowerInvariant();
                var watchHost = entry?.WatchHost?.ToLowerInvariant();
                // Any bad or duplicate row rejects the whole catalog, not just that row.
                if (entry == null ||
                    !IsRegionId(id) ||
                    id == Automatic ||
                    name == null ||
                    name.Length is 0 or > 40 ||
                    name.Any(char.IsControl) ||
                    host == null ||
                    watchHost == null ||
                    !advertised.Add(id!))
                {
                    return null;
                }
                // Bundled identities must keep their bundled host pair.
                if (bundledByID.TryGetValue(id!, out var builtIn))
                {
                    if (host != builtIn.IngestHost || watchHost != builtIn.WatchHost)
                    {
                        return null;
                    }
                    // A bundled row keeps its bundled record, so the catalog's name for it is
                    // checked but not applied.
                    continue;
                }
                // Dynamic rows must use official, DNS-safe hosts that no
                // other row already uses.
                if (!IsOfficialHost(host) ||
                    !IsOfficialHost(watchHost) ||
                    !origins.Add(host) ||
                    !origins.Add(watchHost))
                {
                    return null;
                }
                // Dynamic regions are built with the watch host passed twice and a fixed
                // "/telemetry" value.
                bundledByID.Add(id!, new RelayRegion(
                    id!,
                    name,
                    host,
                    watchHost,
                    watchHost,
                    "/telemetry"));
            }
            // Example: 10 bundled regions plus 3 new dynamic rows make 13, over the 12 limit, so
            // the catalog is rejected.
            return bundledByID.Count <= MaxRelays
                ? new RelayCatalog(
                    catalog.Revision,
                    bundledByID.Values.ToArray(),
                    advertised,
                    bytes)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Two to sixteen characters of A-Z, 0-9 or hyphen, starting with a letter; "EU-WEST" passes,
    /// "1EU" and "E" fail.
    /// </summary>
    private static bool IsRegionId(string? id) =>
        id?.Length >= 2 && id.Length <= 16 &&
        id[0] is >= 'A' and <= 'Z' &&
        id.All(ch =>
            ch is >= 'A' and <= 'Z' or >= '0' and <= '9' or '-');

    /// <summary>
    /// Only lower-case DNS names under the fixed official suffix pass, and its staging subdomain is
    /// excluded.
    /// </summary>
    private static bool IsOfficialHost(string host) =>
        host.EndsWith(".welritix.example", StringComparison.Ordinal) &&
        !host.EndsWith(".staging.welritix.example", StringComparison.Ordinal) &&
        host.All(ch => ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.') &&
        Uri.CheckHostName(host) == UriHostNameType.Dns;

    private bool IsBundled(string id) => _bundled.Any(region => region.Id == id);

    /// <summary>
    /// Returns true only for a 200 JSON reply with schema 1, Ready set and a matching region id;
    /// false for a 404 from a bundled region, or for any 2xx/3xx status when allowLegacy is set;
    /// null otherwise.
    /// </summary>
    private async Task<bool?> CheckWatchAsync(RelayRegion region, bool allowLegacy, CancellationToken ct)
    {
        using var response = await _http.GetAsync(
            region.HealthUrl,
            HttpCompletionOption.ResponseHeadersRead,
            ct).ConfigureAwait(false);
        var status = (int)response.StatusCode;
        // The media type is compared exactly, so a reply typed differently drops to the status
        // checks below.
        if (status == 200 && response.Content.Headers.ContentType?.MediaType == "application/json")
        {
            var bytes = await ReadBoundedAsync(response.Content, 2048, ct).ConfigureAwait(false);
            if (bytes == null) return null;
            try
            {
                var document = JsonSerializer.Deserialize<HealthDocument>(
                    bytes,
                    JsonSerializerOptions.Web);
                return document?.Schema == Schema &&
                       document.Ready &&
                       string.Equals(document.Region, region.Id, StringComparison.OrdinalIgnoreCase)
                    ? true
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
        if (status == 404 && IsBundled(region.Id))
        {
            return false;
        }
        // A 200 reply with another content type counts as false when allowLegacy is set; a 200
        // JSON reply that fails validation has already returned null above.
        return allowLegacy && status is >= 200 and < 400 ? false : null;
    }

    private static async Task<TimeSpan?> PingIngestAsync(string host, int port, CancellationToken ct)
    {
        var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        if (addresses.Length == 0) return null;
        // Timing starts after DNS resolution, so the result covers socket creation and connect
        // only; DNS or connect failures propagate to the caller.
        var start = Stopwatch.GetTimestamp();
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        await socket.ConnectAsync(addresses, port, ct).ConfigureAwait(false);
        return Stopwatch.GetElapsedTime(start);
    }

    private static async Task<byte[]?> ReadBoundedAsync(
        HttpContent content,
        int maxBytes,
        CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // One spare byte detects an oversized body: with a 2048 limit, reading 2049 bytes returns
        // null, while a 300-byte body returns a 300-byte array.
        var buffer = new byte[maxBytes + 1];
        var length = await stream.ReadAtLeastAsync(
            buffer,
            buffer.Length,
            throwOnEndOfStream: false,
            ct).ConfigureAwait(false);
        return length > maxBytes ? null : buffer[..length];
    }
}
