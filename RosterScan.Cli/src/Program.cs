using Serilog;
using RosterScan.Cli;
using RosterScan.Core.Config;
using RosterScan.Core.Logging;

// Command-line front end for machines where nobody sits at the desk: scripts on a server and
// scheduled tasks. Scan, list, findings and license share their logic with the window through
// RosterScan.Core. license status|trial|activate lets a machine whose window is never opened be
// activated from the command line. Credentials are never taken as command-line arguments, because
// those end up in process listings and in shell history. They come from environment variables or
// from the stored credentials.

try
{
    // The folders must exist before the file sink opens a log in LogDir. If they cannot be
    // created, Log.Logger keeps its default, and every later Log call writes nothing.
    Paths.EnsureAll();
    Log.Logger = AutoTicketLogging.AddAutoTicket(
        new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Async(a => a.File(Path.Combine(Paths.LogDir, "RosterScan-cli-.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")),
        "RosterScan_Cli", AutoTicketLogging.CurrentVersion()).CreateLogger();
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
{
    // Without a writable log folder the command still runs.
}

try
{
    // Exit codes: 0 means done, 1 means a critical finding, 2 means a usage error or a failure.
    return await CliApp.RunAsync(args, Console.Out, Console.Error);
}
catch (Exception ex)
{
    Log.Error(ex, "CLI.Command failed");
    Console.Error.WriteLine("RosterScan stopped because of an unexpected error. It has been reported to SOLMEVIO.");
    return 2;
}
finally
{
    // The async sink buffers events, so without this flush the last entries, including the error
    // above, can be lost.
    Log.CloseAndFlush();
}
