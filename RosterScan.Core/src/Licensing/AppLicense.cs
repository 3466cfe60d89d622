using RosterScan.Core.Config;
using SOLMEVIO.Tools.Licensing;

namespace RosterScan.Core.Licensing;

/// <summary>
/// The one license of this installation, shared by the window and the command line. A thin
/// facade over the maker's licensing client.
/// </summary>
public static class AppLicense
{
    // Lazy, because the window reads Core and IsPaidEdition before anything calls Initialize.
    private static readonly Lazy<AppLicenseCore> Shared = new(() => new AppLicenseCore("RosterScan", AppInfo.Version, Paths.LicenseFile));

    /// <summary>Raised after a trial or activation succeeds.</summary>
    public static event Action? LicenseChanged;

    public static AppLicenseCore Core => Shared.Value;

    public static bool IsPaidEdition => Core.IsPaid;

    public static void Initialize() => _ = Shared.Value;

    public static string StatusText() => Core.StatusText();

    public static Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress) =>
        Notify(Core.StartTrialAsync(email, progress));

    public static Task<(bool Ok, string Message)> ActivateAsync(string key, string email, Action<string>? progress) =>
        Notify(Core.ActivateAsync(key, email, progress));

    public static Task RevalidateIfDueAsync() => Core.RevalidateIfDueAsync();

    private static async Task<(bool Ok, string Message)> Notify(Task<(bool Ok, string Message)> request)
    {
        var result = await request.ConfigureAwait(false);
        if (result.Ok) LicenseChanged?.Invoke();
        return result;
    }
}
