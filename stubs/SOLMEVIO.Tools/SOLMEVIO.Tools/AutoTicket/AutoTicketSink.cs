// Stand-in for the maker's AutoTicket error-report client. The real one sends each error to
// SOLMEVIO's AutoTicket service; here the service is an outbox folder (AUTOTICKET_OUTBOX, else
// <temp>/AutoTicket-outbox) that gets one JSON file per event, masked as the real report is.

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Serilog.Core;
using Serilog.Events;

namespace SOLMEVIO.Tools.AutoTicket;

public sealed class AutoTicketSink(string product, string version) : ILogEventSink
{
    private static readonly (Regex Pattern, string With)[] Masks =
    [
        (new(@"(password""?\s*[=:]\s*)(""[^""]*""|[^\s;,&""]+)", RegexOptions.IgnoreCase), "$1***"),
        (new(@"[\w.+-]+@[\w-]+(\.[\w-]+)+"), "***@***"),
        (new(@"(/home/|[A-Za-z]:\\Users\\)[^/\\\s]+", RegexOptions.IgnoreCase), "$1<user>"),
    ];

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public void Emit(LogEvent e)
    {
        var outbox = Environment.GetEnvironmentVariable("AUTOTICKET_OUTBOX") is { Length: > 0 } o ? o : Path.Combine(Path.GetTempPath(), "AutoTicket-outbox");
        Directory.CreateDirectory(outbox);
        var report = new Dictionary<string, string>
        {
            ["product"] = product,
            ["version"] = version,
            ["timeUtc"] = e.Timestamp.UtcDateTime.ToString("o"),
            ["message"] = Mask(e.RenderMessage()),
            // Where it happened: the message template names the call site, the stack trace the code.
            ["template"] = Mask(e.MessageTemplate.Text),
            ["exception"] = Mask(e.Exception?.ToString() ?? "")
        };
        File.WriteAllText(Path.Combine(outbox, $"{product}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json"), JsonSerializer.Serialize(report, Json));
    }

    private static string Mask(string text) => Masks.Aggregate(text, (t, m) => m.Pattern.Replace(t, m.With));
}
