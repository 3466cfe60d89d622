/*
 * Runs one scan. Targets are the unique addresses from the configured ranges plus, when Active
 * Directory is enabled, computer accounts resolved to addresses. Each target is probed
 * concurrently with a ping and one attempt per port in ProbePorts. The responders are capped by
 * the device limit, then read over SNMP and WMI, classified and keyed. Active Directory accounts
 * are matched onto responders by short name, devices sharing a non-address key are merged, and
 * timestamps are set. The seen set is shared by the range and directory steps, so each address is
 * probed at most once.
 */
using System.Net;
using RosterScan.Core.Config;
using RosterScan.Core.Model;
using RosterScan.Core.Net;
using Serilog;

namespace RosterScan.Core.Engine;

/// <summary>
/// One scan: gather targets from the ranges and Active Directory, probe each one, read
/// details from the ones that answer, classify them, and say what the scan knows about
/// Active Directory.
/// </summary>
public sealed class Scanner
{
    /// <summary>The ports worth one attempt during a probe.</summary>
    public static readonly IReadOnlyList<int> ProbePorts = new[] { 135, 445, 3389, 22, 80, 443, 9100, 515, 631 };

    private readonly IHostProbe _probe;
    private readonly ISnmpClient _snmp;
    private readonly IWindowsInventory _windows;
    private readonly IDirectoryReader _directory;

    public Scanner(IHostProbe probe, ISnmpClient snmp, IWindowsInventory windows, IDirectoryReader directory)
    {
        _probe = probe;
        _snmp = snmp;
        _windows = windows;
        _directory = directory;
    }

