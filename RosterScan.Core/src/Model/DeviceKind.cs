/*
 * Five device categories, serialized to JSON by name, not number.
 */
using System.Text.Json.Serialization;

namespace RosterScan.Core.Model;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DeviceKind
{
    Computer,
    Server,
    Printer,
    NetworkDevice,
    Other,
}
