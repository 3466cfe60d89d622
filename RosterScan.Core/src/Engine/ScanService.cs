using RosterScan.Core.Config;
using RosterScan.Core.Lifecycle;
using RosterScan.Core.Licensing;
using RosterScan.Core.Model;
using RosterScan.Core.Store;

namespace RosterScan.Core.Engine;

/// <summary>The outcome of one user's scan, ready to hand to a view.</summary>
public sealed record ScanOutcome(
    ScanResult Scan,
    Inventory Inventory,
    List<Change> Changes,
    List<Finding> Findings,
    List<string> Messages,
    bool Saved);

/// <summary>
/// What one user's scan does end to end: run it, fold it into the inventory, write the
/// history, build the findings.
/// </summary>
public sealed class ScanService
{
    private readonly Scanner _scanner;
    private readonly InventoryStore _store;
    private readonly LifecycleCatalog _catalog;

    public ScanService(Scanner scanner, InventoryStore store, LifecycleCatalog catalog)
    {
        _scanner = scanner;
        _store = store;
        _catalog = catalog;
    }

    public static ScanService CreateDefault() => new(
        new Scanner(new NetHostProbe(), new Net.SnmpClient(161, 1200), new WmiInventory(), new ActiveDirectoryReader()),
        new InventoryStore(null, null),
        LifecycleCatalog.BuiltIn);

    public LifecycleCatalog Catalog => _catalog;

    public InventoryStore Store => _store;

    /// <summary>
    /// Run a scan and fold it into the saved inventory.
    /// </summary>
    /// <param name="paid">
    /// Whether the user has a full license. Free is every feature, capped at 50 devices
    /// and not saved. A paid user is held to the number their license covers.
    /// </param>
    /// <param name="deviceLimit">The licensed device count, or null on Free.</param>
    public async Task<ScanOutcome> RunAsync(
        AppSettings settings, string? windowsPassword, string? snmpCommunity,
        bool paid, int? deviceLimit,
        Action<string>? progress, CancellationToken ct, DateTime? nowUtc = null)
    {
        // One instant serves the whole run, so start, finish, first-seen and last-seen times are
        // all equal.
        var now = nowUtc ?? DateTime.UtcNow;
        // Paid scans are not capped here; their licensed count is checked after the merge instead.
        var options = new ScanOptions
        {
            Settings = settings,
            WindowsPassword = windowsPassword,
            SnmpCommunity = snmpCommunity,
            DeviceLimit = paid ? null : 50,
            Now = () => now
        };

        var scan = await _scanner.ScanAsync(options, progress, ct).ConfigureAwait(false);

        var messages = new List<string>(scan.Notes);
        if (scan.Truncated)
            messages.Add("Free edition lists the first 50 devices of a scan. " +
                         "Start the free trial or buy a license to list all of them.");

        var changes = new List<Change>();
        Inventory inventory;
        var saved = false;
        // Free scans are neither merged nor saved, so the inventory is just this scan and there
        // are no changes.
        if (!paid)
        {
            inventory = new Inventory { Devices = scan.Devices, LastScanUtc = now };
        }
        else
        {
            (inventory, changes) = InventoryMerger.Merge(_store.LoadInventory(), scan, now);
            // The license is checked against the whole merged inventory, not only this scan's
            // devices.
            var problem = DevicePlan.Problem(deviceLimit, inventory.Devices.Count);
            if (problem is not null)
            {
                // Refuse rather than file a number the user paid for: an unencrypted setting
                // file can be edited to say anything.
                messages.Add(problem + " This scan was not saved.");
            }
            else
            {
                _store.SaveInventory(inventory);
                // History is written only when something changed, but the inventory is saved
                // either way.
                if (changes.Count > 0) _store.AppendHistory(changes);
                saved = true;
            }
        }

        // Findings are built whether or not the scan was saved.
        var findings = FindingsEngine.Build(inventory.Devices, _catalog, settings, now);
        return new ScanOutcome(scan, inventory, changes, findings, messages, saved);
    }
}
