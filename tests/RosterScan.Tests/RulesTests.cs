/*
 * Unit tests for the static rules behind a scan: parsing and expanding address ranges, naming,
 * keying and classifying devices, merging a scan into the stored inventory, building findings, and
 * writing CSV cells. The tests call the static entry points directly with hand-built inputs. A
 * fixed UTC instant is passed as now to the merger and to the findings engine, so day thresholds
 * are measured against a known point. Dev builds minimal devices in which only key, name, online
 * state, OS and software vary.
 */
using RosterScan.Core.Config;
using RosterScan.Core.Engine;
using RosterScan.Core.Lifecycle;
using RosterScan.Core.Model;
using RosterScan.Core.Net;
using RosterScan.Core.Reporting;
using Xunit;

namespace RosterScan.Tests;

public class RulesTests
{
    /// <summary>
    /// Fixed instant used as now, so offsets such as minus 31 days land exactly on one side of a
    /// threshold.
    /// </summary>
    static readonly DateTime Now = new(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// A /24 gives 254 hosts, without the network and broadcast addresses, while a /31 keeps both
    /// of its addresses. A dash followed by a bare last octet stays inside the same /24. A dash
    /// between full addresses can cross into the next block: 6 addresses up to .255 plus 3 from .0
    /// to .2 gives 9.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.0/24", 254, "10.0.0.1", "10.0.0.254")]
    [InlineData("10.0.0.4/31", 2, "10.0.0.4", "10.0.0.5")]
    [InlineData("10.0.0.5 - 20", 16, "10.0.0.5", "10.0.0.20")]
    [InlineData("10.0.0.250-10.0.1.2", 9, "10.0.0.250", "10.0.1.2")]
    [InlineData("10.0.0.7", 1, "10.0.0.7", "10.0.0.7")]
    public void IpRange_expands_blocks_dashes_and_single_addresses(string text, int count, string first, string last)
    {
        // The list holds values that ToIp turns back into addresses; the third out value is
        // discarded here.
        Assert.True(IpRange.TryParse(text, out var list, out _));
        Assert.Equal(count, list.Count);
        Assert.Equal(first, IpRange.ToIp(list[0]).ToString());
        Assert.Equal(last, IpRange.ToIp(list[^1]).ToString());
    }

    /// <summary>
    /// Refused inputs: a /8, which is too large; a dash range whose end is below its start; an
    /// incomplete address; a prefix over 32; and empty text.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.0/8")]
    [InlineData("10.0.0.9-5")]
    [InlineData("10.1")]
    [InlineData("10.0.0.0/33")]
    [InlineData("")]
    public void IpRange_refuses_bad_and_oversized_ranges(string text) =>
        Assert.False(IpRange.TryParse(text, out _, out _));

    [Fact]
    public void IpRange_Expand_drops_duplicates_and_reserved_addresses()
    {
        // The single address repeats one from the first range and is dropped, and the 0.x and
        // multicast entries are left out, leaving only the three addresses of the first range.
        var ips = IpRange.Expand(["127.0.0.1-3", "127.0.0.2", "0.0.0.1", "224.0.0.1"]).Select(i => i.ToString());
        Assert.Equal(["127.0.0.1", "127.0.0.2", "127.0.0.3"], ips);
        // TryParse reports bad text by returning false, but Expand throws ArgumentException for
        // it.
        Assert.Throws<ArgumentException>(() => IpRange.Expand(["nonsense"]));
    }

    [Fact]
    public void Classifier_names_keys_and_kinds()
    {
        // ShortName uppercases the first label of a DNS name and returns an empty string for a
        // bare address.
        Assert.Equal("PC1", Classifier.ShortName("pc1.corp.example"));
        Assert.Equal("", Classifier.ShortName("127.0.0.2"));
        // Placeholder text and all-zero serials are not usable, so KeyFor moves on to the next
        // source.
        Assert.False(Classifier.IsUsableSerial("To be filled by O.E.M."));
        Assert.False(Classifier.IsUsableSerial("000000"));
        Assert.True(Classifier.IsUsableSerial("5CG1234XYZ"));

        // KeyFor tries a usable serial, then the MAC, then the short name, then the IP, and
        // prefixes the key with the source it used. A name that is itself an address has an empty
        // short name, so it falls through to the IP.
        Assert.Equal("sn:5CG1", Classifier.KeyFor(new Device { Serial = "5CG1", Mac = "aa", Name = "pc", Ip = "1.2.3.4" }));
        Assert.Equal("mac:aa", Classifier.KeyFor(new Device { Serial = "Default string", Mac = "aa", Name = "pc" }));
        Assert.Equal("name:PC", Classifier.KeyFor(new Device { Name = "pc.corp", Ip = "1.2.3.4" }));
        Assert.Equal("ip:127.0.0.2", Classifier.KeyFor(new Device { Name = "127.0.0.2", Ip = "127.0.0.2" }));

        // A WMI product type decides first: type 3 gives Server even though port 9100 is open, and
        // type 1 gives Computer.
        Assert.Equal(DeviceKind.Server, Classifier.Classify(new WindowsDetail { ProductType = 3 }, null, [9100]));
        Assert.Equal(DeviceKind.Computer, Classifier.Classify(new WindowsDetail { ProductType = 1 }, null, []));
        // A failed WMI read does not decide.
        Assert.Equal(DeviceKind.Printer, Classifier.Classify(new WindowsDetail { Error = "x" }, new SnmpInfo("HP LaserJet", ""), []));
        // Without WMI, the SNMP text decides; without either, ports do: 445 gives Computer, 631
        // Printer, and 80 alone Other.
        Assert.Equal(DeviceKind.NetworkDevice, Classifier.Classify(null, new SnmpInfo("Cisco IOS", "sw1"), [22]));
        Assert.Equal(DeviceKind.Computer, Classifier.Classify(null, null, [445]));
        Assert.Equal(DeviceKind.Printer, Classifier.Classify(null, null, [631]));
        Assert.Equal(DeviceKind.Other, Classifier.Classify(null, null, [80]));
    }

    /// <summary>
    /// Every device built here sits at the same address; OsVersion is filled only when an OS is
    /// given.
    /// </summary>
    static Device Dev(string key, string name, bool online = true, string os = "", params string[] software) => new()
    {
        Key = key, Name = name, Ip = "127.0.0.9", Online = online, Os = os, OsVersion = os.Length > 0 ? "10.0" : "",
        Software = software.Select(s => new SoftwareItem { Name = s }).ToList()
    };

    [Fact]
    public void InventoryMerger_reports_new_gone_back_os_and_software_changes()
    {
        // The stored inventory has A and B online and C offline; the scan sees A with a new OS and
        // one software swap, then C and a new device D.
        var old = new Inventory { Devices = [
            Dev("sn:A", "A", os: "Windows 10 Pro", software: ["Office", "Zoom"]),
            Dev("sn:B", "B"), Dev("sn:C", "C", online: false)] };
        var scan = new ScanResult { Devices = [
            Dev("sn:A", "A", os: "Windows 11 Pro", software: ["Office", "Teams"]),
            Dev("sn:C", "C"), Dev("sn:D", "D")] };

        // Merge returns the new inventory and the list of changes it found.
        var (inv, changes) = InventoryMerger.Merge(old, scan, Now);

        Assert.Equal(["A", "B", "C", "D"], inv.Devices.Select(d => d.Name));
        // B is missing from the scan, so it stays in the inventory marked offline.
        Assert.False(inv.Devices.Single(d => d.Name == "B").Online);
        Assert.Equal(Now, inv.LastScanUtc);
        // The changes are sorted ordinally before comparing, so only the set is checked. Expected:
        // A changes OS, gains Teams and loses Zoom; B is Gone, C is Back and D is New.
        Assert.Equal(
            ["A OsChanged", "A SoftwareAdded Teams", "A SoftwareRemoved Zoom", "B Gone", "C Back", "D New"],
            changes.Select(c => $"{c.DeviceName} {c.Kind}" + (c.Kind is ChangeKind.SoftwareAdded or ChangeKind.SoftwareRemoved ? " " + c.Detail : ""))
                .OrderBy(s => s, StringComparer.Ordinal));
    }

    [Fact]
    public void InventoryMerger_first_scan_has_no_changes_and_a_thin_read_keeps_the_stored_detail()
    {
        // A null stored inventory stands for the first scan, and that merge reports no changes.
        var (_, first) = InventoryMerger.Merge(null, new ScanResult { Devices = [Dev("sn:A", "A")] }, Now);
        Assert.Empty(first);

        var stored = Dev("sn:A", "pc1", os: "Windows 10 Pro", software: ["Office"]);
        var thin = Dev("name:PC1", "PC1");
        // The thin device has a name key rather than the stored serial key, and a name in
        // different case (PC1 against pc1). It still merges into the stored device: the stored
        // key, OS and single software item are kept, and no change is reported.
        var (inv, changes) = InventoryMerger.Merge(new Inventory { Devices = [stored] }, new ScanResult { Devices = [thin] }, Now);
        var d = Assert.Single(inv.Devices);
        Assert.Equal(("sn:A", "Windows 10 Pro", 1), (d.Key, d.Os, d.Software.Count));
        Assert.Empty(changes);
    }

    [Fact]
    public void FindingsEngine_applies_the_thresholds_highest_first()
    {
        // Offline devices cross the 30-day threshold (quiet at 31 days does, recent at 29 does
        // not). Directory logons cross the 90-day threshold (ad at 91 days does).
        var settings = new AppSettings { StaleDays = 30, AdStaleDays = 90 };
        var devices = new List<Device>
        {
            new() { Name = "old", Os = "Windows 7 Professional", Online = true, LastSeenUtc = Now },
            new() { Name = "soon", Os = "Windows Server 2016 Standard", OsBuild = 14393, Online = true, LastSeenUtc = Now },
            new() { Name = "fine", Os = "Windows 11 Enterprise", OsBuild = 26100, Online = true, LastSeenUtc = Now },
            new() { Name = "quiet", Online = false, LastSeenUtc = Now.AddDays(-31) },
            new() { Name = "recent", Online = false, LastSeenUtc = Now.AddDays(-29) },
            new() { Name = "ad", Online = true, LastSeenUtc = Now, AdLastLogonUtc = Now.AddDays(-91) },
            new() { Name = "locked", Online = true, LastSeenUtc = Now, DetailError = "Access denied" },
        };
        var findings = FindingsEngine.Build(devices, LifecycleCatalog.BuiltIn, settings, Now);
        // Findings come out in severity order from High to Info, and fine and recent produce none.
        // Windows 7 gives High, Server 2016 build 14393 gives Medium, the directory and offline
        // ages give Low, and a detail read error gives Info.
        Assert.Equal(["High old", "Medium soon", "Low ad", "Low quiet", "Info locked"],
            findings.Select(f => $"{f.Severity} {f.DeviceName}"));
    }

    /// <summary>
    /// Cells containing a comma or a quote are wrapped in quotes, with inner quotes doubled. A
    /// leading = or - gets an apostrophe, which is added before quoting, as the last case shows.
    /// </summary>
    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("a,b", "\"a,b\"")]
    [InlineData("say \"hi\"", "\"say \"\"hi\"\"\"")]
    [InlineData("=SUM(A1)", "'=SUM(A1)")]
    [InlineData("-1,5", "\"'-1,5\"")]
    public void CsvCell_quotes_and_defuses_formulas(string cell, string expected) =>
        Assert.Equal(expected, Reports.CsvCell(cell));
}
