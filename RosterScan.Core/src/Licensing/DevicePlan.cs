namespace RosterScan.Core.Licensing;

/// <summary>How many devices the license lets a saved inventory hold.</summary>
public static class DevicePlan
{
    /// <summary>The licensed device count, or null on the free edition (the scan caps that itself).</summary>
    public static int? ScanLimit() => AppLicense.Core.DeviceLimit;

    /// <summary>Null when <paramref name="count"/> fits; a null limit means no cap.</summary>
    public static string? Problem(int? limit, int count) =>
        limit is int max && count > max ? $"The inventory holds {count} devices, more than the {max} your license covers." : null;
}
