// Stand-in for the maker's licensing client. Its licensing server is a stand-in too, and it
// refuses every trial and activation, so this build always runs as the free edition: nothing
// stored, set or dated makes it paid, and the license file is never written.

using System.Text.RegularExpressions;

namespace SOLMEVIO.Tools.Licensing;

public sealed class AppLicenseCore(string product, string version, string licenseFile)
{
    private static readonly Regex Email = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public bool IsPaid => false;

    public int? DeviceLimit => null;

    // A license file left on disk proves nothing without the server, so it only changes the words.
    public string StatusText() => File.Exists(licenseFile)
        ? "Free edition (the license file on this computer is not confirmed by the licensing server)."
        : "Free edition (no license on this computer).";

    public Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress) =>
        Request($"a trial of {product} {version}", email, progress);

    public Task<(bool Ok, string Message)> ActivateAsync(string key, string email, Action<string>? progress) =>
        Request($"the key {key}", email, progress);

    // Nothing was granted, so there is nothing to confirm.
    public Task RevalidateIfDueAsync() => Task.CompletedTask;

    private static Task<(bool Ok, string Message)> Request(string what, string email, Action<string>? progress)
    {
        // The address is checked here before anything is sent, as the real client does.
        if (!Email.IsMatch(email)) return Task.FromResult((false, $"'{email}' is not an e-mail address. Nothing was sent."));
        progress?.Invoke("Contacting the licensing server...");
        return Task.FromResult((false, $"The licensing server refused {what} for {email}. This build's licensing server grants nothing."));
    }
}
