using RosterScan.Core.Config;
using Serilog;
using Serilog.Events;
using SOLMEVIO.Tools.AutoTicket;

namespace RosterScan.Core.Logging;

/// <summary>Sends every error the program logs to SOLMEVIO's AutoTicket service.</summary>
public static class AutoTicketLogging
{
    // Only errors are reported; warnings stay in the local log.
    public static LoggerConfiguration AddAutoTicket(LoggerConfiguration config, string product, string version) =>
        config.WriteTo.Sink(new AutoTicketSink(product, version), LogEventLevel.Error);

    public static string CurrentVersion() => AppInfo.Version;
}
