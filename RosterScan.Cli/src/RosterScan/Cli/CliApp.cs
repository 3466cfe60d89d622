/*
 * Turns command-line arguments into one of four commands (scan, list, findings, license) and runs
 * it against Core's scan service, store and license, writing results to the given output writer
 * and problems to the error writer. RunAsync picks the command; Options turns "--name value" pairs
 * into a case-insensitive dictionary; ScanAsync lays those options over the saved settings, takes
 * secrets from environment variables or the credential store, runs the scan and writes any
 * requested reports. Exit codes are 0 for success, 1 when a High finding exists (scan and
 * findings) and 2 for usage errors, scans where no device answered and failed license calls.
 */
using RosterScan.Core.Config;
using RosterScan.Core.Engine;
using RosterScan.Core.Licensing;
using RosterScan.Core.Model;
using RosterScan.Core.Reporting;
using RosterScan.Core.Store;

namespace RosterScan.Cli;

// The command-line front end. It is driven by Core's shared scan service and license, so a scan
// run from here behaves like the one in the window. The free edition lists at most the first 50
// devices and remembers nothing.
public static class CliApp
{
    /// <summary>
    /// Printed for help and when no argument is given.
    /// </summary>
    public const string Usage =
        """
        RosterScan command line

          rosterscan-cli scan [--range <a,b,...>] [--ad [<domain>]] [--user <DOMAIN\user> --password-env <VAR>] [--snmp-env <VAR>] [--no-wmi]
                              [--csv <file>] [--software-csv <file>] [--html <file>] [--pdf <file>]
              Scans the network (read-only, nothing is installed on any device). Ranges: 10.0.0.0/24, 10.0.0.5-10.0.0.40, 10.0.0.5-40 or one address.
              Without --range the ranges saved in the window are used. The free edition lists the first 50 devices and remembers nothing; the PDF needs a trial or license.
          rosterscan-cli list [--csv <file>]        The stored inventory (trial or license).
          rosterscan-cli findings                   What needs attention in the stored inventory.
          rosterscan-cli license status
          rosterscan-cli license trial <email>
          rosterscan-cli license activate <key> <email>
        """;

    /// <summary>
    /// Options that take no value; Options stores "1" for them.
    /// </summary>
    private static readonly HashSet<string> Flags = new(StringComparer.OrdinalIgnoreCase) { "no-wmi" };
    /// <summary>
    /// Every option outside this set is rejected, so a mistyped name fails instead of being
    /// silently ignored.
    /// </summary>
    private static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
        { "range", "ad", "user", "password-env", "snmp-env", "no-wmi", "csv", "software-csv", "html", "pdf" };

