using System.Text.Json;

namespace RosterScan.Core.Config;

/// <summary>
/// The user's scan settings, one small JSON file with an atomic write. A damaged
/// file is moved aside and replaced with defaults rather than locking the user out
/// of the only screen that configures the scan.
/// </summary>
public sealed class AppSettings
{
    public bool UseActiveDirectory { get; set; }
    public bool UseSnmp { get; set; }
    /// <summary>
    /// An empty list is the default.
    /// </summary>
    public List<string> Ranges { get; set; } = [];
    public string Domain { get; set; } = "";
    public string WindowsUser { get; set; } = "";
    public bool ReadWindowsDetail { get; set; } = true;
    /// <summary>How long between scheduled scans, in hours.</summary>
    public int ScanEveryHours { get; set; } = 24;
    public bool ScheduledScans { get; set; } = true;
    /// <summary>Days since last seen before an address is listed as quiet.</summary>
    public int StaleDays { get; set; } = 30;
    /// <summary>Days since a managed computer contacted the company's own directory
    /// before it is listed as not seen lately. Longer than <see cref="StaleDays"/>.</summary>
    public int AdStaleDays { get; set; } = 90;
}

public static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AppSettings Load(string? path = null)
    {
        path ??= Paths.SettingsFile;
        try
        {
            if (!File.Exists(path)) return new AppSettings();
            // Properties missing from the file keep the defaults set here. A file holding just
            // null also gives defaults.
            var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options);
            return s ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // A file the app cannot make sense of is set aside, not deleted: the
            // next write proceeds with defaults and the odd file stays for whoever
            // looks at a failed install afterwards.
            try { File.Move(path, path + ".damaged", overwrite: true); } catch (IOException) { }
            // An earlier .damaged copy is overwritten.
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= Paths.SettingsFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A write to a temporary file followed by a move means a crash mid-write never leaves a
        // half-written settings file.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
        File.Move(tmp, path, overwrite: true);
    }
}
