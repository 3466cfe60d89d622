namespace RosterScan.Core.Updates;

/// <summary>One row of the notice bar.</summary>
public sealed class UpdateNotice
{
    public UpdateNoticeKind Kind { get; init; }
    public string Text { get; init; } = "";
    /// <summary>The version the notice speaks of: the newest release, or the security minimum.</summary>
    public string Version { get; init; } = "";
    public string? ReleaseNotesUrl { get; init; }
    /// <summary>True while this copy is not in Ratchet.</summary>
    public bool OfferAddToRatchet { get; init; }
}
