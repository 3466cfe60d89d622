/*
 * Checks how scan results are saved and how the license command line behaves. ScanSavingTests puts
 * a real InventoryStore in a temp folder for each test and builds a ScanService whose Scanner gets
 * one fake that acts as both host probe and directory reader. Each test sets the ping replies and
 * directory accounts by filling Awake and Accounts before calling Run. LicenseCommandTests points
 * ROSTERSCAN_DATA at a temp folder, runs CliApp.RunAsync with captured writers and checks exit
 * codes and text. Both classes delete their folder in Dispose, and the second also restores the
 * variable it changed.
 */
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
    // Answers ping for the listed loopback addresses only; no ports, so no WMI or SNMP is asked.
    private sealed class LoopbackProbe : IHostProbe, IDirectoryReader
    {
        public HashSet<string> Awake { get; } = [];
        public Dictionary<string, string> Accounts { get; } = [];
        /// <summary>
        /// Every account gets the same OS caption and a null third field, so directory entries
        /// differ only by name.
        /// </summary>
        public Task<IReadOnlyList<DirectoryComputer>> ListComputersAsync(string domain, CancellationToken ct)
            => Task.FromResult<IReadOnlyList<DirectoryComputer>>(Accounts.Keys.Select(n => new DirectoryComputer(n, "Windows 11 Pro", null)).ToList());
        public Task<bool> PingAsync(IPAddress a, CancellationToken ct) => Task.FromResult(Awake.Contains(a.ToString()));
        public Task<string?> ReverseDnsAsync(IPAddress a, CancellationToken ct) => Task.FromResult<string?>(null);
        public Task<IReadOnlyList<int>> OpenPortsAsync(IPAddress a, IReadOnlyList<int> ports, CancellationToken ct) => Task.FromResult<IReadOnlyList<int>>([]);
        /// <summary>
        /// An empty address in Accounts makes the host resolve to null; a name that is not in
        /// Accounts would make the Dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public Task<IPAddress?> ResolveAsync(string host, CancellationToken ct) => Task.FromResult(Accounts[host] is "" ? null : IPAddress.Parse(Accounts[host]));
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own uniquely named folder,
    /// which Dispose deletes recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rs-scan-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly LoopbackProbe _probe = new();
    private readonly InventoryStore _store;
    private readonly ScanService _service;
    /// <summary>
    /// The settings object is mutable and a test may change fields such as UseActiveDirectory
    /// before calling Run. The range covers three addresses, and Windows detail reading is off.
    /// </summary>
    private readonly AppSettings _settings = new() { Ranges = ["127.0.0.2-127.0.0.4"], ReadWindowsDetail = false };

    public ScanSavingTests()
    {
        _store = new InventoryStore(Path.Combine(_dir, "inventory.json"), Path.Combine(_dir, "history.json"));
        // The same probe instance goes to Scanner twice, once for each of its two roles.
        _service = new ScanService(new Scanner(_probe, null!, null!, _probe), _store, LifecycleCatalog.BuiltIn);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Every run here is paid; limit is the licensed device count, and passing null lets the runs
    /// in the first test save.
    /// </summary>
    private Task<ScanOutcome> Run(int? limit) => _service.RunAsync(_settings, null, null, paid: true, limit, null, CancellationToken.None);

    [Fact]
    public async Task Paid_scans_save_the_inventory_and_append_changes_from_the_second_run_on()
    {
        _probe.Awake.UnionWith(["127.0.0.2", "127.0.0.3"]);
        var first = await Run(null);
        Assert.True(first.Saved);
        Assert.Equal(["127.0.0.2", "127.0.0.3"], _store.LoadInventory().Devices.Select(d => d.Ip));
        // The first saved run writes an inventory but no history entries.
        Assert.Empty(_store.LoadHistory());

        _probe.Awake.Remove("127.0.0.3");
        _probe.Awake.Add("127.0.0.4");
        // One address has stopped answering and a new one has appeared since the first run.
        var second = await Run(null);
        Assert.True(second.Saved);
        // The inventory keeps all three devices, because the one that went quiet stays in it
        // rather than being dropped.
        Assert.Equal(3, _store.LoadInventory().Devices.Count);
        // Exactly two changes are expected, New before Gone, and each is named by the device's
        // address.
        Assert.Equal([(ChangeKind.New, "127.0.0.4"), (ChangeKind.Gone, "127.0.0.3")],
            _store.LoadHistory().Select(c => (c.Kind, c.DeviceName)));
    }

    [Fact]
    public async Task Directory_accounts_that_answer_nothing_are_kept_offline()
    {
        _probe.Awake.Add("127.0.0.2");
        // Powered off inside and outside the range, and resolving nowhere.
        _probe.Accounts.Add("PC-OFF", "127.0.0.3");
        _probe.Accounts.Add("PC-AWAY", "127.0.0.9");
        // PC-GONE maps to an empty string, which the probe turns into a null address.
        _probe.Accounts.Add("PC-GONE", "");
        (_settings.UseActiveDirectory, _settings.Domain) = (true, "corp");
        var outcome = await Run(null);
        // Devices known only from the directory are listed by account name; the pinged device,
        // whose reverse lookup returns null, is listed by its address.
        Assert.Equal(["127.0.0.2", "PC-AWAY", "PC-GONE", "PC-OFF"], outcome.Inventory.Devices.Select(d => d.DisplayName).OrderBy(n => n));
        // All three accounts are kept as offline directory entries, whether they resolve inside
        // the range, outside it or not at all.
        Assert.Equal(3, outcome.Inventory.Devices.Count(d => d.InActiveDirectory && !d.Online));
    }

    [Fact]
    public async Task A_paid_scan_over_the_licensed_count_is_not_saved()
    {
        _probe.Awake.UnionWith(["127.0.0.2", "127.0.0.3"]);
        // Two devices are found against a limit of one, so the run is not saved and the outcome
        // carries the overage message.
        var outcome = await Run(1);
        Assert.False(outcome.Saved);
        Assert.Contains("The inventory holds 2 devices, more than the 1 your license covers. This scan was not saved.", outcome.Messages);
        // Neither the inventory file nor the history file was written, so the temp folder is still
        // empty.
        Assert.Empty(Directory.GetFiles(_dir));
    }
}

/// <summary>
/// The test changes the process-wide ROSTERSCAN_DATA variable, so it joins the "env" collection,
/// whose tests xUnit runs one at a time.
/// </summary>
[Collection("env")]
public sealed class LicenseCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rs-lic-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// The earlier value, which may be null, is read before the constructor overwrites it, so
    /// Dispose can put it back.
    /// </summary>
    private readonly string? _saved = Environment.GetEnvironmentVariable("ROSTERSCAN_DATA");

    public LicenseCommandTests() => Environment.SetEnvironmentVariable("ROSTERSCAN_DATA", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ROSTERSCAN_DATA", _saved);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Runs the CLI in process and returns the exit code together with everything written to
    /// standard output and standard error.
    /// </summary>
    private static async Task<(int Code, string Out, string Err)> Cli(params string[] args)
    {
        var (o, e) = (new StringWriter(), new StringWriter());
        var code = await CliApp.RunAsync(args, o, e);
        return (code, o.ToString(), e.ToString());
    }

    [Fact]
    public async Task Status_shows_the_free_edition()
    {
        // A freshly created data folder holds no license, so status reports the free edition.
        var (code, output, _) = await Cli("license", "status");
        Assert.Equal(0, code);
        Assert.Contains("Free edition: 50 devices per scan", output);
    }

    /// <summary>
    /// The sent flag says whether the command should get as far as contacting the licensing server;
    /// every case ends with exit code 2.
    /// </summary>
    [Theory]
    [InlineData(true, "trial", "me@example.com")]
    [InlineData(true, "activate", "ABCD-1234", "me@example.com")]
    [InlineData(false, "trial", "not-an-email")]
    public async Task Trial_and_activation_are_refused(bool sent, params string[] args)
    {
        // The collection expression puts "license" in front of the case's own arguments.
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
        // Too few arguments, including none after "license", give exit code 2 and the usage line
        // on the error writer.
        var (code, _, error) = await Cli(args);
        Assert.Equal(2, code);
        Assert.Contains("Use: license status | license trial <email> | license activate <key> <email>", error);
    }
}
