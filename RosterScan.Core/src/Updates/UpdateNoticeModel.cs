/*
 * Turns the Ratchet service's update check into at most two bar notices, filtered by the user's
 * choices, and persists those choices. ForProduct loads the choices once from updates.json under
 * Paths.Root. CheckAsync asks the service unless a machine policy turns checks off, and NoticesFor
 * compares its result with the running version and the choices. SkipVersion, SetMessages, the
 * reminder methods and AddToRatchetAsync each change one choice in memory and rewrite the whole
 * file through Save, so the next NoticesFor call sees the change without reloading.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using RosterScan.Core.Config;
using SOLMEVIO.Tools.Ratchet;

namespace RosterScan.Core.Updates;

/// <summary>
/// What the update bar shows: the Ratchet service's answer less what the user has waved away.
/// The user's choices are kept in updates.json beside settings.json.
/// </summary>
public sealed class UpdateNoticeModel
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    // A link ends before trailing punctuation, so "see https://x/y." opens https://x/y.
    private static readonly Regex Link = new(@"https?://\S*[^\s.,;:!?)\]'""]", RegexOptions.IgnoreCase);

    private readonly string _version;
    private readonly string _path;
    private readonly Choices _choices;

    private UpdateNoticeModel(string version, string path, Choices choices) => (_version, _path, _choices) = (version, path, choices);

    public static UpdateNoticeModel ForProduct(string version)
    {
        // The path is computed once here and kept for the model's lifetime.
        var path = Path.Combine(Paths.Root, "updates.json");
        Choices? choices = null;
        // A damaged file only costs the user's choices, not the window.
        try { if (File.Exists(path)) choices = JsonSerializer.Deserialize<Choices>(File.ReadAllText(path), Options); }
        catch (JsonException) { }
        // A missing file, a JsonException, or a file holding JSON null all start from default
        // choices.
        return new(version, path, choices ?? new Choices());
    }

    public bool MessagesOff => _choices.MessagesOff;

    /// <summary>Null when an administrator's policy turns checks off or the service cannot be reached.</summary>
    public async Task<RatchetRelease?> CheckAsync() =>
        ChecksDisabled() ? null : await new RatchetClient("RosterScan", _version).CheckAsync();

    public IReadOnlyList<UpdateNotice> NoticesFor(RatchetRelease? result)
    {
        if (result is null) return [];
        var mine = Version.Parse(_version);
        var notes = result.ReleaseNotes;
        List<UpdateNotice> notices = [];
        // A newer release is offered unless messages are off or the user skipped exactly that
        // version string. With 1.0.0 running, 1.2.0 newest and "1.1.0" skipped, the notice still
        // shows.
        if (result.Newest > mine && !_choices.MessagesOff && _choices.SkippedVersion != result.Newest.ToString())
            notices.Add(new()
            {
                Kind = UpdateNoticeKind.NewVersion,
                Version = result.Newest.ToString(),
                Text = $"RosterScan {result.Newest} is available" + (notes is null ? "." : $": {notes}"),
                ReleaseNotesUrl = notes,
            });
        // The security reminder ignores MessagesOff. It waits only for ReminderOff or
        // RemindAfterUtc, whose default of DateTime.MinValue lets the first reminder show at once.
        if (mine < result.Minimum && !_choices.ReminderOff && DateTime.UtcNow >= _choices.RemindAfterUtc)
            notices.Add(new()
            {
                Kind = UpdateNoticeKind.Ratchet,
                Version = result.Minimum.ToString(),
                Text = $"RosterScan {_version} is below the security minimum {result.Minimum}; please update to {result.Newest}.",
                OfferAddToRatchet = !_choices.InRatchet,
            });
        return notices;
    }

    public void SkipVersion(UpdateNotice notice) => Save(() => _choices.SkippedVersion = notice.Version);

    public void SetMessages(bool on) => Save(() => _choices.MessagesOff = !on);

    public void ReminderShown() => Save(() => _choices.RemindAfterUtc = DateTime.UtcNow.AddDays(7));

    public void DontShowReminderAgain() => Save(() => _choices.ReminderOff = true);

    public async Task<(bool Ok, string Message)> AddToRatchetAsync()
    {
        var (ok, message) = await new RatchetClient("RosterScan", _version).EnrollAsync();
        // Only a successful enrollment is remembered, which stops later reminders offering to add
        // this copy.
        if (ok) Save(() => _choices.InRatchet = true);
        return (ok, message);
    }

    public static IEnumerable<(int From, int Length, string Url)> LinksIn(string text) =>
        Link.Matches(text).Cast<Match>().Select(m => (m.Index, m.Length, m.Value));

    public static bool IsWebLink(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static bool ChecksDisabled()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\SOLMEVIO\RosterScan");
        // A DWORD policy value reads back as int; a missing key, another value type, or zero
        // leaves checks on.
        return key?.GetValue("DisableUpdateChecks") is int v && v != 0;
    }

    /// <summary>
    /// The change is applied to the in-memory choices before the write, so the session keeps it
    /// even if writing the file throws.
    /// </summary>
    private void Save(Action change)
    {
        change();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Temporary file then move, as SettingsStore does: a crash mid-write keeps the old choices.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_choices, Options));
        File.Move(tmp, _path, overwrite: true);
    }

    private sealed class Choices
    {
        public string SkippedVersion { get; set; } = "";
        public bool MessagesOff { get; set; }
        /// <summary>When the Ratchet reminder is next due.</summary>
        public DateTime RemindAfterUtc { get; set; }
        public bool ReminderOff { get; set; }
        public bool InRatchet { get; set; }
    }
}
