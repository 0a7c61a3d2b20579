/*
 * Generates a random lowercase hex stream key and formats it into an RTMPS publish URL, HLS and
 * RTSP playback URLs, and an HTTPS registration URL. Each builder only interpolates its arguments
 * without escaping, so callers must pass host, key and token text that is already valid in a URL.
 */
using System.Security.Cryptography;

namespace BraroLix;

/// <summary>
/// Builds the links for a machine stream from one random 128-bit key that
/// serves as the publish path, the HLS path and the RTSP path. Anyone who
/// holds the key can reach the stream, so treat it as a secret, not an
/// identifier.
/// </summary>
internal static class StreamLinks
{
    internal const int RtspPort = 8554;

    /// <summary>
    /// The 16 random bytes become 32 lowercase hex characters; for example, byte 0xAB becomes "ab".
    /// The key has no dots, so it fits the key segment that PublishTokenCache.IsTokenFor checks.
    /// </summary>
    internal static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    internal static string HlsUrl(string watchHost, string key) => $"https://{watchHost}/{key}/index.m3u8";
    internal static string RtspUrl(string watchHost, string key) => $"rtspt://{watchHost}:{RtspPort}/{key}";
    internal static string PublishUrl(string ingestHost, int port, string key) => $"rtmps://{ingestHost}:{port}/{key}";

    /// <summary>
    /// The publish URL with the publish token appended as a query when one is
    /// given. Without a token, the URL is exactly the query-free form.
    /// </summary>
    internal static string PublishUrl(string ingestHost, int port, string key, string? publishToken)
        => string.IsNullOrEmpty(publishToken) ? PublishUrl(ingestHost, port, key) : $"{PublishUrl(ingestHost, port, key)}?publish_token={publishToken}";

    /// <summary>
    /// A null or empty token gives a URL with only the id query. Any other token is added as a
    /// second query parameter.
    /// </summary>
    internal static string RegisterUrl(string ingestHost, string key, string? publishToken = null) =>
        string.IsNullOrEmpty(publishToken)
            ? "https://" + ingestHost + "/stream/register?id=" + key
            : $"https://{ingestHost}/stream/register?id={key}&publish_token={publishToken}";
}
