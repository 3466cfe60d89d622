using RosterScan.Core.Model;

namespace RosterScan.Core.Engine;

/// <summary>
/// Cancellation still surfaces as an exception. Every other failure becomes Error.
/// </summary>
public interface IWindowsInventory
{
    /// <summary>Identity, OS, hardware, SQL inventory over WMI. Cancellation-aware and
    /// turns an unreachable or access-denied host into <see cref="WindowsDetail.Error"/>
    /// rather than throwing, so one machine never takes down the rest of a sweep.</summary>
    Task<WindowsDetail> ReadAsync(string host, string user, string password, CancellationToken ct);
}
