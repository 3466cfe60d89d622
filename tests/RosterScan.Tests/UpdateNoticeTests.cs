/*
 * Tests update notices against a local JSON feed. The constructor points ROSTERSCAN_DATA at a temp
 * folder and RATCHET_FEED at a feed.json inside it. Feed writes that file with a newest version, a
 * fixed minimum of 1.1.0 and a notes link, and Dispose restores both variables. Each check builds
 * an UpdateNoticeModel for an installed version, awaits CheckAsync and passes the result to
 * NoticesFor. Choices saved through one model, such as a skipped version, messages off or
 * enrolment, are seen by models created later, and one test edits updates.json in the data folder
 * directly.
 */
using RosterScan.Core.Updates;
using Xunit;

namespace RosterScan.Tests;

[Collection("env")]
public sealed class UpdateNoticeTests : IDisposable
{
    private const string Notes = "https://127.0.0.1/rosterscan/1.2.0";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "rs-updates-" + Guid.NewGuid().ToString("N"));
    private readonly string? _data = Environment.GetEnvironmentVariable("ROSTERSCAN_DATA");
    private readonly string? _feed = Environment.GetEnvironmentVariable("RATCHET_FEED");

    public UpdateNoticeTests()
    {
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable("ROSTERSCAN_DATA", _dir);
        Environment.SetEnvironmentVariable("RATCHET_FEED", Path.Combine(_dir, "feed.json"));
        // Every test starts with 1.2.0 as the newest version in the feed.
        Feed("1.2.0");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ROSTERSCAN_DATA", _data);
        Environment.SetEnvironmentVariable("RATCHET_FEED", _feed);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The $$ raw string treats single braces as JSON text and double braces as interpolation
    /// holes.
    /// </summary>
    private void Feed(string newest) => File.WriteAllText(Path.Combine(_dir, "feed.json"),
        $$"""{"newest": "{{newest}}", "minimum": "1.1.0", "releaseNotes": "{{Notes}}"}""");

    private static async Task<IReadOnlyList<UpdateNotice>> Notices(string version)
    {
        // A new model is built on each call, so anything the test sees must have been saved to
        // disk by an earlier model.
        var model = UpdateNoticeModel.ForProduct(version);
        return model.NoticesFor(await model.CheckAsync());
    }

    [Fact]
    public async Task Check_lists_the_newer_version_and_the_security_minimum()
    {
        // Installed 1.0.0 is below both the newest version (1.2.0) and the minimum (1.1.0). It
        // gets a NewVersion notice followed by a Ratchet notice, and since it is not enrolled, the
        // Ratchet notice offers enrolment.
        var notices = await Notices("1.0.0");
        Assert.Equal([UpdateNoticeKind.NewVersion, UpdateNoticeKind.Ratchet], notices.Select(n => n.Kind));
        Assert.Equal($"RosterScan 1.2.0 is available: {Notes}", notices[0].Text);
        Assert.Equal(Notes, notices[0].ReleaseNotesUrl);
        Assert.True(notices[1].OfferAddToRatchet);
    }

    [Fact]
    public async Task No_feed_means_no_answer_and_no_enrolment()
    {
        // Without the feed file, the check yields no notices and enrolment reports failure.
        File.Delete(Path.Combine(_dir, "feed.json"));
        var model = UpdateNoticeModel.ForProduct("1.0.0");
        Assert.Empty(model.NoticesFor(await model.CheckAsync()));
        Assert.False((await model.AddToRatchetAsync()).Ok);
    }

    [Fact]
    public async Task Skipped_version_and_messages_off_hide_the_new_version_notice()
    {
        // Already on the newest version, the installed copy gets no notices. At 1.1.0, which meets
        // the minimum, the only notice is the new version, and skipping it hides it for later
        // models too.
        Assert.Empty(await Notices("1.2.0"));
        var model = UpdateNoticeModel.ForProduct("1.1.0");
        model.SkipVersion(Assert.Single(model.NoticesFor(await model.CheckAsync())));
        Assert.Empty(await Notices("1.1.0"));
        // Skipping covers that one version only.
        Feed("1.3.0");
        Assert.Equal("1.3.0", Assert.Single(await Notices("1.1.0")).Version);
        // Turning messages off is saved: a new model reads MessagesOff as true and shows no new
        // version notice.
        model.SetMessages(false);
        Assert.True(UpdateNoticeModel.ForProduct("1.1.0").MessagesOff);
        Assert.Empty(await Notices("1.1.0"));
    }

    [Fact]
    public async Task Ratchet_reminder_follows_enrolment_later_and_never()
    {
        var model = UpdateNoticeModel.ForProduct("1.0.0");
        // Update messages off does not silence the security minimum.
        model.SetMessages(false);
        // Enrolling records the product and the installed version in ratchet-enrolled.json. The
        // Ratchet notice is still shown but no longer offers enrolment.
        Assert.True((await model.AddToRatchetAsync()).Ok);
        Assert.Contains("\"RosterScan\": \"1.0.0\"", File.ReadAllText(Path.Combine(_dir, "ratchet-enrolled.json")));
        Assert.False(Assert.Single(await Notices("1.0.0")).OfferAddToRatchet);
        // After ReminderShown, the reminder is hidden. The test then writes a RemindAfterUtc in
        // the past to make it due again.
        model.ReminderShown();
        Assert.Empty(await Notices("1.0.0"));
        // A week later the reminder is due again.
        File.WriteAllText(Path.Combine(_dir, "updates.json"), """{"MessagesOff": true, "RemindAfterUtc": "2000-01-01T00:00:00Z"}""");
        Assert.Equal(UpdateNoticeKind.Ratchet, Assert.Single(await Notices("1.0.0")).Kind);
        // DontShowReminderAgain hides the reminder even when it is due.
        UpdateNoticeModel.ForProduct("1.0.0").DontShowReminderAgain();
        Assert.Empty(await Notices("1.0.0"));
    }

    [Theory]
    [InlineData("Notes: https://127.0.0.1/a/b.", "https://127.0.0.1/a/b")]
    [InlineData("(see http://127.0.0.1/x?y=1)", "http://127.0.0.1/x?y=1")]
    [InlineData("ftp://127.0.0.1/a and no web link", null)]
    public void LinksIn_leaves_trailing_punctuation_out(string text, string? url)
    {
        // Each link gives a start and length into the text plus the URL itself. A trailing period
        // or closing parenthesis is not part of the link, and an ftp link is not matched at all.
        var links = UpdateNoticeModel.LinksIn(text).ToList();
        Assert.Equal(url is null ? [] : [url], links.Select(l => text.Substring(l.From, l.Length)));
        Assert.All(links, l => Assert.Equal(url, l.Url));
    }

    /// <summary>
    /// Only absolute http or https links count, with the scheme in any case; file, javascript, a
    /// bare path and null are all refused.
    /// </summary>
    [Theory]
    [InlineData("https://127.0.0.1/a", true)]
    [InlineData("HTTP://127.0.0.1", true)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData(null, false)]
    public void IsWebLink_accepts_only_absolute_http_and_https(string? url, bool web) =>
        Assert.Equal(web, UpdateNoticeModel.IsWebLink(url));
}
