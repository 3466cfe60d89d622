/*
 * Reads one Windows host's inventory remotely over WMI, with nothing installed on that host.
 * ReadAsync runs the blocking Read on a thread-pool thread. Read connects to root\cimv2 for the
 * hardware and OS classes, then to root\default, where StdRegProv reads the uninstall and SQL
 * Server keys under HKLM. Query, Str and ULong turn WQL results into trimmed strings and numbers,
 * with missing properties read as empty or zero; the registry helpers likewise turn a non-zero
 * return into an empty value. Every failure except cancellation ends as a message in
 * WindowsDetail.Error, and any fields filled before the failure are kept.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Serilog;
using RosterScan.Core.Model;

namespace RosterScan.Core.Engine;

/// <summary>
/// What Windows exposes over WMI on its own. No agent on the endpoint, which is the
/// entire reason the product can scan machines that cannot install software. The reads
/// are the cheap, high value classes: identity, OS, disk, and the two registry trees a
/// consultant actually asks about (installed software and SQL instances).
/// </summary>
public sealed class WmiInventory : IWindowsInventory
{
    /// <summary>
    /// The root key handle StdRegProv takes in hDefKey for HKEY_LOCAL_MACHINE; every registry read
    /// here happens under that hive.
    /// </summary>
    private const uint HklmKey = 0x80000002;

    /// <summary>
    /// Passing ct to Task.Run only stops a read that has not started yet; once Read is running, it
    /// checks the token itself between stages.
    /// </summary>
    public Task<WindowsDetail> ReadAsync(string host, string user, string password, CancellationToken ct)
        => Task.Run(() => Read(host, user, password, ct), ct);

    private static WindowsDetail Read(string host, string user, string password, CancellationToken ct)
    {
        // Created outside the try so the catch blocks can set Error on the same object, and
        // whatever was read before the failure is still returned.
        var d = new WindowsDetail();
        try
        {
            var local = IsLocal(host);
            // PacketPrivacy encrypts the DCOM traffic that carries the password, and Impersonate
            // lets the provider act as the scan account.
            var opts = new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.PacketPrivacy,
                Timeout = TimeSpan.FromSeconds(15),
            };
            // WMI rejects explicit credentials on a local connection, so the local machine is read
            // as the calling account.
            if (!local && !string.IsNullOrWhiteSpace(user))
            {
                opts.Username = user;
                opts.Password = password ?? "";
            }
            var scope = new ManagementScope($@"\\{host}\root\cimv2", opts);
            // An unreachable or denied host throws here, before any field is set.
            scope.Connect();

            foreach (var o in Query(scope, "SELECT Name, Manufacturer, Model, TotalPhysicalMemory, Domain FROM Win32_ComputerSystem"))
            {
                d.Name = Str(o, "Name");
                d.Manufacturer = Str(o, "Manufacturer");
                d.Model = Str(o, "Model");
                d.Domain = Str(o, "Domain");
                // Bytes become whole megabytes, rounded down: 17,179,869,184 bytes gives 16384.
                d.RamMb = (long)(ULong(o, "TotalPhysicalMemory") / (1024 * 1024));
            }
            // Cancellation is checked between stages because a single WMI query cannot be
            // interrupted.
            ct.ThrowIfCancellationRequested();

            foreach (var o in Query(scope, "SELECT Caption, Version, BuildNumber, ProductType, LastBootUpTime FROM Win32_OperatingSystem"))
            {
                // For example, "Microsoft Windows 11 Pro" becomes "Windows 11 Pro".
                d.Os = Str(o, "Caption").Replace("Microsoft ", "").Trim();
                d.OsVersion = Str(o, "Version");
                // An unparsable build number leaves OsBuild at 0.
                _ = int.TryParse(Str(o, "BuildNumber"), out var build);
                d.OsBuild = build;
                d.ProductType = (int)ULong(o, "ProductType");
                var boot = Str(o, "LastBootUpTime");
                // The converter reads the CIM datetime string into local time, and ToUniversalTime
                // stores it as UTC.
                if (boot.Length > 0)
                    d.LastBootUtc = ManagementDateTimeConverter.ToDateTime(boot).ToUniversalTime();
            }

            foreach (var o in Query(scope, "SELECT SerialNumber FROM Win32_BIOS"))
                d.Serial = Str(o, "SerialNumber");
            // Only the first processor's name is kept, so on a multi-socket machine the others are
            // ignored.
            foreach (var o in Query(scope, "SELECT Name FROM Win32_Processor"))
            {
                d.Cpu = Str(o, "Name");
                break;
            }
            // Only fixed local disks are counted. Each size is truncated to whole gibibytes before
            // summing, so two 500,107,862,016-byte disks give 465 + 465 = 930.
            d.DiskGb = Query(scope, "SELECT Size FROM Win32_LogicalDisk WHERE DriveType = 3")
                .Sum(o => (long)(ULong(o, "Size") / (1024UL * 1024 * 1024)));
            // The first IP-enabled adapter that has a MAC is used, stored lowercase without
            // colons: "00:1A:2B:3C:4D:5E" becomes "001a2b3c4d5e".
            foreach (var o in Query(scope, "SELECT MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE"))
            {
                var mac = Str(o, "MACAddress");
                if (mac.Length == 0) continue;
                d.Mac = mac.Replace(":", "").ToLowerInvariant();
                break;
            }

            ct.ThrowIfCancellationRequested();
            // StdRegProv lives in a separate namespace, which needs its own connection with the
            // same options.
            var regScope = new ManagementScope($@"\\{host}\root\default", opts);
            regScope.Connect();
            using var reg = new ManagementClass(regScope, new ManagementPath("StdRegProv"), null);
            // The 64-bit and 32-bit uninstall trees both feed the same list.
            ReadSoftware(reg, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", d.Software, ct);
            ReadSoftware(reg, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", d.Software, ct);
            // A program listed in both trees with the same name and version appears once. The same
            // name with different versions stays as separate rows, sorted by name ignoring case.
            d.Software = d.Software
                .GroupBy(s => (s.Name, s.Version))
                .Select(g => g.First())
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            ReadSqlInstances(reg, d.SqlInstances);
        }
        catch (OperationCanceledException) { throw; }
        catch (UnauthorizedAccessException)
        {
            // Cancellation is rethrown above so the caller's sweep stops; each exception type
            // below becomes an Error message instead.
            d.Error = "Access denied: the scan account needs local administrator rights (or WMI remote access) on this computer.";
        }
        catch (ManagementException ex)
        {
            // Only AccessDenied gets the plain-language message; any other status shows its
            // ManagementStatus name.
            d.Error = ex.ErrorCode == ManagementStatus.AccessDenied
                ? "Access denied: the scan account needs local administrator rights (or WMI remote access) on this computer."
                : "WMI error: " + ex.ErrorCode;
        }
        catch (COMException ex)
        {
            // DCOM failures arrive as COMException. The HRESULT is compared as unsigned, and
            // unrecognised codes are shown as eight uppercase hex digits.
            d.Error = (uint)ex.HResult switch
            {
                0x80070005 => "Access denied: the scan account needs local administrator rights (or WMI remote access) on this computer.",
                0x800706BA => "RPC server unavailable: a firewall blocks WMI/DCOM (port 135 and the dynamic RPC ports) or the computer is off.",
                _ => "WMI could not be read (error 0x" + ((uint)ex.HResult).ToString("X8", CultureInfo.InvariantCulture) + ")."
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or PlatformNotSupportedException)
        {
            d.Error = "WMI could not be read: " + ex.GetType().Name;
            // Only the exception type is logged, not the host or the message.
            Log.Warning("WMI read failed for a host: {Type}", ex.GetType().Name);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            d.Error = "WMI could not be read: " + ex.GetType().Name;
            Log.Warning("WMI read failed for a host: {Type}", ex.GetType().Name);
        }
        return d;
    }

    private static bool IsLocal(string host)
        => host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
           || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
           || host == "127.0.0.1" || host == ".";

    private static List<ManagementBaseObject> Query(ManagementScope scope, string wql)
    {
        var q = new ObjectQuery(wql);
        // With ReturnImmediately false the query waits for the full result set. ToList
        // materialises the results before the searcher is disposed.
        using var s = new ManagementObjectSearcher(scope, q, new System.Management.EnumerationOptions { ReturnImmediately = false, Timeout = TimeSpan.FromSeconds(20) });
        return s.Get().Cast<ManagementBaseObject>().ToList();
    }

    private static string Str(ManagementBaseObject o, string name)
        => (o[name]?.ToString() ?? "").Trim();

    /// <summary>
    /// Convert accepts whatever boxed numeric type the property carries.
    /// </summary>
    private static ulong ULong(ManagementBaseObject o, string name)
        => o[name] is null ? 0 : Convert.ToUInt64(o[name], CultureInfo.InvariantCulture);

    private static string[] EnumKeys(ManagementClass reg, string path)
    {
        // Subkeys are enumerated through an StdRegProv method call, since that class has no typed
        // API.
        var p = reg.GetMethodParameters("EnumKey");
        p["hDefKey"] = HklmKey;
        p["sSubKeyName"] = path;
        var r = reg.InvokeMethod("EnumKey", p, null);
        // ReturnValue 0 is success. 2 just means the key is not there, which is
        // normal on machines with nothing from WOW6432Node and not really news.
        return (uint)r["ReturnValue"] == 0
            ? (string[])r["sNames"] ?? []
            : [];
    }

    private static string GetString(ManagementClass reg, string path, string value)
    {
        var p = reg.GetMethodParameters("GetStringValue");
        p["hDefKey"] = HklmKey;
        p["sSubKeyName"] = path;
        p["sValueName"] = value;
        var r = reg.InvokeMethod("GetStringValue", p, null);
        // A missing key or value, or any other failure code, reads as an empty string.
        return (uint)r["ReturnValue"] == 0 ? ((string?)r["sValue"] ?? "").Trim() : "";
    }

    private static uint GetDword(ManagementClass reg, string path, string value)
    {
        var p = reg.GetMethodParameters("GetDWORDValue");
        p["hDefKey"] = HklmKey;
        p["sSubKeyName"] = path;
        p["sValueName"] = value;
        var r = reg.InvokeMethod("GetDWORDValue", p, null);
        // A missing or unreadable value comes back as 0.
        return (uint)r["ReturnValue"] == 0 ? (uint)r["uValue"] : 0;
    }

    private static void ReadSoftware(ManagementClass reg, string root, List<SoftwareItem> into, CancellationToken ct)
    {
        foreach (var key in EnumKeys(reg, root))
        {
            // The token is checked once per key because each key costs up to five remote calls.
            ct.ThrowIfCancellationRequested();
            var path = root + "\\" + key;
            var name = GetString(reg, path, "DisplayName");
            // Entries without a DisplayName are skipped.
            if (name.Length == 0) continue;
            // Hotfixes and system components are noise in an inventory, and the
            // uninstall entry for a child component has a parent. Neither belongs
            // on a document a company will receive.
            if (GetDword(reg, path, "SystemComponent") == 1) continue;
            if (GetString(reg, path, "ParentKeyName").Length > 0) continue;
            into.Add(new SoftwareItem
            {
                Name = name,
                Version = GetString(reg, path, "DisplayVersion"),
                Publisher = GetString(reg, path, "Publisher"),
            });
        }
    }

    private static void ReadSqlInstances(ManagementClass reg, List<SqlInstanceInfo> into)
    {
        const string root = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        // Under this key, each value name is an instance name, and its data names that instance's
        // own folder.
        var p = reg.GetMethodParameters("EnumValues");
        p["hDefKey"] = HklmKey;
        p["sSubKeyName"] = root;
        var r = reg.InvokeMethod("EnumValues", p, null);
        // A missing key or an empty value list leaves the list untouched.
        if ((uint)r["ReturnValue"] != 0 || r["sNames"] is not string[] names) return;
        foreach (var inst in names)
        {
            // The folder name found here leads to Setup, which holds Version and Edition.
            var key = GetString(reg, root, inst);
            if (key.Length == 0) continue;
            var setup = $@"SOFTWARE\Microsoft\Microsoft SQL Server\{key}\Setup";
            into.Add(new SqlInstanceInfo
            {
                // The instance name is how an instance is addressed, "MSSQLSERVER"
                // stands for the default one, so it is left alone.
                Name = inst,
                Version = GetString(reg, setup, "Version"),
                Edition = GetString(reg, setup, "Edition"),
            });
        }
    }
}
