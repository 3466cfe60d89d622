using System.Net;

namespace RosterScan.Core.Net;

/// <summary>
/// A read of one device's SNMP tree.
/// </summary>
public interface ISnmpClient
{
    /// <summary>
    /// The community string is passed through as given.
    /// </summary>
    Task<SnmpInfo?> QueryAsync(IPAddress address, string community, CancellationToken ct);
}
