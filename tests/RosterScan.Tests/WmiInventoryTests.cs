/*
 * Tests WmiInventory.ReadAsync against a JSON file per host, named after the host and found in the
 * folder given by ROSTERSCAN_WMI_HOSTS. The file holds the expected credentials, WMI class rows
 * and registry values. The constructor writes pc-test.json and sets the variable, and Dispose
 * clears the variable and deletes the folder. One test checks the parsed detail, software list and
 * SQL instances; the other checks that a wrong password or an unknown host comes back as Error
 * text on the result.
 */
using RosterScan.Core.Engine;
using Xunit;

namespace RosterScan.Tests;

// WmiInventory through the System.Management stand-in, which reads <host>.json from ROSTERSCAN_WMI_HOSTS.
[Collection("env")]
public sealed class WmiInventoryTests : IDisposable
{
    /// <summary>
    /// {U} and {W} are short markers for the uninstall registry paths and are expanded in the
    /// constructor. The doubled backslashes stay doubled in the raw string and become single
    /// backslashes once the JSON is read.
    /// </summary>
    private const string Host = """
        { "user": "CORP\\scan", "password": "s3cret",
          "classes": {
            "Win32_ComputerSystem": [ { "Name": "PC-TEST", "TotalPhysicalMemory": 17179869184 } ],
            "Win32_OperatingSystem": [ { "Caption": "Microsoft Windows 10 Pro", "BuildNumber": "19045", "LastBootUpTime": "20250303074500.000000+060" } ],
            "Win32_BIOS": [ { "SerialNumber": "7XK2Q53" } ],
            "Win32_LogicalDisk": [ { "DriveType": 3, "Size": 500107862016 }, { "DriveType": 3, "Size": 500107862016 }, { "DriveType": 2, "Size": 31037849600 } ],
            "Win32_NetworkAdapterConfiguration": [ { "IPEnabled": false, "MACAddress": "3C:58:C2:11:22:33" }, { "IPEnabled": true, "MACAddress": "D0:8E:79:4A:5B:6C" } ] },
          "registry": {
            "{U}\\b": { "DisplayName": "Beta", "DisplayVersion": "2.0" },
            "{U}\\a": { "DisplayName": "Alpha", "DisplayVersion": "1.0" },
            "{U}\\sys": { "DisplayName": "Runtime", "SystemComponent": 1 },
            "{U}\\kb": { "DisplayName": "Update for Beta", "ParentKeyName": "b" },
            "SOFTWARE\\WOW6432Node\\{W}\\a": { "DisplayName": "Alpha", "DisplayVersion": "1.0" },
            "SOFTWARE\\WOW6432Node\\{W}\\a2": { "DisplayName": "Alpha", "DisplayVersion": "1.1" },
            "SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL": { "SQLEXPRESS": "MSSQL15.SQLEXPRESS" },
            "SOFTWARE\\Microsoft\\Microsoft SQL Server\\MSSQL15.SQLEXPRESS\\Setup": { "Version": "15.0.2000.5", "Edition": "Express Edition" } } }
        """;

    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rs-wmi-" + Guid.NewGuid().ToString("N"))).FullName;

    public WmiInventoryTests()
    {
        // {U} has to be replaced first, because its replacement contains {W}, which the second
        // Replace then expands.
        File.WriteAllText(Path.Combine(_dir, "pc-test.json"), Host
            .Replace("{U}", @"SOFTWARE\\{W}").Replace("{W}", @"Microsoft\\Windows\\CurrentVersion\\Uninstall"));
        Environment.SetEnvironmentVariable("ROSTERSCAN_WMI_HOSTS", _dir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ROSTERSCAN_WMI_HOSTS", null);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task ReadsDetailSoftwareAndSqlInstances()
    {
        var d = await new WmiInventory().ReadAsync("pc-test", @"CORP\scan", "s3cret", CancellationToken.None);

        Assert.Equal("", d.Error);
        // The OS caption loses its leading "Microsoft ", and the build number string becomes an
        // int.
        Assert.Equal(("PC-TEST", "Windows 10 Pro", 19045, "7XK2Q53"), (d.Name, d.Os, d.OsBuild, d.Serial));
        // RAM is 17179869184 bytes divided by 1048576, which gives 16384 MB. The 930 matches each
        // DriveType 3 disk's 465.76 GiB cut to 465 and added twice, with the DriveType 2 disk left
        // out. The MAC comes from the IP-enabled adapter, lowercased with the colons removed.
        Assert.Equal((16384L, 930L, "d08e794a5b6c"), (d.RamMb, d.DiskGb, d.Mac));
        // The +060 suffix on the WMI boot time is minutes east of UTC, so one hour is taken off to
        // reach UTC.
        Assert.Equal(new DateTime(2025, 3, 3, 6, 45, 0, DateTimeKind.Utc), d.LastBootUtc);
        // System component and child update left out; the WOW6432Node copy of Alpha 1.0 collapses.
        Assert.Equal(["Alpha 1.0", "Alpha 1.1", "Beta 2.0"], d.Software.Select(s => s.Name + " " + s.Version));
        // The instance name maps to an instance ID, whose Setup key supplies the version and
        // edition.
        var sql = Assert.Single(d.SqlInstances);
        Assert.Equal(("SQLEXPRESS", "15.0.2000.5", "Express Edition"), (sql.Name, sql.Version, sql.Edition));
    }

    [Theory]
    [InlineData("pc-test", "wrong", "Access denied:")]
    [InlineData("pc-gone", "s3cret", "RPC server unavailable:")]
    public async Task FailureBecomesError(string host, string password, string error)
    {
        var d = await new WmiInventory().ReadAsync(host, @"CORP\scan", password, CancellationToken.None);

        // A wrong password maps to an "Access denied:" prefix, and a host with no file maps to
        // "RPC server unavailable:".
        Assert.StartsWith(error, d.Error);
    }
}
