/*
 * Combines one sweep's devices with the previous inventory into a new inventory plus a list of
 * changes. Each scanned device is paired with at most one earlier device, first by key and then by
 * short name. A paired device inherits its first-seen time, and when this sweep read no detail it
 * also inherits the old detail and key. Earlier devices that nothing paired with are carried over
 * as offline. New, Back, OsChanged, software and Gone changes are recorded along the way, and the
 * result is sorted by display name.
 */
using RosterScan.Core.Model;

namespace RosterScan.Core.Engine
{
    /// <summary>
    /// Merges a fresh sweep into the inventory from the last one.
    /// Matching is by stable key, falling back to name.
    /// </summary>
    public static class InventoryMerger
    {
        public static (Inventory Inventory, List<Change> Changes) Merge(Inventory? existing, ScanResult scan, DateTime now)
        {
            var old = existing?.Devices ?? [];
            // With no earlier devices every scanned device is new, so no New changes are raised;
            // this keeps the first sweep from flooding the change list.
            var firstScan = old.Count == 0;
            var changes = new List<Change>();
            var merged = new List<Device>();
            var matched = new HashSet<Device>();

            // Keys present in this sweep reserve those earlier devices for their own key match, so
            // FindMatch cannot hand them to a different scanned device by name.
            var scanKeys = scan.Devices.Select(x => x.Key).ToHashSet(StringComparer.Ordinal);

            foreach (var d in scan.Devices)
            {
                var p = FindMatch(old, matched, d, scanKeys);

                if (p is null)
                {
                    d.FirstSeenUtc = now;
                    d.LastSeenUtc = now;
                    if (!firstScan && d.Online)
                        changes.Add(new Change(now, ChangeKind.New, d.Key, d.DisplayName,
                            $"{d.Kind} {d.Ip} {d.Os}".Trim()));
                    merged.Add(d);
                    continue;
                }

                // Marking the pair as used means each earlier device is claimed by one scanned
                // device only.
                matched.Add(p);
                d.FirstSeenUtc = p.FirstSeenUtc == default ? now : p.FirstSeenUtc;
                // An offline device keeps the last time it answered.
                d.LastSeenUtc = d.Online ? now : p.LastSeenUtc;

                if (d.Online && !p.Online)
                    changes.Add(new Change(now, ChangeKind.Back, d.Key, d.DisplayName, "Answered again after being missing."));

                // The core did not go in deep this time - do not mistake that
                // for the machine having lost its software.
                if (d.Os.Length == 0 && d.Software.Count == 0 && p.HasDetailData())
                {
                    d.CopyDetailFrom(p);
                    merged.Add(d);
                    continue;
                }

                if (p.Os.Length > 0 && d.Os.Length > 0 && (p.Os != d.Os || p.OsVersion != d.OsVersion))
                    changes.Add(new Change(now, ChangeKind.OsChanged, d.Key, d.DisplayName, $"{p.Os} {p.OsVersion} -> {d.Os} {d.OsVersion}"));

                // Same "did we see it this time" rule as the OS above: a thin read must
                // not be mistaken for uninstalls.
                if (p.Software.Count > 0 && d.Software.Count > 0)
                {
                    var oldSw = p.Software.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var newSw = d.Software.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    foreach (var added in newSw.Except(oldSw).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                        changes.Add(new Change(now, ChangeKind.SoftwareAdded, d.Key, d.DisplayName, added));
                    foreach (var removed in oldSw.Except(newSw).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                        changes.Add(new Change(now, ChangeKind.SoftwareRemoved, d.Key, d.DisplayName, removed));
                }

                merged.Add(d);
            }

            // Earlier devices that nothing claimed stay in the inventory. Gone is raised only on
            // the change from online to offline, so a device missing for several sweeps is
            // reported once.
            foreach (var p in old.Where(p => !matched.Contains(p)))
            {
                if (p.Online)
                    changes.Add(new Change(now, ChangeKind.Gone, p.Key, p.DisplayName, $"No answer at {p.Ip}."));
                p.Online = false;
                merged.Add(p);
            }

            return (new Inventory { Devices = merged.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(), LastScanUtc = now }, changes);
        }

        private static Device? FindMatch(List<Device> old, HashSet<Device> matched, Device d, HashSet<string> scanKeys)
        {
            var k = old.FirstOrDefault(p => !matched.Contains(p) && p.Key == d.Key);
            if (k is not null) return k;

            var name = Classifier.ShortName(d.Name);
            // An empty short name would match other unnamed devices, so it gets no name fallback.
            if (name.Length == 0) return null;

            // A name match is refused when the earlier key starts with "sn:" and the scanned
            // device reports a usable serial, which leaves the key lookup above as the only way to
            // pair those.
            return old.FirstOrDefault(p =>
                !matched.Contains(p) &&
                !scanKeys.Contains(p.Key) &&
                Classifier.ShortName(p.Name) == name &&
                !(p.Key.StartsWith("sn:", StringComparison.Ordinal) && Classifier.IsUsableSerial(d.Serial)));
        }

        private static bool HasDetailData(this Device d) => d.Os.Length > 0 || d.Software.Count > 0;

        private static void CopyDetailFrom(this Device d, Device p)
        {
            d.Os = p.Os; d.OsVersion = p.OsVersion; d.OsBuild = p.OsBuild;
            d.Manufacturer = p.Manufacturer; d.Model = p.Model; d.Serial = p.Serial;
            // The fresh MAC wins when this read found one.
            d.Mac = d.Mac.Length > 0 ? d.Mac : p.Mac;
            d.Cpu = p.Cpu; d.RamMb = p.RamMb; d.DiskGb = p.DiskGb;
            d.LastBootUtc = p.LastBootUtc; d.Domain = p.Domain; d.Software = p.Software;
            d.SqlInstances = p.SqlInstances;
            // A specific kind from this read is kept; only Other or the default value is replaced.
            d.Kind = d.Kind == DeviceKind.Other || d.Kind == default ? p.Kind : d.Kind;
            // Keep the identity the rest of the inventory already knows it by, or the next
            // scan sees this box as new again.
            d.Key = p.Key;
        }
    }
}
