using System.DirectoryServices;
using System.Net.NetworkInformation;

namespace RosterScan.Core.Engine;

/// <summary>
/// Computer accounts from Active Directory over LDAP, read as the current user.
/// </summary>
public sealed class ActiveDirectoryReader : IDirectoryReader
{
    /// <summary>
    /// The search blocks, so it runs on a pool thread; the token stops it between accounts.
    /// </summary>
    public Task<IReadOnlyList<DirectoryComputer>> ListComputersAsync(string domain, CancellationToken ct)
        => Task.Run(() => List(domain, ct), ct);

    private static IReadOnlyList<DirectoryComputer> List(string domain, CancellationToken ct)
    {
        // An empty domain means the one this computer belongs to. Mono on Linux reports "(none)"
        // for a computer in no domain.
        domain = domain.Trim();
        if (domain.Length == 0) domain = IPGlobalProperties.GetIPGlobalProperties().DomainName?.Trim() ?? "";
        if (domain is "" or "(none)")
            throw new InvalidOperationException(
                "Active Directory: this computer is not in a domain. Enter the domain in Scan setup (or --ad <domain>).");

        // corp.example is served at LDAP://corp.example/DC=corp,DC=example.
        var baseDn = string.Join(",", domain.Split('.').Select(label => "DC=" + label));
        try
        {
            using var root = new DirectoryEntry($"LDAP://{domain}/{baseDn}");
            using var searcher = new DirectorySearcher(root, "(objectClass=computer)",
                ["dNSHostName", "cn", "operatingSystem", "lastLogonTimestamp"], SearchScope.Subtree);
            using var found = searcher.FindAll();
            var computers = new List<DirectoryComputer>();
            foreach (SearchResult r in found)
            {
                ct.ThrowIfCancellationRequested();
                var name = Text(r, "dNSHostName");
                computers.Add(new DirectoryComputer(name.Length > 0 ? name : Text(r, "cn"), Text(r, "operatingSystem"), LastLogon(r)));
            }
            return computers;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Mono's LDAP client throws its own exception types, and Windows throws COM ones.
            throw new InvalidOperationException(
                $"Active Directory '{domain}' could not be read ({ex.Message}). Check the domain in Scan setup " +
                "and that a domain controller can be reached with your Windows sign-in.", ex);
        }
    }

    // Mono returns null for a missing attribute, Windows an empty collection.
    private static object? First(SearchResult r, string name)
        => r.Properties[name] is { Count: > 0 } values ? values[0] : null;

    private static string Text(SearchResult r, string name) => First(r, name)?.ToString() ?? "";

    /// <summary>
    /// lastLogonTimestamp is a FILETIME: a long on Windows, a string under Mono. 0 means never.
    /// </summary>
    private static DateTime? LastLogon(SearchResult r)
    {
        var ticks = First(r, "lastLogonTimestamp") switch
        {
            long l => l,
            string s when long.TryParse(s, out var l) => l,
            _ => 0
        };
        return ticks > 0 ? DateTime.FromFileTimeUtc(ticks) : null;
    }
}
