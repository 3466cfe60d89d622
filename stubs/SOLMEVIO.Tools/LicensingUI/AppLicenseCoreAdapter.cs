using SOLMEVIO.Tools.Licensing;

namespace SOLMEVIO.Tools.LicensingUI;

// Stand-in for the maker's LicensingUI: joins the licensing client to the screen's texts for
// LicensePanel.
public sealed class AppLicenseCoreAdapter(AppLicenseCore core, LicenseScreenOptions options)
{
    public AppLicenseCore Core => core;
    public LicenseScreenOptions Options => options;
}
