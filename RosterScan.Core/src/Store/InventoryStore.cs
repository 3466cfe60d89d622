using System.Text.Json;
using RosterScan.Core.Config;
using RosterScan.Core.Model;

namespace RosterScan.Core.Store;

/// <summary>
/// The inventory and its change history, two JSON files written atomically like the settings.
/// </summary>
public sealed class InventoryStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string? _inventoryPath, _historyPath;

    /// <summary>Null paths mean Paths.InventoryFile and Paths.HistoryFile, read on each use so ROSTERSCAN_DATA applies.</summary>
    public InventoryStore(string? inventoryPath, string? historyPath)
    {
        _inventoryPath = inventoryPath;
        _historyPath = historyPath;
    }

    private string InventoryPath => _inventoryPath ?? Paths.InventoryFile;
    private string HistoryPath => _historyPath ?? Paths.HistoryFile;

    /// <summary>An empty inventory when there is no file. A damaged file throws rather than being replaced.</summary>
    public Inventory LoadInventory() => Read<Inventory>(InventoryPath) ?? new Inventory();

    public void SaveInventory(Inventory inventory) => Write(InventoryPath, inventory);

    public List<Change> LoadHistory() => Read<List<Change>>(HistoryPath) ?? [];

    public void AppendHistory(IEnumerable<Change> changes) => Write(HistoryPath, LoadHistory().Concat(changes).ToList());

    public void RemoveDevice(string key)
    {
        var inventory = LoadInventory();
        if (inventory.Devices.RemoveAll(d => d.Key == key) > 0) SaveInventory(inventory);
    }

    private static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) : null;

    private static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
        File.Move(tmp, path, overwrite: true);
    }
}
