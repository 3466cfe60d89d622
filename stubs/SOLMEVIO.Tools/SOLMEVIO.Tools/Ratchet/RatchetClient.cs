using System.Text.Json;

namespace SOLMEVIO.Tools.Ratchet;

// Stand-in for the maker's Ratchet client (SOLMEVIO's update service). Here the service is a JSON
// feed file named by RATCHET_FEED, e.g. {"newest": "1.2.0", "minimum": "1.1.0", "releaseNotes":
// "https://..."}; adding a copy to Ratchet records it in ratchet-enrolled.json beside the feed.
// No variable or no feed file means the service cannot be reached.
public sealed class RatchetClient(string product, string version)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static string? Feed =>
        Environment.GetEnvironmentVariable("RATCHET_FEED") is { Length: > 0 } f && File.Exists(f) ? f : null;

    /// <summary>The service's answer for this product; null when it cannot be reached or answers nonsense.</summary>
    public async Task<RatchetRelease?> CheckAsync()
    {
        if (Feed is not { } feed) return null;
        try
        {
            return JsonSerializer.Deserialize<RatchetRelease>(await File.ReadAllTextAsync(feed), Json);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    /// <summary>Records this product and version with the service.</summary>
    public async Task<(bool Ok, string Message)> EnrollAsync()
    {
        if (Feed is not { } feed) return (false, "The Ratchet service could not be reached; try again later.");
        var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(feed))!, "ratchet-enrolled.json");
        var enrolled = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(path)) ?? [] : [];
        enrolled[product] = version;
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(enrolled, Json));
        return (true, $"{product} {version} was added to Ratchet.");
    }
}

/// <summary>The newest release, the lowest version still considered safe, and where the release notes are.</summary>
public sealed record RatchetRelease
{
    public required Version Newest { get; init; }
    public required Version Minimum { get; init; }
    public string? ReleaseNotes { get; init; }
}
