using System.Net;

namespace RosterScan;

/// <summary>
/// net48 has no StringSplitOptions.TrimEntries, and Mono rejects its value 2 at run time, so
/// these overloads, found before Polyfill's by every caller inside RosterScan, trim themselves.
/// </summary>
public static class SplitCompat
{
    private const StringSplitOptions Trim = (StringSplitOptions)2;

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => Trim;
    }

    public static string[] Split(this string s, char separator, StringSplitOptions options) =>
        s.Split(separator, int.MaxValue, options);

    public static string[] Split(this string s, char separator, int count, StringSplitOptions options)
    {
        var parts = s.Split(new[] { separator }, count, options & ~Trim);
        if ((options & Trim) == 0) return parts;
        parts = parts.Select(p => p.Trim()).ToArray();
        return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? parts.Where(p => p.Length > 0).ToArray() : parts;
    }
}

/// <summary>net48's Dns has no overloads that take a CancellationToken.</summary>
public static class DnsCompat
{
    extension(Dns)
    {
        public static Task<IPHostEntry> GetHostEntryAsync(string host, CancellationToken ct) =>
            Dns.GetHostEntryAsync(host).WaitAsync(ct);

        public static Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken ct) =>
            Dns.GetHostAddressesAsync(host).WaitAsync(ct);
    }
}
