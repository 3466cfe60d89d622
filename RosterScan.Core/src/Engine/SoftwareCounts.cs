/*
 * Tallies software across devices, one row per trimmed name ignoring case. Each row carries the
 * first non-empty publisher, the number of distinct device keys and the number of distinct version
 * strings, most widespread first.
 */
using RosterScan.Core.Model;

namespace RosterScan.Core.Engine
{
    public sealed record SoftwareCount(string Name, string Publisher, int Devices, int Versions);

    public static class SoftwareCounts
    {
        public static List<SoftwareCount> Build(IEnumerable<Device> devices) =>
            (from d in devices
             from s in d.Software
             select (d.Key, s.Name, s.Version, s.Publisher))
            .GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new SoftwareCount(
                g.Key,
                g.Select(x => x.Publisher).FirstOrDefault(p => p.Length > 0) ?? "",
                g.Select(x => x.Key).Distinct().Count(),
                g.Select(x => x.Version).Distinct().Count()))
            .OrderByDescending(c => c.Devices)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
