// Stand-in for System.Management (WMI on remote Windows computers), only the members WmiInventory calls.
// Each host is one file <host>.json in the folder named by ROSTERSCAN_WMI_HOSTS:
//   { "user": "CORP\\scan", "password": "s3cret",
//     "classes": { "Win32_ComputerSystem": [ { "Name": "PC-1", "TotalPhysicalMemory": 17179869184 } ] },
//     "registry": { "SOFTWARE\\Vendor\\App": { "DisplayName": "App" } } }
// classes: WMI class -> rows of properties (JSON string, number, bool). registry: HKLM key path -> string
// values; a key's subkeys are the next parts of the longer key paths below it.
// Left oblivious to nullability like the real assembly, so callers see the same types.
#nullable disable
// The options are taken as the real API takes them; nothing here waits or impersonates.
#pragma warning disable CS9113
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public enum ImpersonationLevel { Impersonate = 3 }

public enum AuthenticationLevel { PacketPrivacy = 6 }

public enum ManagementStatus
{
    NotFound = unchecked((int)0x80041002),
    AccessDenied = unchecked((int)0x80041003),
    InvalidNamespace = unchecked((int)0x8004100E),
    InvalidQuery = unchecked((int)0x80041017),
    InvalidMethod = unchecked((int)0x80041055),
}

public sealed class ManagementException(ManagementStatus code) : Exception(code.ToString())
{
    public ManagementStatus ErrorCode => code;
}

public sealed class ConnectionOptions
{
    public ImpersonationLevel Impersonation { get; set; }
    public AuthenticationLevel Authentication { get; set; }
    public TimeSpan Timeout { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
}

public sealed class EnumerationOptions
{
    public bool ReturnImmediately { get; set; }
    public TimeSpan Timeout { get; set; }
}

public sealed class ManagementPath(string path)
{
    internal string Path => path;
}

public sealed class ObjectQuery(string query)
{
    internal string Query => query;
}

public sealed class ManagementScope(string path, ConnectionOptions options)
{
    private JsonElement? _host;

    // Like the real scope, a query on a scope not yet connected connects first.
    internal JsonElement Host => _host ??= Load();

    public void Connect() => _host = Load();

    private JsonElement Load()
    {
        var m = Regex.Match(path, @"^\\\\([^\\]+)\\(.+)$");
        if (!m.Success) throw new ArgumentException("Invalid scope path.", nameof(path));
        var dir = Environment.GetEnvironmentVariable("ROSTERSCAN_WMI_HOSTS");
        var file = string.IsNullOrEmpty(dir) ? "" : Path.Combine(dir, m.Groups[1].Value + ".json");
        // An unknown host answers like one that is off or behind a firewall.
        if (!File.Exists(file))
            throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
        var host = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
        if (!m.Groups[2].Value.Equals(@"root\cimv2", StringComparison.OrdinalIgnoreCase)
            && !m.Groups[2].Value.Equals(@"root\default", StringComparison.OrdinalIgnoreCase))
            throw new ManagementException(ManagementStatus.InvalidNamespace);
        // No user name means the current account, which is let in, as for a local connection.
        if (!string.IsNullOrEmpty(options?.Username)
            && (!options.Username.Equals(Text(host, "user"), StringComparison.OrdinalIgnoreCase) || options.Password != Text(host, "password")))
            throw new UnauthorizedAccessException("Access is denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
        return host;
    }

    private static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() : null;
}

public class ManagementBaseObject
{
    private readonly Dictionary<string, object> _props = new(StringComparer.OrdinalIgnoreCase);

