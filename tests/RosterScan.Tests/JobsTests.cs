/*
 * End-to-end tests of the scan service, the command line and the report builders. Each test gets
 * its own empty data folder through ROSTERSCAN_DATA, set in the constructor and removed in
 * Dispose. The env collection keeps these tests from running beside others that change
 * process-wide variables. The command-line tests go through CliApp.RunAsync with captured output,
 * then read back the files and the stored inventory that the commands leave behind.
 */
using RosterScan.Cli;
using RosterScan.Core.Config;
using RosterScan.Core.Engine;
using RosterScan.Core.Model;
using RosterScan.Core.Reporting;
using RosterScan.Core.Store;
using Xunit;

namespace RosterScan.Tests;

/// <summary>Tests that set ROSTERSCAN_DATA or other process-wide variables run one at a time.</summary>
[CollectionDefinition("env", DisableParallelization = true)]
public class EnvCollection;

[Collection("env")]
public class JobsTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh GUID-named folder, because xUnit makes a new instance for every test,
    /// so no test sees another's inventory.
    /// </summary>
    readonly string _data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rs-jobs-" + Guid.NewGuid().ToString("N"))).FullName;

    public JobsTests() => Environment.SetEnvironmentVariable("ROSTERSCAN_DATA", _data);

    public void Dispose()
    {
        // The variable is cleared before the folder is deleted, so nothing later in the process
        // points at a folder that no longer exists.
        Environment.SetEnvironmentVariable("ROSTERSCAN_DATA", null);
        Directory.Delete(_data, true);
    }

    static async Task<(int Code, string Out, string Err)> Cli(params string[] args)
    {
        // Output and errors go to separate writers, so a test can check the usage text on the
        // error side apart from the normal output.
        var (o, e) = (new StringWriter(), new StringWriter());
        var code = await CliApp.RunAsync(args, o, e);
        return (code, o.ToString(), e.ToString());
    }

    [Fact]
    public async Task ScanService_scans_loopback_and_the_free_edition_saves_nothing()
    {
        var settings = new AppSettings { Ranges = ["127.0.0.1-3"], ReadWindowsDetail = false };
        var outcome = await ScanService.CreateDefault().RunAsync(settings, null, null, paid: false, null, null, CancellationToken.None);
        Assert.Equal(["127.0.0.1", "127.0.0.2", "127.0.0.3"], outcome.Inventory.Devices.Select(d => d.Ip).OrderBy(i => i));
        Assert.All(outcome.Inventory.Devices, d => Assert.True(d.Online));
        Assert.False(outcome.Saved);
        Assert.False(File.Exists(Paths.InventoryFile));
    }

    [Fact]
    public async Task Cli_scan_lists_devices_and_writes_the_reports()
    {
        var (csv, sw, html) = (Path.Combine(_data, "a.csv"), Path.Combine(_data, "s.csv"), Path.Combine(_data, "r.html"));
        var (code, output, _) = await Cli("scan", "--range", "127.0.0.1-3", "--no-wmi", "--csv", csv, "--software-csv", sw, "--html", html);
        Assert.Equal(0, code);
        Assert.Contains("3 device(s): ", output);
        Assert.Contains("(not saved: free edition)", output);
        // The four lines are the header plus one row for each of the three devices.
        Assert.Equal(4, File.ReadAllLines(csv).Length);
        Assert.StartsWith("Software,Publisher", File.ReadAllText(sw));
        Assert.Contains("<h2>Devices</h2>", File.ReadAllText(html));
    }

    [Fact]
    public async Task Cli_refuses_usage_errors()
    {
        Assert.Equal(0, (await Cli("help")).Code);
        Assert.Equal(2, (await Cli()).Code);
        Assert.Equal(2, (await Cli("frobnicate")).Code);
        var wide = await Cli("scan", "--range", "10.0.0.0/8");
        Assert.Equal(2, wide.Code);
        Assert.Contains("the limit is 65,536 per range", wide.Err);
        var none = await Cli("scan");
        Assert.Equal(2, none.Code);
        Assert.Contains("Give --range", none.Err);
        Assert.Equal(2, (await Cli("scan", "--range", "127.0.0.1", "--password", "x")).Code);
    }

    [Fact]
    public async Task Cli_list_and_findings_answer_from_the_stored_inventory()
    {
        // Saving through InventoryStore first gives list and findings an inventory without running
        // a scan.
        new InventoryStore(null, null).SaveInventory(new Inventory { Devices = [
            new Device { Key = "sn:1", Name = "PC-OLD", Ip = "127.0.0.9", Kind = DeviceKind.Computer, Os = "Windows 10 Pro", OsBuild = 19045, Online = true, LastSeenUtc = DateTime.UtcNow }] });

        var list = await Cli("list");
        Assert.Equal(0, list.Code);
        Assert.Contains("PC-OLD", list.Out);
        var csv = Path.Combine(_data, "x.csv");
        Assert.Equal(0, (await Cli("list", "--csv", csv)).Code);
        Assert.Contains("PC-OLD,127.0.0.9,Computer", File.ReadAllText(csv));
        var findings = await Cli("findings");
        // With a High finding present, findings exits with 1 rather than 0.
        Assert.Equal(1, findings.Code);
        Assert.Contains("[High  ] PC-OLD: Operating system past end of support", findings.Out);
    }

    [Fact]
    public void Reports_build_csv_software_csv_html_and_pdf()
    {
        var pc = new Device
        {
            Key = "sn:1", Name = "PC1", Ip = "127.0.0.4", Kind = DeviceKind.Computer, Online = true, Os = "Windows 10 Pro", OsBuild = 19045,
            RamMb = 6144, Software = [new() { Name = "Office", Version = "16", Publisher = "Microsoft" }]
        };
        var input = new ReportInput
        {
            Devices = [pc, new Device { Key = "ip:127.0.0.5", Ip = "127.0.0.5", Kind = DeviceKind.Printer, Description = "LaserJet" }],
            Findings = [new(Severity.High, "PC1", "Operating system past end of support", "since 2025-10-14")],
            Changes = [new(DateTime.UtcNow, ChangeKind.New, "sn:1", "PC1", "Computer")],
        };

        var csv = Reports.BuildCsv(input).Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, csv.Length);
        // The printer row comes first even though the printer is listed second, so the rows are
        // not kept in input order.
        Assert.StartsWith("127.0.0.5,127.0.0.5,Printer,no,LaserJet", csv[1]);
        Assert.Contains(",2025-10-14,", csv[2]);
        // The RamMb of 6144 is expected as 6 in the row, which is 6144 / 1024.
        Assert.Contains(",6,", csv[2]);
        Assert.Equal("Software,Publisher,Devices,Versions\r\nOffice,Microsoft,1,1\r\n", Reports.BuildSoftwareCsv(input.Devices));
        var html = Reports.BuildHtml(input);
        Assert.Contains("<td class=\"High\">High</td>", html);
        Assert.Contains("<h2>Recent changes</h2>", html);
        var pdf = Reports.BuildPdf(input);
        // Only the %PDF signature that opens every PDF file is checked, not the content.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
    }
}
