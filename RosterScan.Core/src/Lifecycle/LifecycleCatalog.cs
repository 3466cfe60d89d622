namespace RosterScan.Core.Lifecycle;

/// <summary>
/// One row of the table: an OS name part, the build it applies to (0 = any build), and for
/// Windows 11 whether it is the Enterprise/Education date.
/// </summary>
public sealed record LifecycleEntry(string Os, int Build, bool Enterprise, DateTime Date);

/// <summary>
/// Microsoft's published end-of-support dates for what a small office meets.
/// </summary>
public sealed class LifecycleCatalog
{
    public string Version { get; }
    private readonly List<LifecycleEntry> _entries;

    public LifecycleCatalog(string version, List<LifecycleEntry> entries)
    {
        Version = version;
        _entries = entries;
    }

    public static LifecycleCatalog BuiltIn { get; } = new("2025-10", [
        // Windows 11 ends per feature update, and Enterprise/Education a year after Home/Pro.
        ..W11(22000, "2023-10-10", "2024-10-08"), ..W11(22621, "2024-10-08", "2025-10-14"),
        ..W11(22631, "2025-11-11", "2026-11-10"), ..W11(26100, "2026-10-13", "2027-10-12"),
        ..W11(26200, "2027-10-12", "2028-10-10"),
        new("Windows 10", 0, false, D("2025-10-14")),
        new("Windows 8.1", 0, false, D("2023-01-10")),
        new("Windows 7", 0, false, D("2020-01-14")),
        // "Server 2008" also covers 2008 R2, and "Server 2012" 2012 R2: they ended together.
        new("Windows Server 2008", 0, false, D("2020-01-14")),
        new("Windows Server 2012", 0, false, D("2023-10-10")),
        new("Windows Server 2016", 0, false, D("2027-01-12")),
        new("Windows Server 2019", 0, false, D("2029-01-09")),
        new("Windows Server 2022", 0, false, D("2031-10-14")),
        new("Windows Server 2025", 0, false, D("2034-10-10")),
    ]);

    /// <summary>
    /// The entry for an OS name as WMI or the directory gives it ("Windows 11 Pro") and its build,
    /// or null when the table does not know it. A Windows 11 with no build read is not guessed.
    /// </summary>
    public LifecycleEntry? ForOs(string os, int build)
    {
        var enterprise = os.Contains("Enterprise", StringComparison.OrdinalIgnoreCase) || os.Contains("Education", StringComparison.OrdinalIgnoreCase);
        return _entries.FirstOrDefault(e => os.Contains(e.Os, StringComparison.OrdinalIgnoreCase)
            && (e.Build == 0 || (e.Build == build && e.Enterprise == enterprise)));
    }

    private static LifecycleEntry[] W11(int build, string homePro, string enterprise) =>
        [new("Windows 11", build, false, D(homePro)), new("Windows 11", build, true, D(enterprise))];

    private static DateTime D(string date) => DateTime.ParseExact(date, "yyyy-MM-dd", null);
}
