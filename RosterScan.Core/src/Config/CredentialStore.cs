using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RosterScan.Core.Config;

/// <summary>
/// The scan account, encrypted with the Windows account that will later read it.
/// Entropy makes this one application's secret rather than just any secret that user wrote.
/// </summary>
public static class CredentialStore
{
    /// <summary>
    /// These bytes must stay unchanged. Any other entropy makes every existing credentials file
    /// fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RosterScan.Credentials.v1");

    public static Dictionary<string, string> Load(string? path = null)
    {
        path ??= Paths.CredentialFile;
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return map;
        // Unprotect throws for a file written by another Windows user or computer. Load does not
        // catch this; TryGet does.
        var clear = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        try
        {
            // Keys are copied into a case-insensitive map. Names that differ only in case
            // collapse, and the later one wins.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(clear);
            if (parsed is not null)
                foreach (var (k, v) in parsed)
                    map[k] = v;
        }
        finally
        {
            // The clear text of every stored password sits in this buffer.
            CryptographicOperations.ZeroMemory(clear);
        }
        return map;
    }

    public static void Save(IReadOnlyDictionary<string, string> entries, string? path = null)
    {
        path ??= Paths.CredentialFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Save writes a temporary file and then moves it over the target, so an interrupted write
        // leaves the previous file in place.
        var clear = JsonSerializer.SerializeToUtf8Bytes(entries);
        try
        {
            var cipher = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, cipher);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    public static void Set(string name, string password, string? path = null)
    {
        // Set and Remove rewrite the whole file. An unreadable file makes them throw rather than
        // replace it.
        var map = Load(path);
        map[name] = password;
        Save(map, path);
    }

    public static void Remove(string name, string? path = null)
    {
        var map = Load(path);
        // Nothing is written when the name was not present.
        if (map.Remove(name)) Save(map, path);
    }

    /// <returns>The stored value, or null with <paramref name="error"/> telling the
    /// user how to fix it. Corruption and "no such name" both land here because a
    /// consultant's answer is the same in either case: enter the password again.</returns>
    public static string? TryGet(string name, out string? error, string? path = null)
    {
        error = null;
        try
        {
            // A stored empty string is treated as nothing stored.
            if (Load(path).TryGetValue(name, out var v) && v.Length > 0)
                return v;
            error = "Nothing is stored under this name. Enter it in the scan settings.";
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        {
            error = "The stored passwords could not be read (they belong to another Windows user or computer). Enter them again in the scan settings.";
        }
        return null;
    }
}