    public async Task<ScanResult> ScanAsync(ScanOptions o, Action<string>? progress, CancellationToken ct)
    {
        var s = o.Settings;
        var result = new ScanResult { StartedUtc = o.Now() };
        progress ??= _ => { };

        // ---- Targets ----------------------------------------------------------
        var targets = new List<(IPAddress Ip, string? Hint)>();
        // Addresses are compared as strings. A range address also resolved from an account stays a
        // single target with no name hint, because the range entry is added first.
        var seen = new HashSet<string>();
        foreach (var ip in IpRange.Expand(s.Ranges))
            if (seen.Add(ip.ToString())) targets.Add((ip, null));

        var adOnly = new List<Device>();
        var adByName = new Dictionary<string, DirectoryComputer>();
        // Accounts that resolved, by address: listed as Active Directory only if the address answers nothing.
        var adResolved = new List<(string Ip, Device Account)>();

        if (s.UseActiveDirectory)
        {
            progress("Reading Active Directory...");
            try
            {
                var computers = await _directory.ListComputersAsync(s.Domain, ct).ConfigureAwait(false);
                // This is keyed by short name, so a later account with the same short name
                // replaces the earlier one.
                foreach (var c in computers) adByName[Classifier.ShortName(c.Name)] = c;

                // At most 32 name lookups run at a time, and the results come back in the order of
                // computers.
                var resolved = await RunLimited(computers, 32, async c =>
                    (Computer: c, Ip: await _probe.ResolveAsync(c.Name, ct).ConfigureAwait(false)), ct)
                    .ConfigureAwait(false);

                foreach (var (c, ip) in resolved)
                {
                    var account = new Device
                    {
                        Name = c.Name, Os = c.Os, InActiveDirectory = true,
                        AdLastLogonUtc = c.LastLogonUtc, Sources = "AD"
                    };
                    // An account whose address is already a target still goes into adResolved, so
                    // it can be listed as directory-only if that address stays silent. An account
                    // that resolves to nothing is directory-only straight away.
                    if (ip is not null) { if (seen.Add(ip.ToString())) targets.Add((ip, c.Name)); adResolved.Add((ip.ToString(), account)); }
                    else adOnly.Add(account);
                }
                result.Notes.Add($"Active Directory: {computers.Count} computer account(s).");
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is caught here. Its message becomes a note and
                // the scan carries on with the ranges alone.
                result.Notes.Add(ex.Message);
                Log.Warning("Active Directory read failed");
            }
        }

        // This counts unique probe targets only; directory-only accounts are not included.
        result.AddressesChecked = targets.Count;
        if (targets.Count == 0 && adOnly.Count == 0)
        {
            result.Notes.Add("Nothing to scan: add an address range or turn on Active Directory.");
            result.FinishedUtc = o.Now();
            return result;
        }
        progress($"Checking {targets.Count:N0} address(es)...");

        // ---- Which targets are awake ------------------------------------------
        var done = 0;
        var probed = await RunLimited(targets, o.PingConcurrency, async t =>
        {
            var device = await ProbeAddressAsync(t.Ip, t.Hint, ct).ConfigureAwait(false);
            var n = Interlocked.Increment(ref done);
            // Probes finish concurrently, so the counter is incremented atomically, and progress
            // is reported on every 256th completion rather than every one.
            if (n % 256 == 0) progress($"Checked {n:N0} of {targets.Count:N0} addresses...");
            return device;
        }, ct).ConfigureAwait(false);

        // Responders are sorted by numeric address. An address that TryIp cannot read sorts as 0,
        // ahead of the rest.
        var alive = probed
            .Where(d => d is not null)
            .Select(d => d!)
            .OrderBy(d => IpRange.TryIp(d.Ip, out var u) ? u : 0)
            .ToList();
        // A powered-off computer still has its account.
        var answered = new HashSet<string>(alive.Select(d => d.Ip));
        // Resolved accounts whose address gave no answer are appended after the accounts that
        // never resolved.
        adOnly.AddRange(adResolved.Where(a => !answered.Contains(a.Ip)).Select(a => a.Account));

        // Responders fill the cap first and accounts get what is left. For example, with a limit
        // of 50, 45 responders and 10 accounts become 45 and 5, while 60 responders become 50 and
        // 0. Truncated is set only when the total exceeds the limit.
        if (o.DeviceLimit is int limit && alive.Count + adOnly.Count > limit)
        {
            result.Truncated = true;
            alive = alive.Take(limit).ToList();
            adOnly = adOnly.Take(Math.Max(0, limit - alive.Count)).ToList();
        }

        // ---- Details and SNMP, for the ones that answered ---------------------
        progress($"Found {alive.Count:N0} device(s). Reading details...");
        // A null community tells EnrichAsync to skip SNMP.
        var community = s.UseSnmp ? o.SnmpCommunity : null;
        var detailDone = 0;
        await RunLimited(alive, o.DetailConcurrency, async d =>
        {
            await EnrichAsync(d, o, community, ct).ConfigureAwait(false);
            var n = Interlocked.Increment(ref detailDone);
            // Unlike probing, detail progress is reported for every device.
            progress($"Read {n:N0} of {alive.Count:N0} device(s)...");
            return 0;
        }, ct).ConfigureAwait(false);

        // ---- Match Active Directory onto what actually answered ---------------
        foreach (var d in alive)
        {
            // This uses the name as it stands after enrichment, so a name read over WMI or SNMP
            // decides the match.
            if (!adByName.TryGetValue(Classifier.ShortName(d.Name), out var ad)) continue;
            d.InActiveDirectory = true;
            d.AdLastLogonUtc = ad.LastLogonUtc;
            AddSource(d, "AD");
        }
        // Responders got their keys in EnrichAsync; the unanswered accounts get theirs here.
        foreach (var acct in adOnly) acct.Key = Classifier.KeyFor(acct);

        // Only responders are merged; directory-only accounts are appended as they are.
        result.Devices = MergeSameDevice(alive).Concat(adOnly).ToList();

        var now = o.Now();
        foreach (var d in result.Devices)
        {
            d.LastSeenUtc = now;
            d.FirstSeenUtc = now;
            // Every responder has "Ping" or "Ports" in Sources before any "AD" is added, so only
            // the directory-only accounts, whose Sources is exactly "AD", come out offline.
            d.Online = d.Sources != "AD";
        }
        result.FinishedUtc = now;
        return result;
    }

    /// <summary>
    /// Decide whether an address holds a device, and if so what it listens on. One attempt
    /// per useful port instead of a full scan.
    /// </summary>
    private async Task<Device?> ProbeAddressAsync(IPAddress ip, string? hint, CancellationToken ct)
    {
        // Both checks start before either is awaited, so the ping and the port attempts overlap.
        var pingTask = _probe.PingAsync(ip, ct);
        var portsTask = _probe.OpenPortsAsync(ip, ProbePorts, ct);
        var pinged = await pingTask.ConfigureAwait(false);
        var ports = await portsTask.ConfigureAwait(false);

        if (!pinged && ports.Count == 0) return null;

        // The account name hint wins. Reverse DNS is asked only when there is no hint, and the
        // name is an empty string if that finds nothing too.
        var d = new Device
        {
            Ip = ip.ToString(),
            Name = hint ?? await _probe.ReverseDnsAsync(ip, ct).ConfigureAwait(false) ?? "",
            OpenPorts = ports.ToList(),
            Sources = pinged ? "Ping" : ""
        };
        if (ports.Count > 0) AddSource(d, "Ports");
        return d;
    }

