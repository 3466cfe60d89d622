/*
 * Checks each device on its own and adds up to four findings for it: past or near end of support
 * from the catalog, no scan answer within StaleDays, no domain logon within AdStaleDays, and
 * details that could not be read. All dates compare to the caller's now. The result is ordered by
 * descending Severity, then by device name ignoring case.
 */
using RosterScan.Core.Config;
using RosterScan.Core.Lifecycle;
using RosterScan.Core.Model;

namespace RosterScan.Core.Engine;

/// <summary>
/// What needs attention in an inventory, rebuilt from the devices at a given time because
/// end-of-support results depend on the date.
/// </summary>
public static class FindingsEngine
{
    /// <summary>How far ahead an end of support is worth a warning.</summary>
    public const int SoonDays = 180;

    public static List<Finding> Build(IEnumerable<Device> devices, LifecycleCatalog catalog, AppSettings settings, DateTime now)
    {
        var findings = new List<Finding>();
        foreach (var d in devices)
        {
            var eos = d.Os.Length > 0 ? catalog.ForOs(d.Os, d.OsBuild) : null;
            // Past support wins over support ending soon. For example, with now at 2025-06-01 an
            // end of 2025-10-14 is 135 days ahead, inside SoonDays, so it is Medium.
            if (eos is not null && eos.Date <= now)
                findings.Add(new(Severity.High, d.DisplayName, "Operating system past end of support",
                    $"{d.Os} has had no security updates since {eos.Date:yyyy-MM-dd}."));
            else if (eos is not null && eos.Date <= now.AddDays(SoonDays))
                findings.Add(new(Severity.Medium, d.DisplayName, "Operating system support ends soon",
                    $"{d.Os} gets security updates until {eos.Date:yyyy-MM-dd}."));
            // A LastSeenUtc of default is before any cutoff, so an offline device that has never
            // answered a scan is always listed.
            if (!d.Online && d.LastSeenUtc < now.AddDays(-settings.StaleDays))
                findings.Add(new(Severity.Low, d.DisplayName, "Not seen lately",
                    d.LastSeenUtc == default ? "It has not answered a scan." : $"Last answered a scan on {d.LastSeenUtc:yyyy-MM-dd}."));
            if (d.AdLastLogonUtc is { } logon && logon < now.AddDays(-settings.AdStaleDays))
                findings.Add(new(Severity.Low, d.DisplayName, "Quiet in Active Directory",
                    $"Last logged on to the domain on {logon:yyyy-MM-dd}."));
            if (d.DetailError.Length > 0)
                findings.Add(new(Severity.Info, d.DisplayName, "Details not read", d.DetailError));
        }
        return findings.OrderByDescending(f => f.Severity)
            .ThenBy(f => f.DeviceName, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
