/*
 * Replaces sensitive pieces of free text with placeholders before the text is logged. ForLocalLog
 * removes publish tokens, 32-hex stream keys, user names in Windows and Unix profile paths, and
 * e-mail addresses. ScrubMessage also replaces IP addresses, long hex runs and URL query strings,
 * then flattens control characters and whitespace and caps the length. A stream key becomes a
 * short keyed-hash label, so the same key gives the same label on every line without the key
 * itself appearing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BraroLix;

/// <summary>Redact user- and network-bearing substrings before text reaches any log sink.</summary>
internal static class PrivacyScrub
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Every pattern built here matches culture-invariantly and throws RegexMatchTimeoutException
    /// if a single match runs longer than Timeout.
    /// </summary>
    private static Regex Rx(string pattern, RegexOptions options = RegexOptions.None) =>
        new(pattern, options | RegexOptions.CultureInvariant, Timeout);

    /// <summary>Local-file log label for a 128-bit stream key — a keyed HMAC prefix, not the key itself.</summary>
    internal static string StreamKeyLabel(string key)
    {
        if (string.IsNullOrEmpty(key)) return "s:-";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("log-label"));
        string hex = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes("log:" + key))).ToLowerInvariant();
        // Keeps the first 10 hex digits (40 bits) of the HMAC, so the label is always 12
        // characters long and a given key always maps to the same label.
        return "s:" + hex[..10];
    }

    // 32-hex stream keys, in either case.
    private static readonly Regex StreamKey = Rx(@"(?<![0-9A-Fa-f])[0-9A-Fa-f]{32}(?![0-9A-Fa-f])");

    /// <summary>Replace every 32-hex token in <paramref name="text"/> with <see cref="StreamKeyLabel"/>
    /// of its lower-case form. Paths and IPs are left as they are.</summary>
    internal static string RedactStreamKeys(string text) =>
        string.IsNullOrEmpty(text)
            ? text ?? ""
            : StreamKey.Replace(text, m => StreamKeyLabel(m.Value.ToLowerInvariant()));

    /// <summary>
    /// Group 1 keeps the drive and profile folder and the next segment is dropped. That segment
    /// runs up to the following separator, spaces included, or else up to whitespace, so C:\Users\a
    /// b\x becomes C:\Users\&lt;user&gt;\x.
    /// </summary>
    private static readonly Regex WindowsUser = Rx(
        @"([A-Za-z]:[\\/]+(?:Users|Documents and Settings)[\\/]+)(?:[^\\/""'\r\n]+(?=[\\/])|[^\\/\s""']+)",
        RegexOptions.IgnoreCase);
    private static readonly Regex UnixUser = Rx(@"(/(?:home|Users)/)[^/\s""']+");
    private static readonly Regex Email = Rx(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");
    private static readonly Regex Ipv4 = Rx(@"\b(?:[0-9]{1,3}\.){3}[0-9]{1,3}\b");
    private static readonly Regex Ipv6Full = Rx(@"\b(?:[0-9a-fA-F]{1,4}:){7}[0-9a-fA-F]{1,4}\b");
    private static readonly Regex Ipv6Short = Rx(
        @"(?<![A-Za-z0-9_:])(?:[0-9a-fA-F]{1,4}(?::[0-9a-fA-F]{1,4})*)?::(?:[0-9a-fA-F]{1,4}(?::[0-9a-fA-F]{1,4})*)?(?![A-Za-z0-9_:])");
    private static readonly Regex LongHex = Rx(@"\b[0-9a-fA-F]{24,}\b");
    private static readonly Regex PublishToken = Rx(@"\bv1\.[0-9a-fA-F]{32}\.[0-9]+\.[A-Za-z0-9_-]+");
    private static readonly Regex Query = Rx(@"(https?://[^\s?""']+)\?[^\s""']*");
    private static readonly Regex Control = Rx(@"[\x00-\x1F\x7F]");
    private static readonly Regex Spaces = Rx(@"\s+");

    /// <summary>Null-safe redaction for local log sinks: publish tokens, stream keys,
    /// user names in paths and email addresses.</summary>
    internal static string ForLocalLog(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // Publish tokens are replaced first because RedactStreamKeys would otherwise label the
        // token's 32-hex segment and leave the rest of the token in the text.
        string result = RedactStreamKeys(PublishToken.Replace(text, "<publish-token>"));
        result = WindowsUser.Replace(result, "$1<user>");
        result = UnixUser.Replace(result, "$1<user>");
        return Email.Replace(result, "<email>");
    }

    internal static string ScrubMessage(string message, int maxLength = 300)
    {
        string result = message ?? "";
        result = PublishToken.Replace(result, "<publish-token>");
        result = WindowsUser.Replace(result, "$1<user>");
        result = UnixUser.Replace(result, "$1<user>");
        result = Email.Replace(result, "<email>");
        result = Ipv4.Replace(result, "<ip>");
        result = Ipv6Full.Replace(result, "<ip>");
        result = Ipv6Short.Replace(result, "<ip>");
        result = LongHex.Replace(result, "<hex>");
        // Keep the URL origin while removing the query string.
        result = Query.Replace(result, "$1?<query>");
        result = Spaces.Replace(Control.Replace(result, " "), " ").Trim();
        // Text that is too long keeps maxLength - 1 characters plus an ellipsis, so with the
        // default of 300 a 400-character message becomes 299 characters and '…', 300 in all.
        return result.Length <= maxLength ? result : result[..(maxLength - 1)] + "…";
    }

    internal static string AccountIdSha256(string accountId)
    {
        string value = (accountId ?? "").Trim();
        if (value.Length == 0) return "";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}
