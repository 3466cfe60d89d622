using System.Net;
using RosterScan.Cli;
using RosterScan.Core.Config;
using RosterScan.Core.Engine;
using RosterScan.Core.Lifecycle;
using RosterScan.Core.Model;
using RosterScan.Core.Store;
using Xunit;

namespace RosterScan.Tests;

public sealed class ScanSavingTests : IDisposable
{
    // Answers ping for the listed loopback addresses only; no ports, so no WMI, SNMP or AD is asked.
    private sealed class LoopbackProbe : IHostProbe
    {
        public HashSet<string> Awake { get; } = [];
        public Task<bool> PingAsync(IPAddress a, CancellationToken ct) => Task.FromResult(Awake.Contains(a.ToString()));
        public Task<string?> ReverseDnsAsync(IPAddress a, CancellationToken ct) => Task.FromResult<string?>(null);
        public Task<IReadOnlyList<int>> OpenPortsAsync(IPAddress a, IReadOnlyList<int> ports, CancellationToken ct) => Task.FromResult<IReadOnlyList<int>>([]);
        public Task<IPAddress?> ResolveAsync(string host, CancellationToken ct) => Task.FromResult<IPAddress?>(null);
    }

    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rs-scan-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly LoopbackProbe _probe = new();
    private readonly InventoryStore _store;
    private readonly ScanService _service;
    private readonly AppSettings _settings = new() { Ranges = ["127.0.0.2-127.0.0.4"], ReadWindowsDetail = false };

    public ScanSavingTests()
    {
        _store = new InventoryStore(Path.Combine(_dir, "inventory.json"), Path.Combine(_dir, "history.json"));
        _service = new ScanService(new Scanner(_probe, null!, null!, null!), _store, LifecycleCatalog.BuiltIn);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private Task<ScanOutcome> Run(int? limit) => _service.RunAsync(_settings, null, null, paid: true, limit, null, CancellationToken.None);

    [Fact]
    public async Task Paid_scans_save_the_inventory_and_append_changes_from_the_second_run_on()
    {
        _probe.Awake.UnionWith(["127.0.0.2", "127.0.0.3"]);
        var first = await Run(null);
        Assert.True(first.Saved);
        Assert.Equal(["127.0.0.2", "127.0.0.3"], _store.LoadInventory().Devices.Select(d => d.Ip));
        Assert.Empty(_store.LoadHistory());

        _probe.Awake.Remove("127.0.0.3");
        _probe.Awake.Add("127.0.0.4");
        var second = await Run(null);
        Assert.True(second.Saved);
        Assert.Equal(3, _store.LoadInventory().Devices.Count);
        Assert.Equal([(ChangeKind.New, "127.0.0.4"), (ChangeKind.Gone, "127.0.0.3")],
            _store.LoadHistory().Select(c => (c.Kind, c.DeviceName)));
    }

    [Fact]
    public async Task A_paid_scan_over_the_licensed_count_is_not_saved()
    {
        _probe.Awake.UnionWith(["127.0.0.2", "127.0.0.3"]);
        var outcome = await Run(1);
        Assert.False(outcome.Saved);
        Assert.Contains("The inventory holds 2 devices, more than the 1 your license covers. This scan was not saved.", outcome.Messages);
        Assert.Empty(Directory.GetFiles(_dir));
    }
}

[Collection("env")]
public sealed class LicenseCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rs-lic-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string? _saved = Environment.GetEnvironmentVariable("ROSTERSCAN_DATA");

    public LicenseCommandTests() => Environment.SetEnvironmentVariable("ROSTERSCAN_DATA", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ROSTERSCAN_DATA", _saved);
        Directory.Delete(_dir, true);
    }

    private static async Task<(int Code, string Out, string Err)> Cli(params string[] args)
    {
        var (o, e) = (new StringWriter(), new StringWriter());
        var code = await CliApp.RunAsync(args, o, e);
        return (code, o.ToString(), e.ToString());
    }

    [Fact]
    public async Task Status_shows_the_free_edition()
    {
        var (code, output, _) = await Cli("license", "status");
        Assert.Equal(0, code);
        Assert.Contains("Free edition: 50 devices per scan", output);
    }

    [Theory]
    [InlineData(true, "trial", "me@example.com")]
    [InlineData(true, "activate", "ABCD-1234", "me@example.com")]
    [InlineData(false, "trial", "not-an-email")]
    public async Task Trial_and_activation_are_refused(bool sent, params string[] args)
    {
        var (code, output, error) = await Cli(["license", .. args]);
        Assert.Equal(2, code);
        // A malformed address is refused before the licensing server is contacted.
        Assert.Equal(sent, output.Contains("Contacting the licensing server"));
        Assert.Contains(sent ? "refused" : "is not an e-mail address", error);
    }

    [Theory]
    [InlineData("license")]
    [InlineData("license", "trial")]
    [InlineData("license", "activate", "ABCD-1234")]
    public async Task A_wrong_argument_count_prints_the_usage(params string[] args)
    {
        var (code, _, error) = await Cli(args);
        Assert.Equal(2, code);
        Assert.Contains("Use: license status | license trial <email> | license activate <key> <email>", error);
    }
}
