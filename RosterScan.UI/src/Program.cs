using Serilog;
using RosterScan.Core.Config;
using RosterScan.Core.Logging;

namespace RosterScan.UI;

// The window's start. Logging is set up as in the CLI, so a failure in the window is logged and
// reported to SOLMEVIO the same way.
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        try
        {
            // The folders must exist before the file sink opens a log in LogDir.
            Paths.EnsureAll();
            Log.Logger = AutoTicketLogging.AddAutoTicket(
                new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .WriteTo.Async(a => a.File(Path.Combine(Paths.LogDir, "RosterScan-.log"),
                        rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14,
                        fileSizeLimitBytes: 1024 * 1024 * 1024,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")),
                "RosterScan_UI", AutoTicketLogging.CurrentVersion()).CreateLogger();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without a writable log folder the window still opens.
        }
        Application.ThreadException += (_, e) => Log.Error(e.Exception, "UI.Unhandled");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Error(e.ExceptionObject as Exception, "UI.Unhandled (background)");
            // The process ends after this handler, so the finally below never runs.
            if (e.IsTerminating) Log.CloseAndFlush();
        };
        try
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
        catch (Exception ex)
        {
            // Under Mono an exception in a timer tick leaves Application.Run instead of reaching
            // ThreadException, and the finally below would close the log before it is written.
            Log.Error(ex, "UI.Unhandled");
        }
        finally
        {
            // The async sink buffers events; without this the last ones, such as a crash, are lost.
            Log.CloseAndFlush();
        }
    }
}
