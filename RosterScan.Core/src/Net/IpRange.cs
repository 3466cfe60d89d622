/*
 * Turns text IPv4 scan targets into lists of addresses. Each address is held as a 32-bit unsigned
 * integer with the first octet in the high byte, so a range becomes a plain numeric loop. TryParse
 * handles one definition and reports problems through an error string. Expand runs TryParse over
 * many definitions, throws on the first bad one, drops unusable first octets, removes duplicates
 * and converts back through ToIp. TryIp and ToIp convert between text and that integer form.
 */
using System.Net;
using System.Net.Sockets;

namespace RosterScan.Core.Net;

/// <summary>
/// Expands scan definitions into individual addresses. Accepts a single address ("10.0.0.5"), a CIDR block ("10.0.0.0/24"),
/// or a dash range ("10.0.0.5-10.0.0.200" or "10.0.0.5-200"). IPv4 only, capped so a typo cannot queue the whole internet.
/// Broadcast and network addresses are excluded for blocks wider than /31.
/// </summary>
public static class IpRange
{
    /// <summary>
    /// Applies per range and to the total. A /16 (65,536 addresses) is the widest CIDR block that
    /// passes.
    /// </summary>
    public const int MaxAddresses = 65_536;

    public static bool TryParse(string text, out List<uint> addresses, out string error)
    {
        addresses = new List<uint>();
        error = "";
        text = (text ?? "").Trim();
        if (text.Length == 0) { error = "Empty range."; return false; }

        if (text.Contains('/'))
        {
            var parts = text.Split('/', 2);
            if (!TryIp(parts[0], out var network) || !int.TryParse(parts[1], out var prefix) || prefix is < 0 or > 32)
            { error = $"'{text}' is not a valid CIDR range."; return false; }
            // The size is a long so that /0 (2^32) does not overflow; /24 gives 256.
            long count = prefix == 0 ? 1L << 32 : 1L << (32 - prefix);
            if (count > MaxAddresses) { error = $"'{text}' has {count:N0} addresses; the limit is {MaxAddresses:N0} per range. Use smaller ranges."; return false; }
            uint mask = prefix == 0 ? 0 : (uint)(-1 << (32 - prefix));
            uint start = network & mask;
            uint end = (uint)(start + count - 1);
            // /31 and /32 keep every address, because trimming would leave nothing.
            if (prefix <= 30) { start++; end--; } // drop the network and broadcast addresses on real subnets
            for (var a = (ulong)start; a <= end; a++) addresses.Add((uint)a);
            return true;
        }

        if (text.Contains('-'))
        {
            var parts = text.Split('-', 2, StringSplitOptions.TrimEntries);
            if (!TryIp(parts[0], out var start)) { error = $"'{parts[0]}' is not an IPv4 address."; return false; }
            uint end;
            if (TryIp(parts[1], out var e)) end = e;
            else if (int.TryParse(parts[1], out var last) && last is >= 0 and <= 255) end = (start & 0xFFFFFF00u) | (uint)last;
            else { error = $"'{parts[1]}' is not an address or a last number."; return false; }
            if (end < start) { error = $"'{text}' ends before it starts."; return false; }
            // The size is worked out in ulong so the subtraction cannot wrap.
            if (end - (ulong)start + 1 > MaxAddresses) { error = $"'{text}' is larger than {MaxAddresses:N0} addresses."; return false; }
            for (var a = (ulong)start; a <= end; a++) addresses.Add((uint)a);
            return true;
        }

        // With neither '/' nor '-', the text must be one address.
        if (TryIp(text, out var single)) { addresses.Add(single); return true; }
        error = $"'{text}' is not an IPv4 address or range.";
        return false;
    }

    /// <summary>Expand several ranges into deduplicated IPs in address order.</summary>
    public static List<IPAddress> Expand(IEnumerable<string> ranges)
    {
        // The set drops addresses repeated across overlapping ranges, while the list keeps the
        // order in which addresses first appear in the input.
        var all = new HashSet<uint>();
        var ordered = new List<IPAddress>();
        foreach (var r in ranges.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            // Blank entries are skipped, but any other entry that fails to parse stops the whole
            // expansion with its parse message.
            if (!TryParse(r, out var list, out var error)) throw new ArgumentException(error);
            foreach (var a in list)
            {
                var first = a >> 24;
                if (first == 0 || first >= 224) continue; // 0.x and multicast/reserved are never real hosts
                if (all.Add(a)) ordered.Add(ToIp(a));
            }
            // This is checked after each range, so it catches a total that only crosses the cap
            // across several ranges.
            if (ordered.Count > MaxAddresses) throw new ArgumentException($"More than {MaxAddresses:N0} addresses in total. Scan in smaller parts.");
        }
        return ordered;
    }

    public static bool TryIp(string s, out uint value)
    {
        value = 0;
        s = s.Trim();
        // Requiring exactly three dots refuses shortened forms such as "10.5" that
        // IPAddress.TryParse would otherwise accept, and the family check refuses IPv6.
        if (s.Count(c => c == '.') != 3 || !IPAddress.TryParse(s, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = ip.GetAddressBytes();
        value = (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
        return true;
    }

    public static IPAddress ToIp(uint v) => new([(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]);
}