    private async Task EnrichAsync(Device d, ScanOptions o, string? community, CancellationToken ct)
    {
        SnmpInfo? snmp = null;
        // The address must parse. Merging into comma-joined addresses happens only later, so here
        // it is still a single address.
        if (!string.IsNullOrEmpty(community) && IPAddress.TryParse(d.Ip, out var ip))
        {
            snmp = await _snmp.QueryAsync(ip, community, ct).ConfigureAwait(false);
            if (snmp is not null)
            {
                AddSource(d, "Snmp");
                d.Description = snmp.Description;
                // The SNMP name is used only when neither the hint nor reverse DNS gave one.
                if (string.IsNullOrEmpty(d.Name) && snmp.Name.Length > 0) d.Name = snmp.Name;
            }
        }

        // Windows detail needs WMI. Only bother when the box looks Windows: RPC open.
        WindowsDetail? wmi = null;
        // WMI is attempted only when the setting is on and port 135 or 445 answered.
        if (o.Settings.ReadWindowsDetail && (d.OpenPorts.Contains(135) || d.OpenPorts.Contains(445)))
        {
            var host = d.Name.Length > 0 ? d.Name : d.Ip;
            wmi = await _windows.ReadAsync(host, o.Settings.WindowsUser, o.WindowsPassword, ct)
                .ConfigureAwait(false);
            // A reverse-DNS name can be stale; fall back to the address.
            if (wmi.Error.Length > 0 && host != d.Ip)
            {
                var byIp = await _windows.ReadAsync(d.Ip, o.Settings.WindowsUser, o.WindowsPassword, ct)
                    .ConfigureAwait(false);
                // The retry by address replaces the first result only if it succeeds; otherwise
                // the first error is kept.
                if (byIp.Error.Length == 0) wmi = byIp;
            }
            if (wmi.Error.Length == 0)
            {
                AddSource(d, "Wmi");
                // Only the name is kept when WMI returns it empty. Every other field is
                // overwritten with whatever WMI returned.
                if (wmi.Name.Length > 0) d.Name = wmi.Name;
                d.Os = wmi.Os;
                d.OsVersion = wmi.OsVersion;
                d.OsBuild = wmi.OsBuild;
                d.Manufacturer = wmi.Manufacturer;
                d.Model = wmi.Model;
                d.Serial = wmi.Serial;
                d.Mac = wmi.Mac;
                d.Cpu = wmi.Cpu;
                d.RamMb = wmi.RamMb;
                d.DiskGb = wmi.DiskGb;
                d.LastBootUtc = wmi.LastBootUtc;
                d.Domain = wmi.Domain;
                d.Software = wmi.Software;
                d.SqlInstances = wmi.SqlInstances;
            }
            else
            {
                d.DetailError = wmi.Error;
            }
        }

        // Classify receives a failed WMI result as it is, or null when WMI was not tried. The key
        // is computed after the name and details are settled.
        d.Kind = Classifier.Classify(wmi, snmp, d.OpenPorts);
        d.Key = Classifier.KeyFor(d);
    }

    /// <summary>
    /// Fold devices that share a key into one row listing every address; devices keyed
    /// only by their address stay apart.
    /// </summary>
    public static List<Device> MergeSameDevice(IEnumerable<Device> devices)
    {
        var result = new List<Device>();
        // GroupBy keeps the order in which keys first appear, so the address sort survives.
        foreach (var group in devices.GroupBy(d => d.Key))
        {
            var first = group.First();
            if (group.Count() > 1 && !group.Key.StartsWith("ip:", StringComparison.Ordinal))
                first.Ip = string.Join(", ", group.Select(d => d.Ip).Distinct());
            result.AddRange(group.Key.StartsWith("ip:", StringComparison.Ordinal) ? group : [first]);
        }
        return result;
    }

    private static void AddSource(Device d, string source)
    {
        // Sources is a comma-separated list. A source already present, ignoring surrounding
        // spaces, is not added again.
        if (!d.Sources.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(source))
            d.Sources = d.Sources.Length == 0 ? source : d.Sources + "," + source;
    }

    /// <summary>Run work with a concurrency limit, keeping the inputs' order.</summary>
    private static async Task<List<TOut>> RunLimited<TIn, TOut>(
        IEnumerable<TIn> items, int concurrency, Func<TIn, Task<TOut>> work, CancellationToken ct)
    {
        // Math.Max keeps a zero or negative concurrency from creating a gate that never opens.
        using var gate = new SemaphoreSlim(Math.Max(1, concurrency));
        return (await Task.WhenAll(items.Select(async item =>
        {
            // The wait is outside the try, so Release runs only after a slot was taken. A
            // cancelled wait throws, and that fault reaches WhenAll.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try { return await work(item).ConfigureAwait(false); }
            finally { gate.Release(); }
        })).ConfigureAwait(false)).ToList();
    }
}
