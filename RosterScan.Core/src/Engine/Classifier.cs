using System.Net;
using RosterScan.Core.Model;
using RosterScan.Core.Net;

namespace RosterScan.Core.Engine;

/// <summary>
/// Decides what kind of device a scan found and the key the inventory knows it by.
/// </summary>
public static class Classifier
{
    /// <summary>Serials firmware ships when the maker never filled one in; they are shared by many boxes.</summary>
    private static readonly HashSet<string> PlaceholderSerials = new(StringComparer.OrdinalIgnoreCase)
    {
        "To be filled by O.E.M.", "Default string", "System Serial Number", "Chassis Serial Number",
        "None", "N/A", "Not Specified", "Not Available", "0123456789"
    };

    private static readonly string[] PrinterWords = ["printer", "laserjet", "officejet", "deskjet", "pagewide", "imagerunner", "workcentre", "bizhub", "ecosys", "mfp"];

    private static readonly int[] PrinterPorts = [9100, 515, 631];

    /// <summary>
    /// The first DNS label, upper-cased, so "pc1.corp.example" and "PC1" match. An address is
    /// not a name: "127.0.0.2" gives "".
    /// </summary>
    public static string ShortName(string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0 || IPAddress.TryParse(name, out _)) return "";
        return name.Split('.')[0].ToUpperInvariant();
    }

    public static bool IsUsableSerial(string serial)
    {
        serial = (serial ?? "").Trim();
        // All zeros ("0", "00000000") is a placeholder too.
        return serial.Trim('0').Length > 0 && !PlaceholderSerials.Contains(serial);
    }

    /// <summary>
    /// WMI decides first, then SNMP, then the open ports.
    /// </summary>
    public static DeviceKind Classify(WindowsDetail? wmi, SnmpInfo? snmp, IReadOnlyCollection<int> ports)
    {
        if (wmi is not null && wmi.Error.Length == 0)
            // ProductType 1 is a workstation; 2 (domain controller) and 3 are servers.
            return wmi.ProductType is 2 or 3 ? DeviceKind.Server : DeviceKind.Computer;
        var printerPort = ports.Any(PrinterPorts.Contains);
        if (snmp is not null)
            return printerPort || PrinterWords.Any(w => snmp.Description.Contains(w, StringComparison.OrdinalIgnoreCase))
                ? DeviceKind.Printer : DeviceKind.NetworkDevice;
        if (ports.Contains(3389) || ports.Contains(135) || ports.Contains(445)) return DeviceKind.Computer;
        return printerPort ? DeviceKind.Printer : DeviceKind.Other;
    }

    /// <summary>
    /// The serial survives a new network card and a new address; the MAC and then the name are
    /// the fallbacks, and the address the last resort.
    /// </summary>
    public static string KeyFor(Device d)
    {
        if (IsUsableSerial(d.Serial)) return "sn:" + d.Serial.Trim();
        if (d.Mac.Length > 0) return "mac:" + d.Mac;
        var name = ShortName(d.Name);
        return name.Length > 0 ? "name:" + name : "ip:" + d.Ip;
    }
}
