namespace RosterScan.Core.Model;

public sealed class Inventory
{
    public List<Device> Devices { get; set; } = [];
    /// <summary>Null until the first saved scan.</summary>
    public DateTime? LastScanUtc { get; set; }
}

public sealed record Change(DateTime WhenUtc, ChangeKind Kind, string DeviceKey, string DeviceName, string Detail);

public sealed record Finding(Severity Severity, string DeviceName, string Title, string Detail);

/// <summary>What one sweep found, before it is folded into the inventory.</summary>
public sealed class ScanResult
{
    public List<Device> Devices { get; set; } = [];
    /// <summary>Things the user should know about the scan itself, such as an Active Directory failure.</summary>
    public List<string> Notes { get; set; } = [];
    /// <summary>True when the device limit cut the list.</summary>
    public bool Truncated { get; set; }
    public int AddressesChecked { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime FinishedUtc { get; set; }
}
