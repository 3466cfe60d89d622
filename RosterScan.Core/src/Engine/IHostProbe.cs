using System.Net;

namespace RosterScan.Core.Engine;

/// <summary>
/// One host's reachability.
/// </summary>
public interface IHostProbe
{
    Task<bool> PingAsync(IPAddress address, CancellationToken ct);

    /// <summary>
    /// Null when the address has no name.
    /// </summary>
    Task<string?> ReverseDnsAsync(IPAddress address, CancellationToken ct);

    /// <summary>
    /// Which of <paramref name="ports"/> accept a connection.
    /// </summary>
    Task<IReadOnlyList<int>> OpenPortsAsync(IPAddress address, IReadOnlyList<int> ports, CancellationToken ct);

    /// <summary>
    /// Forward DNS for what the directory says a computer is called.
    /// </summary>
    Task<IPAddress?> ResolveAsync(string host, CancellationToken ct);
}
