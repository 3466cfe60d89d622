namespace RosterScan.Core.Config;

public static class AppInfo
{
    /// <summary>The build's version (the Version property of the Core project), e.g. "1.0.0".</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version!.ToString(3);
}
