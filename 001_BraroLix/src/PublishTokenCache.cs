/*
 * Caches one publish token for one stream key. Set stores a token only if IsTokenFor accepts its
 * format for that key. Get returns it only for the same key while more than RenewBefore remains,
 * and Clear empties the cache. One lock guards the three fields, so a reader never sees a key
 * paired with a token stored for a different key.
 */
namespace BraroLix;

/// <summary>
/// Holds the publish token for one stream key until it comes close to expiry.
/// Only tokens that are well-formed for the key are kept.
/// </summary>
internal sealed class PublishTokenCache
{
    /// <summary>
    /// A cached token is no longer handed out once it is this close to expiry,
    /// so the caller fetches a fresh one.
    /// </summary>
    internal static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(10);

    private readonly object _lock = new();
    private string? _key;
    private string? _token;
    /// <summary>
    /// After Clear this holds default, but Get never reads it then, because the null token check
    /// short-circuits first.
    /// </summary>
    private DateTimeOffset _expires;

    internal string? Get(string key, DateTimeOffset now)
    {
        lock (_lock)
        {
            // The comparison is strictly greater. With expiry at 12:20 and now at 12:10, exactly
            // ten minutes remain, so Get returns null. Asking for a different key also returns
            // null.
            return key == _key && _token is not null && _expires - now > RenewBefore ? _token : null;
        }
    }

    internal void Set(string key, string token, DateTimeOffset expires)
    {
        // A rejected token leaves the previous entry in place, so a malformed token cannot replace
        // a good one.
        if (!IsTokenFor(token, key)) return;
        lock (_lock)
        {
            (_key, _token, _expires) = (key, token, expires);
        }
    }

    /// <summary>
    /// Forget the cached token so the next publish must fetch a fresh one.
    /// </summary>
    internal void Clear()
    {
        lock (_lock)
        {
            (_key, _token, _expires) = (null, null, default);
        }
    }

    /// <summary>
    /// Checks that a token has the shape <c>v1.&lt;key&gt;.&lt;digits&gt;.&lt;signature&gt;</c>
    /// for the given key, with a URL-safe signature and at most 200 characters.
    /// </summary>
    internal static bool IsTokenFor(string? token, string key)
    {
        // The length cap runs before splitting, which bounds the work done on oversized input.
        if (string.IsNullOrEmpty(token) || token.Length > 200) return false;
        // Split keeps empty pieces, so an extra or doubled dot changes the segment count or leaves
        // an empty segment. A key containing a dot can never match.
        var segments = token.Split('.');
        return segments.Length == 4
               && segments[0] == "v1"
               && segments[1] == key
               && segments[2].Length > 0 && segments[2].All(char.IsAsciiDigit)
               && segments[3].Length > 0
               && segments[3].All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');
    }
}
