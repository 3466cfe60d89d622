/*
 * Renders one ReportInput in three forms: CSV text for devices and software, a self-contained HTML
 * page, and a landscape PDF laid out with MigraDocCore and rendered by PdfSharpCore. The HTML and
 * PDF builders write the same sections in the same order: summary, findings, operating systems,
 * devices and top software. Both take derived values from EndOfSupportText and SoftwareCounts, and
 * only the HTML adds recent changes. CSV cells are escaped by CsvCell and HTML text by H. Before
 * building a PDF, EnsureFonts sets a process-wide font resolver once.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using RosterScan.Core.Engine;
using RosterScan.Core.Lifecycle;
using RosterScan.Core.Model;
using System.Net;
using System.Text;

namespace RosterScan.Core.Reporting;

public static class Reports
{
    /// <summary>
    /// Shown at the top of both the HTML and the PDF report.
    /// </summary>
    public const string Disclaimer =
        "This report lists what RosterScan could see on the network at the time of the scan. A device that was off, firewalled or outside the scanned " +
        "ranges is not listed, and details the scan account could not read are blank. End-of-support dates come from Microsoft's published lifecycle; check them before you rely on them.";

    /// <summary>
    /// Every text value placed into the HTML goes through this; null becomes an empty string.
    /// </summary>
    static string H(string s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Looks up the catalog entry by OS name and build and formats its date as yyyy-MM-dd. A device
    /// with no OS, or with no catalog match, gives an empty string.
    /// </summary>
    public static string EndOfSupportText(Device d, LifecycleCatalog catalog, DateTime today)
    {
        var os = d.Os.Length > 0 ? catalog.ForOs(d.Os, d.OsBuild) : null;
        return os is null ? "" : os.Date.ToString("yyyy-MM-dd");
    }

    public static string CsvCell(string s)
    {
        s ??= "";
        // Values starting with =, +, -, @, tab or CR get a leading apostrophe, so spreadsheet
        // programs show them as text instead of evaluating them; "=1+1" becomes "'=1+1".
        if (s.Length > 0 && "=+-@\t\r".Contains(s[0])) s = "'" + s;
        // A value that holds a comma, quote or line break is then wrapped in quotes with its inner
        // quotes doubled, so a,"b" becomes "a,""b""".
        return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    public static string BuildCsv(ReportInput input)
    {
        var sb = new StringBuilder();
        // The header has 20 columns, and the cells array below must keep the same count and order.
        sb.Append("Name,IP,Kind,Online,OS,OS version,End of support,Manufacturer,Model,Serial,MAC,CPU,RAM (GB),Disk (GB),Last boot (UTC),SQL Server,First seen (UTC),Last seen (UTC),In AD,Note\r\n");
        // Rows are sorted by display name, ignoring case, and every line ends in CRLF.
        foreach (var d in input.Devices.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // RAM is stored in MB and shown in GB to one decimal place, so 1536 becomes 1.5 and
            // 8192 becomes 8. Zero RAM or disk leaves the cell empty instead of showing 0. SQL
            // instances are joined with "; " into one cell, and end of support uses GeneratedUtc
            // as the date.
            var cells = new[]
            {
                d.DisplayName, d.Ip, d.Kind.ToString(), d.Online ? "yes" : "no",
                d.Os.Length > 0 ? d.Os : d.Description, d.OsVersion, EndOfSupportText(d, input.Catalog, input.GeneratedUtc),
                d.Manufacturer, d.Model, d.Serial, d.Mac, d.Cpu,
                d.RamMb > 0 ? Math.Round(d.RamMb / 1024.0, 1).ToString("0.#") : "",
                d.DiskGb > 0 ? d.DiskGb.ToString() : "",
                d.LastBootUtc?.ToString("yyyy-MM-dd HH:mm") ?? "",
                string.Join("; ", d.SqlInstances.Select(s => s.Name + " " + s.Version)),
                d.FirstSeenUtc.ToString("yyyy-MM-dd"), d.LastSeenUtc.ToString("yyyy-MM-dd"),
                d.InActiveDirectory ? "yes" : "", d.DetailError
            };
            // Every cell goes through CsvCell, including the fixed ones.
            sb.Append(string.Join(',', cells.Select(CsvCell))).Append("\r\n");
        }
        return sb.ToString();
    }

    public static string BuildSoftwareCsv(IEnumerable<Device> devices)
    {
        var sb = new StringBuilder("Software,Publisher,Devices,Versions\r\n");
        // Rows keep the order that SoftwareCounts.Build returns. The two counts are numbers, so
        // they need no escaping.
        foreach (var c in SoftwareCounts.Build(devices))
            sb.Append(string.Join(',', new[] { CsvCell(c.Name), CsvCell(c.Publisher), c.Devices.ToString(), c.Versions.ToString() })).Append("\r\n");
        return sb.ToString();
    }

    // ----------------------------------------------------------------- HTML

    public static string BuildHtml(ReportInput input)
    {
        // Every date in the page comes from GeneratedUtc instead of the clock, so the same input
        // gives the same output.
        var today = input.GeneratedUtc;
        var sb = new StringBuilder();
        // The styles are inline so the page needs no other files. The .High, .Medium, .Low and
        // .Info classes match the Severity names written as classes on the finding cells below.
        sb.Append("""<!DOCTYPE html><html lang="en"><head><meta charset="utf-8"><title>""").Append(H(input.Title))
          .Append("</title><style>")
          .Append("body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#1b2430}h1{color:#0b3b4a}h2{color:#0e6177;border-bottom:1px solid #cbd5e1;padding-bottom:4px;margin-top:28px}")
          .Append("table{border-collapse:collapse;width:100%;margin:8px 0}th,td{border:1px solid #cbd5e1;padding:4px 8px;text-align:left;vertical-align:top;font-size:12.5px}th{background:#eef2f7}")
          .Append(".High{color:#b91c1c;font-weight:700}.Medium{color:#a16207;font-weight:600}.Low{color:#475569}.Info{color:#475569}.note{color:#475569;font-size:12px}</style></head><body>");

        sb.Append("<h1>").Append(H(input.Title)).Append("</h1><p class=\"note\">Generated ").Append(today.ToString("yyyy-MM-dd HH:mm"))
          .Append(" UTC by ").Append(H(input.PreparedBy)).Append(". ").Append(H(Disclaimer)).Append("</p>");

        // Summary
        sb.Append("<h2>Summary</h2><table><tr><th>Devices</th><th>Computers</th><th>Servers</th><th>Printers</th><th>Network</th><th>Other</th><th>Not answering</th><th>Findings</th></tr><tr>");
        // The first cell counts all devices and the next five count each listed kind, in header
        // order. The last two count offline devices and findings above Info severity, which relies
        // on the Severity enum order.
        sb.Append($"<td>{input.Devices.Count}</td>");
        foreach (var kind in new[] { DeviceKind.Computer, DeviceKind.Server, DeviceKind.Printer, DeviceKind.NetworkDevice, DeviceKind.Other })
            sb.Append($"<td>{input.Devices.Count(d => d.Kind == kind)}</td>");
        sb.Append($"<td>{input.Devices.Count(d => !d.Online)}</td><td>{input.Findings.Count(f => f.Severity > Severity.Info)}</td></tr></table>");

        // Needs attention
        sb.Append("<h2>Needs attention</h2>");
        if (input.Findings.Count == 0) sb.Append("<p>Nothing found.</p>");
        else
        {
            sb.Append("<table><tr><th>Severity</th><th>Device</th><th>Finding</th><th>Detail</th></tr>");
            // Findings appear in input order. Severity is an enum, so its name is written
            // unencoded and also serves as the CSS class.
            foreach (var f in input.Findings)
                sb.Append($"<tr><td class=\"{f.Severity}\">{f.Severity}</td><td>{H(f.DeviceName)}</td><td>{H(f.Title)}</td><td>{H(f.Detail)}</td></tr>");
            sb.Append("</table>");
        }

        // Operating systems
        sb.Append("<h2>Operating systems</h2><table><tr><th>Operating system</th><th>Devices</th><th>End of support</th></tr>");
        // Groups by the exact OS string, largest group first. The end-of-support date comes from
        // the group's first device, so its build decides the date for the whole group.
        foreach (var g in input.Devices.Where(d => d.Os.Length > 0).GroupBy(d => d.Os).OrderByDescending(g => g.Count()))
        {
            var sample = g.First();
            sb.Append($"<tr><td>{H(g.Key)}</td><td>{g.Count()}</td><td>{H(EndOfSupportText(sample, input.Catalog, today))}</td></tr>");
        }
        sb.Append("</table>");

        // Devices
        sb.Append("<h2>Devices</h2><table><tr><th>Name</th><th>IP</th><th>Kind</th><th>OS / description</th><th>Make and model</th><th>Serial</th><th>Last seen</th></tr>");
        // Offline devices get "(not answering)" after their last-seen date.
        foreach (var d in input.Devices.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
            sb.Append($"<tr><td>{H(d.DisplayName)}</td><td>{H(d.Ip)}</td><td>{d.Kind}</td><td>{H(d.Os.Length > 0 ? d.Os : d.Description)}</td><td>{H((d.Manufacturer + " " + d.Model).Trim())}</td><td>{H(d.Serial)}</td><td>{d.LastSeenUtc:yyyy-MM-dd}{(d.Online ? "" : " (not answering)")}</td></tr>");
        sb.Append("</table>");

        // The section appears only when at least one software count exists, and it is capped at 60
        // rows.
        var top = SoftwareCounts.Build(input.Devices).Take(60).ToList();
        if (top.Count > 0)
        {
            sb.Append("<h2>Software (license counts, top 60)</h2><table><tr><th>Software</th><th>Publisher</th><th>Devices</th><th>Versions</th></tr>");
            foreach (var c in top)
                sb.Append($"<tr><td>{H(c.Name)}</td><td>{H(c.Publisher)}</td><td>{c.Devices}</td><td>{c.Versions}</td></tr>");
            sb.Append("</table>");
        }

        if (input.Changes.Count > 0)
        {
            sb.Append("<h2>Recent changes</h2><table><tr><th>When (UTC)</th><th>Change</th><th>Device</th><th>Detail</th></tr>");
            // Shows at most the 200 newest changes, newest first.
            foreach (var c in input.Changes.OrderByDescending(c => c.WhenUtc).Take(200))
                sb.Append($"<tr><td>{c.WhenUtc:yyyy-MM-dd HH:mm}</td><td>{c.Kind}</td><td>{H(c.DeviceName)}</td><td>{H(c.Detail)}</td></tr>");
            sb.Append("</table>");
        }

        // The catalog version at the bottom shows which lifecycle data produced the end-of-support
        // dates.
        sb.Append("<p class=\"note\">Lifecycle data version ").Append(H(input.Catalog.Version)).Append(".</p></body></html>");
        return sb.ToString();
    }

    // ------------------------------------------------------------------ PDF

    static readonly object FontGate = new();
    /// <summary>
    /// Guarded by FontGate and set once per process, after a resolver is known to be in place.
    /// </summary>
    static bool _fontsConfigured;

    static void EnsureFonts()
    {
        lock (FontGate)
        {
            if (_fontsConfigured) return;
            // Installs the PdfSharpCore resolver only when none is set. An
            // InvalidOperationException is swallowed only when a resolver is already present, and
            // that counts as configured. Any other failure propagates with the flag still false,
            // so the next call tries again.
            try { GlobalFontSettings.FontResolver ??= new PdfSharpCore.Utils.FontResolver(); }
            catch (InvalidOperationException)
                when (GlobalFontSettings.FontResolver is not null) { }
            _fontsConfigured = true;
        }
    }

    public static byte[] BuildPdf(ReportInput input)
    {
        // Fonts must be configured before any rendering.
        EnsureFonts();
        var today = input.GeneratedUtc;
        var doc = new Document();
        doc.Info.Title = input.Title;
        doc.Info.Author = "RosterScan";
        var normal = doc.Styles["Normal"];
        normal.Font.Name = "Arial";
        normal.Font.Size = 9;

        var sec = doc.AddSection();
        sec.PageSetup.LeftMargin = sec.PageSetup.RightMargin = Unit.FromCentimeter(1.6);
        sec.PageSetup.Orientation = Orientation.Landscape;
        // The primary footer repeats on every page with the generation time, preparer and catalog
        // version.
        sec.Footers.Primary.AddParagraph($"RosterScan - generated {today:yyyy-MM-dd HH:mm} UTC by {input.PreparedBy} - lifecycle data {input.Catalog.Version}").Format.Font.Size = 7;

        var title = sec.AddParagraph(input.Title);
        title.Format.Font.Size = 18; title.Format.Font.Bold = true; title.Format.Font.Color = Colors.DarkSlateGray;
        var disc = sec.AddParagraph(Disclaimer);
        disc.Format.Font.Italic = true; disc.Format.SpaceBefore = 4; disc.Format.SpaceAfter = 8;

        Heading(sec, "Summary");
        // Unlike the HTML table, this counts every DeviceKind value in enum order, written as
        // "count Kind".
        sec.AddParagraph($"{input.Devices.Count} devices: " +
            string.Join(", ", Enum.GetValues<DeviceKind>().Select(k => $"{input.Devices.Count(d => d.Kind == k)} {k}")) +
            $"; {input.Devices.Count(d => !d.Online)} not answering; {input.Findings.Count(f => f.Severity > Severity.Info)} findings.");

        Heading(sec, "Needs attention");
        if (input.Findings.Count == 0) sec.AddParagraph("Nothing found.");
        else
        {
            // Widths are in centimetres, one per header. The first element, 3.0, makes the array a
            // double[].
            Table(sec, new[] { "Severity", "Device", "Finding", "Detail" }, new[] { 3.0, 5, 6, 12 },
                input.Findings.Select(f => new[] { f.Severity.ToString(), f.DeviceName, f.Title, f.Detail }));
        }

        Heading(sec, "Operating systems");
        Table(sec, new[] { "Operating system", "Devices", "End of support" }, new[] { 10.0, 3, 4 },
            input.Devices.Where(d => d.Os.Length > 0).GroupBy(d => d.Os).OrderByDescending(g => g.Count())
                .Select(g => new[] { g.Key, g.Count().ToString(), EndOfSupportText(g.First(), input.Catalog, today) }));

        Heading(sec, "Devices");
        // Offline devices get "(off)" after their last-seen date.
        Table(sec, new[] { "Name", "IP", "Kind", "OS / description", "Make and model", "Serial", "Last seen" },
            new[] { 4.0, 3, 2.2, 6, 4.5, 3.2, 3 },
            input.Devices.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(d => new[] { d.DisplayName, d.Ip, d.Kind.ToString(), d.Os.Length > 0 ? d.Os : d.Description,
                    (d.Manufacturer + " " + d.Model).Trim(), d.Serial, d.LastSeenUtc.ToString("yyyy-MM-dd") + (d.Online ? "" : " (off)") }));

        // This is the same top-60 software list as in the HTML. The PDF has no recent-changes
        // section.
        var soft = SoftwareCounts.Build(input.Devices).Take(60).ToList();
        if (soft.Count > 0)
        {
            Heading(sec, "Software (license counts, top 60)");
            Table(sec, new[] { "Software", "Publisher", "Devices", "Versions" }, new[] { 10.0, 6, 2, 2 },
                soft.Select(c => new[] { c.Name, c.Publisher, c.Devices.ToString(), c.Versions.ToString() }));
        }

        // Lays out and renders the document, then saves it. Passing false keeps the memory stream
        // open so ToArray can still read it.
        var renderer = new PdfDocumentRenderer { Document = doc };
        renderer.RenderDocument();
        using var ms = new MemoryStream();
        renderer.PdfDocument.Save(ms, false);
        return ms.ToArray();
    }

    static void Heading(Section sec, string text)
    {
        var p = sec.AddParagraph(text);
        p.Format.Font.Size = 13; p.Format.Font.Bold = true; p.Format.SpaceBefore = 12;
        // Keeps the heading on the same page as the table or paragraph that follows it.
        p.Format.KeepWithNext = true;
    }

    /// <summary>
    /// Adds a bordered table with one column per width. Headers and row cells are written by index,
    /// so neither may be longer than widthsCm, and null cells become empty.
    /// </summary>
    static void Table(Section sec, string[] headers, double[] widthsCm, IEnumerable<string[]> rows)
    {
        var t = sec.AddTable();
        t.Borders.Width = 0.25; t.Borders.Color = Colors.LightGray;
        t.Format.Font.Size = 8;
        foreach (var w in widthsCm) t.AddColumn(Unit.FromCentimeter(w));
        var header = t.AddRow();
        // HeadingFormat repeats this row at the top of each page the table spans.
        header.Shading.Color = Colors.LightGray; header.Format.Font.Bold = true; header.HeadingFormat = true;
        for (var i = 0; i < headers.Length; i++) header.Cells[i].AddParagraph(headers[i]);
        foreach (var r in rows)
        {
            var row = t.AddRow();
            for (var i = 0; i < r.Length; i++) row.Cells[i].AddParagraph(r[i] ?? "");
        }
    }
}
