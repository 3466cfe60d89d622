namespace RosterScan.Core.Updates;

/// <summary>
/// Members take numbers in order, so inserting one renumbers those after it.
/// </summary>
public enum UpdateNoticeKind
{
    /// <summary>
    /// A newer release is available.
    /// </summary>
    NewVersion,

    /// <summary>
    /// The security minimum has risen past this copy's own version.
    /// </summary>
    Ratchet,
}
