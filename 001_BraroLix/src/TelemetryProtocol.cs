/*
 * Builds pipe-separated heartbeat, server-packet, clock-sync and pipeline strings, signs them with
 * HMAC-SHA256 keyed by a token, checks received signatures in constant time, and serializes a
 * client_info JSON object. A payload string from one of the builders goes to Sign, and Verify
 * rebuilds the signature from the same payload and token to compare.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraroLix;

internal static class TelemetryProtocol
{
    internal static string HeartbeatPayload(string key, long seq, long localMediaMs, long clientSendMs)
        => $"{key}|{seq}|{localMediaMs}|{clientSendMs}";

    internal static string ServerPacketPayload(string key, long seq, long mediaEndMs, long serverTimeMs, long serverReadyDelayMs)
        => $"{key}|{seq}|{mediaEndMs}|{serverTimeMs}|{serverReadyDelayMs}";

    /// <summary>
    /// The leading "clock" tag, like "pipeline" below, sets these strings apart from the untagged
    /// heartbeat and server-packet formats.
    /// </summary>
    internal static string ClockSyncPayload(string key, string nonce, long t1, long t2, long t3)
        => $"clock|{key}|{nonce}|{t1}|{t2}|{t3}";

    internal static string PipelinePayload(string key, long seq, long serverTimeMs, long ingestAgeMs, long rtspAgeMs,
        long ingestBps, long rtspPps, int readers)
        => $"pipeline|{key}|{seq}|{serverTimeMs}|{ingestAgeMs}|{rtspAgeMs}|{ingestBps}|{rtspPps}|{readers}";

    /// <summary>
    /// Keys HMAC-SHA256 with the UTF-8 token and returns the 32-byte digest as 64 lowercase hex
    /// characters, the form Verify compares against.
    /// </summary>
    internal static string Sign(string token, string payload)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(token));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    internal static bool Verify(string token, string payload, string providedHex)
    {
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(providedHex)) return false;
        // Sign already yields lowercase hex, so trimming and lowercasing the supplied value lets
        // either hex case pass; a blank token or signature returns false before any hashing.
        return FixedTimeEquals(Sign(token, payload), providedHex.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// Compares the UTF-8 bytes in time that does not depend on where they differ; strings of
    /// different byte length give false.
    /// </summary>
    internal static bool FixedTimeEquals(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    internal static string JsonEscape(string value)
        => value.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// The raw AccountId is not placed in this object; only the value from
    /// PrivacyScrub.AccountIdSha256 goes under accountIdSha256.
    /// </summary>
    internal static string ClientInfoJson(StreamTelemetryInfo info)
        => JsonSerializer.Serialize(new
        {
            type = "client_info",
            installId = info.InstallId,
            accountIdSha256 = PrivacyScrub.AccountIdSha256(info.AccountId),
            appVersion = info.AppVersion,
            tier = info.Tier,
            mode = info.Mode,
            width = info.Width,
            height = info.Height,
            fps = info.Fps,
            bitrateKbps = info.BitrateKbps,
            encoder = info.Encoder
        });
}
