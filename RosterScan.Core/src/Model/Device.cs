namespace RosterScan.Core.Model;

/// <summary>
/// One device as a scan saw it and the inventory keeps it. Stored as JSON, so renaming a
/// property breaks previously saved files.
/// </summary>
public sealed class Device
{
    /// <summary>The stable identity the inventory matches on (see Classifier.KeyFor).</summary>
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>One address, or several joined by ", " when one device answered on more.</summary>
    public string Ip { get; set; } = "";
    public DeviceKind Kind { get; set; } = DeviceKind.Other;
    public bool Online { get; set; }
    /// <summary>How the scan learned of it, comma-separated: Ping, Ports, Snmp, Wmi, AD.</summary>
    public string Sources { get; set; } = "";
    public List<int> OpenPorts { get; set; } = [];
    /// <summary>The SNMP sysDescr, shown where there is no OS.</summary>
    public string Description { get; set; } = "";
    public string Os { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public int OsBuild { get; set; }
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Mac { get; set; } = "";
    public string Cpu { get; set; } = "";
    public long RamMb { get; set; }
    public long DiskGb { get; set; }
    public DateTime? LastBootUtc { get; set; }
    public string Domain { get; set; } = "";
    public List<SoftwareItem> Software { get; set; } = [];
    public List<SqlInstanceInfo> SqlInstances { get; set; } = [];
    /// <summary>Why the Windows details could not be read, or "".</summary>
    public string DetailError { get; set; } = "";
    public bool InActiveDirectory { get; set; }
    public DateTime? AdLastLogonUtc { get; set; }
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }

    public string DisplayName => Name.Length > 0 ? Name : Ip;
}

public sealed class SoftwareItem
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Publisher { get; set; } = "";
}

public sealed class SqlInstanceInfo
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Edition { get; set; } = "";
}
