using System.Diagnostics;
using System.Net;
using RosterScan.Core.Engine;
using RosterScan.Core.Net;
using Xunit;

namespace RosterScan.Tests;

/// <summary>Starts the snmpd (stubs/snmp) and slapd (stubs/ad) stand-ins, and stops them after.</summary>
public sealed class StandInServers : IDisposable
{
    public StandInServers()
    {
        Run("snmp", "");
        Run("ad", "");
    }

    public void Dispose()
    {
        Run("snmp", "stop");
        Run("ad", "stop");
    }

    private static void Run(string stub, string arg)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "RosterScan.slnx"))) root = Path.GetDirectoryName(root)!;
        using var p = Process.Start("sh", $"\"{Path.Combine(root, "stubs", stub, "start.sh")}\" {arg}");
        p.WaitForExit();
        // A failed start stops the fixture, so the tests fail here rather than later with
        // timeouts.
        if (p.ExitCode != 0) throw new InvalidOperationException($"stubs/{stub}/start.sh {arg} failed (needs root).");
    }
}

// SnmpClient against snmpd on 127.0.0.5, ActiveDirectoryReader against slapd on 127.0.0.1 (domain "localhost").
public sealed class DeviceReadersTests : IClassFixture<StandInServers>
{
    private static readonly IPAddress Printer = IPAddress.Parse("127.0.0.5");

    [Fact]
    public async Task SnmpReadsDescriptionAndName()
    {
        var info = await new SnmpClient(161, 3000).QueryAsync(Printer, "public-print", CancellationToken.None);

        // Comparing one tuple checks both fields in a single assert, and a null info shows as
        // (null, null) instead of throwing.
        Assert.Equal(("HP LaserJet Pro M404dn, JETDIRECT, FW 002.2049A", "PRN-OFFICE"), (info?.Description, info?.Name));
    }

    [Theory]
    [InlineData(1161, "public-print")] // nothing listens: the port is refused
    [InlineData(161, "wrong")]         // snmpd stays silent: the timeout runs out
    public async Task SnmpWithoutAnswerIsNull(int port, string community)
        => Assert.Null(await new SnmpClient(port, 800).QueryAsync(Printer, community, CancellationToken.None));

    [Fact]
    public async Task DirectoryListsComputersWithTheirFields()
    {
        var computers = await new ActiveDirectoryReader().ListComputersAsync("localhost", CancellationToken.None);

        // slapd answers in the order the entries were added.
        Assert.Equal([
            new DirectoryComputer("localhost", "Windows 11 Pro", new DateTime(2025, 1, 15, 8, 30, 0, DateTimeKind.Utc)),
            new DirectoryComputer("ghost-pc.corp.invalid", "Windows 10 Pro", null),
            new DirectoryComputer("OLD-PC", "Windows 7 Professional", new DateTime(2019, 6, 3, 17, 45, 0, DateTimeKind.Utc))],
            computers);
    }

    [Fact]
    public async Task UnreachableDirectoryBecomesInvalidOperation()
    {
        // No LDAP server listens on 127.0.0.2.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new ActiveDirectoryReader().ListComputersAsync("127.0.0.2", CancellationToken.None));

        // Only part of the message is checked, so the wording around that phrase can change.
        Assert.Contains("Scan setup", ex.Message);
    }
}
