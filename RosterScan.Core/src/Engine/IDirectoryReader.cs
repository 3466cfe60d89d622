namespace RosterScan.Core.Engine;

/// <summary>
/// Results depend on what the directory stores.
/// </summary>
public interface IDirectoryReader
{
    /// <summary>Every computer object in the named domain, with the DNS host name the directory
    /// holds for it.</summary>
    Task<IReadOnlyList<DirectoryComputer>> ListComputersAsync(string domain, CancellationToken ct);
}
