namespace RosterScan.Core.Model;

/// <summary>How serious a finding is. Ordered so a comparison means what it reads.</summary>
public enum Severity
{
    /// <summary>
    /// Comparisons rely on declaration order, so new levels must go in rank order.
    /// </summary>
    Info,
    Low,
    Medium,
    High,
}