    /// <summary>
    /// The service can be passed in; otherwise the default one is created only after the help
    /// check, so help never needs it.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error,
        CancellationToken ct = default, ScanService? service = null)
    {
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            output.WriteLine(Usage);
            // A bare call is treated as a usage error (exit 2), while an explicit help request
            // succeeds (exit 0).
            return args.Length == 0 ? 2 : 0;
        }
        service ??= ScanService.CreateDefault();

        try
        {
            switch (args[0].ToLowerInvariant())
            {
                // args[1..] drops the command word, so each handler sees only its own arguments.
                case "scan": return await ScanAsync(args[1..], output, error, service, ct);
                case "list": return List(args[1..], output, service);
                case "findings": return Findings(output, service);
                case "license": return await LicenseAsync(args[1..], output, error);
                default: return Fail(error, $"Unknown command '{args[0]}'.");
            }
        }
        catch (ArgumentException ex)
        {
            return Fail(error, ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return Fail(error, ex.Message);
        }
    }

    private static int Fail(TextWriter error, string message)
    {
        error.WriteLine(message);
        error.WriteLine("Run 'rosterscan-cli help' for the commands.");
        return 2;
    }

    public static Dictionary<string, string> Options(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException($"Unexpected argument '{args[i]}'.");
            var name = args[i][2..];
            // Names that look like a password or SNMP community get a hint pointing to the
            // environment-variable options.
            if (!Known.Contains(name))
                throw new ArgumentException(name.Contains("password", StringComparison.OrdinalIgnoreCase) || name.Contains("community", StringComparison.OrdinalIgnoreCase)
                    ? $"Unknown option --{name}. Passwords and the SNMP community are never taken from the command line: use --password-env / --snmp-env with an environment variable."
                    : $"Unknown option --{name}.");
            if (Flags.Contains(name)) options[name] = "1";
            else if (name == "ad") options[name] = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : "";
            else
            {
                if (i + 1 >= args.Length) throw new ArgumentException($"--{name} needs a value.");
                options[name] = args[++i];
            }
        }
        return options;
    }

    /// <summary>
    /// The option's value is the name of an environment variable, not the secret itself. Returns
    /// null when the option is absent, and throws when the variable is unset or empty.
    /// </summary>
    private static string? FromEnv(Dictionary<string, string> o, string option)
    {
        if (!o.TryGetValue(option, out var variable)) return null;
        var v = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrEmpty(v)) throw new ArgumentException($"The environment variable {variable} is empty or not set.");
        return v;
    }

    private static async Task<int> ScanAsync(string[] args, TextWriter output, TextWriter error, ScanService service, CancellationToken ct)
    {
        var o = Options(args);
        var settings = SettingsStore.Load();
        if (o.TryGetValue("range", out var range)) settings.Ranges = [.. range.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
        // A bare --ad sets the domain to an empty string.
        if (o.TryGetValue("ad", out var domain)) { settings.UseActiveDirectory = true; settings.Domain = domain; }
        if (o.ContainsKey("no-wmi")) settings.ReadWindowsDetail = false;

        string? wmiPassword = null, snmpCommunity = null;
        if (o.TryGetValue("user", out var user))
        {
            settings.WindowsUser = user;
            // --user without --password-env is an error, because no other source of the password
            // is accepted for a user given here.
            wmiPassword = FromEnv(o, "password-env") ?? throw new ArgumentException("--user needs --password-env <VARIABLE> (the password is never taken from the command line).");
        }
        else if (settings.WindowsUser.Length > 0) wmiPassword = CredentialStore.TryGet("windows", out _);

        if (o.ContainsKey("snmp-env"))
        {
            settings.UseSnmp = true;
            snmpCommunity = FromEnv(o, "snmp-env");
        }
        else if (settings.UseSnmp) snmpCommunity = CredentialStore.TryGet("snmp", out _);

        // With neither ranges nor Active Directory there is nothing to scan.
        if (settings.Ranges.Count == 0 && !settings.UseActiveDirectory)
            throw new ArgumentException("Give --range (or --ad), or save ranges in the RosterScan window first.");

        AppLicense.Initialize();
        var paid = AppLicense.IsPaidEdition;
        // The edition flag and the device limit go to the shared service; the message callback
        // writes to the error writer, not the output writer.
        var outcome = await service.RunAsync(settings, wmiPassword, snmpCommunity, paid, DevicePlan.ScanLimit(),
            error.WriteLine, ct);
        foreach (var m in outcome.Messages) output.WriteLine(m);
        var devices = outcome.Inventory.Devices;
        // An empty result is a failure (exit 2), and no reports are written.
        if (devices.Count == 0) { error.WriteLine("No device answered."); return 2; }

        // Counts every DeviceKind, zeros included, e.g. "3 device(s): 2 Windows, 1 Printer, 0 ..."
        // followed by whether the inventory was saved.
        output.WriteLine($"{devices.Count} device(s): {string.Join(", ", Enum.GetValues<DeviceKind>().Select(k => $"{devices.Count(d => d.Kind == k)} {k}"))}{(outcome.Saved ? "  (saved)" : "  (not saved: free edition)")}");
        // Info-level findings are left out of the console listing but still go into the reports.
        foreach (var f in outcome.Findings.Where(f => f.Severity > Severity.Info))
            output.WriteLine($"  [{f.Severity,-6}] {f.DeviceName}: {f.Title}. {f.Detail}");
        // Only the first 50 changes are printed.
        foreach (var c in outcome.Changes.Take(50))
            output.WriteLine($"  changed: {c.Kind} {c.DeviceName} {c.Detail}");

        // The PDF is paid-only.
        var input = new ReportInput { Devices = devices, Findings = outcome.Findings, Changes = outcome.Changes, Catalog = service.Catalog };
        if (o.TryGetValue("csv", out var csv)) { File.WriteAllText(csv, Reports.BuildCsv(input)); output.WriteLine($"CSV: {csv}"); }
        if (o.TryGetValue("software-csv", out var software)) { File.WriteAllText(software, Reports.BuildSoftwareCsv(devices)); output.WriteLine($"Software CSV: {software}"); }
        if (o.TryGetValue("html", out var html)) { File.WriteAllText(html, Reports.BuildHtml(input)); output.WriteLine($"HTML report: {html}"); }
        // Without a paid edition the PDF is skipped with a note, and the exit code still depends
        // only on findings.
        if (o.TryGetValue("pdf", out var pdf))
        {
            if (!paid) output.WriteLine("The PDF report needs the free trial or a license (rosterscan-cli license trial <email>).");
            else { File.WriteAllBytes(pdf, Reports.BuildPdf(input)); output.WriteLine($"PDF report: {pdf}"); }
        }
        // 1 signals at least one High finding to calling scripts even though the scan succeeded.
        return outcome.Findings.Any(f => f.Severity == Severity.High) ? 1 : 0;
    }

    private static int List(string[] args, TextWriter output, ScanService service)
    {
        var o = Options(args);
        AppLicense.Initialize();
        var inv = service.Store.LoadInventory();
        // An empty store is reported but is not an error (exit 0).
        if (inv.Devices.Count == 0) { output.WriteLine("The stored inventory is empty (the free edition remembers nothing; scan with a trial or license)."); return 0; }
        // With --csv the table goes only to the file; that CSV holds devices and catalog but no
        // findings or changes.
        if (o.TryGetValue("csv", out var csv))
        {
            File.WriteAllText(csv, Reports.BuildCsv(new ReportInput { Devices = inv.Devices, Catalog = service.Catalog }));
            output.WriteLine($"CSV: {csv}"); return 0;
        }
        // Sorted by name ignoring case; devices without an OS show their description instead.
        foreach (var d in inv.Devices.OrderBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase))
            output.WriteLine($"{d.DisplayName,-28} {d.Ip,-16} {d.Kind,-14} {(d.Os.Length > 0 ? d.Os : d.Description),-40} {(d.Online ? "" : "(not answering)")}");
        return 0;
    }

    private static int Findings(TextWriter output, ScanService service)
    {
        // Findings are rebuilt from the stored inventory and current settings at the current UTC
        // time; this command reads no further arguments.
        var list = FindingsEngine.Build(service.Store.LoadInventory().Devices, service.Catalog, SettingsStore.Load(), DateTime.UtcNow);
        foreach (var f in list) output.WriteLine($"[{f.Severity,-6}] {f.DeviceName}: {f.Title}. {f.Detail}");
        if (list.Count == 0) output.WriteLine("Nothing found.");
        return list.Any(f => f.Severity == Severity.High) ? 1 : 0;
    }

    private static async Task<int> LicenseAsync(string[] args, TextWriter output, TextWriter error)
    {
        AppLicense.Initialize();
        // No subcommand gives null and falls to the usage message.
        switch (args.FirstOrDefault()?.ToLowerInvariant())
        {
            case "status":
                output.WriteLine(AppLicense.StatusText());
                output.WriteLine(AppLicense.IsPaidEdition ? "Paid features are on." : "Free edition: 50 devices per scan, nothing remembered.");
                return 0;
            // The when guards require exactly the expected argument count; any other count falls
            // to the usage message.
            case "trial" when args.Length == 2:
            {
                // Progress messages from the license call go to the output writer, and only the
                // failure message goes to the error writer.
                var (ok, message) = await AppLicense.StartTrialAsync(args[1], output.WriteLine);
                if (!ok) { error.WriteLine(message); return 2; }
                output.WriteLine(AppLicense.StatusText());
                return 0;
            }
            case "activate" when args.Length == 3:
            {
                var (ok, message) = await AppLicense.ActivateAsync(args[1], args[2], output.WriteLine);
                if (!ok) { error.WriteLine(message); return 2; }
                output.WriteLine(AppLicense.StatusText());
                return 0;
            }
            default:
                return Fail(error, "Use: license status | license trial <email> | license activate <key> <email>");
        }
    }
}
