namespace RosterScan.Core.Config;

/// <summary>
/// Where RosterScan keeps its own state. Per user, %LOCALAPPDATA%\SOLMEVIO\RosterScan\,
/// unless ROSTERSCAN_DATA names another folder. The license is the one exception:
/// it lives under ProgramData.
/// </summary>
public static class Paths
{
    public static string Root
    {
        get
        {
            // The variable is read on every access, so a change takes effect for every path
            // derived from Root.
            var overrideRoot = Environment.GetEnvironmentVariable("ROSTERSCAN_DATA");
            // An empty variable counts as unset.
            return string.IsNullOrEmpty(overrideRoot)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", "RosterScan")
                : overrideRoot;
        }
    }

    public static string SettingsFile => Path.Combine(Root, "settings.json");

    /// <summary>
    /// Where the scan account's password is kept, encrypted for the Windows account
    /// that will later read it. See <see cref="CredentialStore"/>.
    /// </summary>
    public static string CredentialFile => Path.Combine(Root, "credentials.dat");
    public static string LogDir => Path.Combine(Root, "Logs");
    public static string ReportDir => Path.Combine(Root, "Reports");
    public static string InventoryFile => Path.Combine(Root, "inventory.json");
    public static string HistoryFile => Path.Combine(Root, "history.json");

    /// <summary>
    /// The license folder: under ProgramData, or beside the other data when
    /// ROSTERSCAN_DATA is set.
    /// </summary>
    public static string LicenseDir
    {
        get
        {
            var overrideRoot = Environment.GetEnvironmentVariable("ROSTERSCAN_DATA");
            // CommonApplicationData is machine-wide, so every user shares one license. The other
            // data is kept per user.
            return string.IsNullOrEmpty(overrideRoot)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RosterScan", "License")
                : Path.Combine(overrideRoot, "License");
        }
    }

    public static string LicenseFile => Path.Combine(LicenseDir, "license.dat");

    public static void EnsureAll()
    {
        // Creating a folder that already exists is a no-op, so this can run on every start.
        foreach (var d in new[] { Root, LogDir, ReportDir, LicenseDir })
            Directory.CreateDirectory(d);
    }
}
