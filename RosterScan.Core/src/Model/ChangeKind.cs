/*
 * Six kinds of change, numbered from zero in declared order.
 */
namespace RosterScan.Core.Model;

public enum ChangeKind
{
    New,
    Gone,
    Back,
    OsChanged,
    SoftwareAdded,
    SoftwareRemoved,
}
