/*
 * Bundles a report's inputs; every property has a default, so a caller sets only what it has.
 */
using RosterScan.Core.Config;
using RosterScan.Core.Lifecycle;
using RosterScan.Core.Model;

namespace RosterScan.Core.Reporting;

/// <summary>What a report is built from.</summary>
public sealed class ReportInput
{
    public List<Device> Devices { get; init; } = [];
    public List<Finding> Findings { get; init; } = [];
    public List<Change> Changes { get; init; } = [];
    public LifecycleCatalog Catalog { get; init; } = LifecycleCatalog.BuiltIn;
    /// <summary>
    /// Defaults to the time this input object is constructed, not the time the report is rendered.
    /// </summary>
    public DateTime GeneratedUtc { get; init; } = DateTime.UtcNow;
    public string Title { get; init; } = "Network inventory";
    public string PreparedBy { get; init; } = "RosterScan " + AppInfo.Version;
}
