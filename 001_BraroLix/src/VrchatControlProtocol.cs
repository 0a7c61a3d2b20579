/*
 * Issues short pairing tokens and turns log lines carrying a marker into remote-control commands:
 * auth, pointer move, scroll, typed character, special key, and left button down or up. A line
 * counts only if the marker is followed by a pipe-separated type and a token equal to the expected
 * one. The record fills just the fields its kind uses and leaves the rest at their defaults.
 */
using System.Security.Cryptography;

namespace BraroLix;

internal sealed record VrchatCommand(
    VrchatCommandKind Kind,
    double X = 0,
    double Y = 0,
    int ScrollDirection = 0,
    char Character = '\0',
    string Key = "");

internal static class VrchatControlProtocol
{
    internal const string Marker = "[MOCHICTRL] ";
    private const string PairingAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    internal const int TokenLength = 8;

    /// <summary>
    /// Eight uniform picks from 32 symbols give 32^8, about 1.1 trillion, possible tokens, drawn
    /// from the cryptographic random source.
    /// </summary>
    internal static string NewToken()
    {
        var chars = new char[TokenLength];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = PairingAlphabet[RandomNumberGenerator.GetInt32(PairingAlphabet.Length)];
        return new string(chars);
    }

    internal static VrchatCommand? Parse(string line, string expectedToken)
    {
        var markerIndex = line.IndexOf(Marker, StringComparison.Ordinal);
        if (markerIndex < 0) return null;
        // Text before the first marker is ignored; "log: [MOCHICTRL] M|ABCD2345|0.5|0.25" splits
        // into M, ABCD2345, 0.5 and 0.25.
        var payload = line[(markerIndex + Marker.Length)..].Split('|');
        if (payload.Length < 2) return null;
        var type = payload[0].Trim();
        // The token check ignores case and surrounding spaces, and a wrong token gives null even
        // for a known type.
        if (!string.Equals(payload[1].Trim(), expectedToken, StringComparison.OrdinalIgnoreCase)) return null;

        if (Is(type, "AUTH")) return new VrchatCommand(VrchatCommandKind.Auth);
        if (Is(type, "M") || Is(type, "MOVE"))
        {
            // Invariant culture makes "0.5" parse the same under any locale; a missing or bad
            // coordinate gives null rather than a partial move.
            if (payload.Length >= 4 && double.TryParse(payload[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var x) &&
                double.TryParse(payload[3], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var y))
                return new VrchatCommand(VrchatCommandKind.Move, x, y);
            return null;
        }
        if (Is(type, "S"))
        {
            if (payload.Length >= 3 && int.TryParse(payload[2], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var raw))
                return new VrchatCommand(VrchatCommandKind.Scroll, ScrollDirection: Math.Clamp(raw, -1, 1));
            return null;
        }
        if (Is(type, "T"))
        {
            if (payload.Length >= 3 && int.TryParse(payload[2], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var code) && code is >= 32 and <= 126)
                return new VrchatCommand(VrchatCommandKind.TypeCharacter, Character: (char)code);
            return null;
        }
        if (Is(type, "K"))
        {
            if (payload.Length < 3) return null;
            // The key name is passed on trimmed but unchecked, so "K|token|" yields an empty key.
            return new VrchatCommand(VrchatCommandKind.SpecialKey, Key: payload[2].Trim());
        }
        if (Is(type, "D") || Is(type, "LD")) return new VrchatCommand(VrchatCommandKind.LeftDown);
        if (Is(type, "U") || Is(type, "LU")) return new VrchatCommand(VrchatCommandKind.LeftUp);
        // A valid token with an unrecognized type returns Unknown instead of null, which lets a
        // caller tell a paired but unsupported command apart from a line that is no command.
        return new VrchatCommand(VrchatCommandKind.Unknown);
    }

    private static bool Is(string type, string expected) => type.Equals(expected, StringComparison.OrdinalIgnoreCase);
}
