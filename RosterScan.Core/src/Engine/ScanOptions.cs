/*
 * Inputs for one scan run: required app settings, optional credentials, a device cap, concurrency
 * limits for the ping and detail phases, and a replaceable clock.
 */
using RosterScan.Core.Config;
using RosterScan.Core.Model;

namespace RosterScan.Core.Engine
{
    public sealed class ScanOptions
    {
        public required AppSettings Settings { get; init; }
        public string? WindowsPassword { get; init; }
        public string? SnmpCommunity { get; init; }
        public int? DeviceLimit { get; init; }
        public int PingConcurrency { get; init; } = 64;
        public int DetailConcurrency { get; init; } = 12;
        public Func<DateTime> Now { get; init; } = () => DateTime.UtcNow;
    }
}