    public object this[string name]
    {
        get => _props.TryGetValue(name, out var v) ? v : throw new ManagementException(ManagementStatus.NotFound);
        set => _props[name] = value;
    }
}

public sealed class ManagementObjectCollection(List<ManagementBaseObject> rows) : IEnumerable
{
    public IEnumerator GetEnumerator() => rows.GetEnumerator();
}

public sealed class ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options) : IDisposable
{
    // SELECT a, b FROM Class [WHERE Prop = literal]; the literal is a number, TRUE/FALSE or a quoted string.
    private static readonly Regex Wql = new(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*('[^']*'|""[^""]*""|\S+))?\s*$", RegexOptions.IgnoreCase);

    public ManagementObjectCollection Get()
    {
        var m = Wql.Match(query.Query);
        if (!m.Success) throw new ManagementException(ManagementStatus.InvalidQuery);
        var columns = m.Groups[1].Value.Split(',').Select(c => c.Trim()).ToList();
        var rows = new List<ManagementBaseObject>();
        if (!scope.Host.TryGetProperty("classes", out var classes) || !classes.TryGetProperty(m.Groups[2].Value, out var found))
            return new(rows);
        foreach (var row in found.EnumerateArray())
        {
            var props = row.EnumerateObject().ToDictionary(p => p.Name, p => Value(p.Value), StringComparer.OrdinalIgnoreCase);
            if (m.Groups[3].Success && !string.Equals(Convert.ToString(props.TryGetValue(m.Groups[3].Value, out var v) ? v : null, CultureInfo.InvariantCulture),
                    m.Groups[4].Value.Trim('\'', '"'), StringComparison.OrdinalIgnoreCase))
                continue;
            var o = new ManagementBaseObject();
            // Only the selected columns come back; a selected one the row lacks is null.
            foreach (var c in columns.Contains("*") ? props.Keys.ToList() : columns)
                o[c] = props.TryGetValue(c, out var x) ? x : null;
            rows.Add(o);
        }
        return new(rows);
    }

    private static object Value(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Number => v.TryGetInt64(out var l) ? l : v.GetDecimal(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    public void Dispose() { }
}

/// <summary>Only StdRegProv (EnumKey, GetStringValue, GetDWORDValue, EnumValues) on HKLM, read from the host's "registry".</summary>
public sealed class ManagementClass(ManagementScope scope, ManagementPath path, object options) : IDisposable
{
    public ManagementBaseObject GetMethodParameters(string methodName) => new();

    public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
    {
        if (!path.Path.Equals("StdRegProv", StringComparison.OrdinalIgnoreCase)) throw new ManagementException(ManagementStatus.InvalidMethod);
        var key = ((string)inParameters["sSubKeyName"]).Trim('\\');
        var keys = scope.Host.TryGetProperty("registry", out var r) ? r.EnumerateObject().ToList() : [];
        var below = keys.Where(k => k.Name.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase)).ToList();
        var own = keys.FirstOrDefault(k => k.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
        var exists = (uint)inParameters["hDefKey"] == 0x80000002 && (own.ValueKind == JsonValueKind.Object || below.Count > 0);
        var values = own.ValueKind == JsonValueKind.Object ? own.EnumerateObject().ToList() : [];
        var result = new ManagementBaseObject();
        // ReturnValue 2 is ERROR_FILE_NOT_FOUND (no such key); GetStringValue gives 1 for a missing value.
        result["ReturnValue"] = exists ? 0u : 2u;
        switch (methodName)
        {
            case "EnumKey":
                var names = below.Select(k => k.Name.Substring(key.Length + 1).Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // Like the real provider, a key without subkeys gives null rather than an empty list.
                result["sNames"] = exists && names.Length > 0 ? names : null;
                break;
            case "EnumValues":
                result["sNames"] = exists && values.Count > 0 ? values.Select(v => v.Name).ToArray() : null;
                break;
            case "GetStringValue":
            case "GetDWORDValue":
                // A JSON string is a REG_SZ value, a number a REG_DWORD; reading the other type is a type mismatch.
                var dword = methodName == "GetDWORDValue";
                var value = values.FirstOrDefault(v => v.Name.Equals((string)inParameters["sValueName"], StringComparison.OrdinalIgnoreCase)).Value;
                if (exists && value.ValueKind == JsonValueKind.Undefined) result["ReturnValue"] = 1u;
                else if (exists && (value.ValueKind == JsonValueKind.Number) != dword) result["ReturnValue"] = 0x80041005u;
                result[dword ? "uValue" : "sValue"] = (uint)result["ReturnValue"] != 0 ? null : dword ? value.GetUInt32() : value.GetString();
                break;
            default:
                throw new ManagementException(ManagementStatus.InvalidMethod);
        }
        return result;
    }

    public void Dispose() { }
}

public static class ManagementDateTimeConverter
{
    /// <summary>DMTF "yyyyMMddHHmmss.ffffff+UUU" (UUU = minutes from UTC) to local time, as the real converter gives.</summary>
    public static DateTime ToDateTime(string dmtfDate)
    {
        var at = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
        var offset = int.Parse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        return DateTime.SpecifyKind(at.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
    }
}
