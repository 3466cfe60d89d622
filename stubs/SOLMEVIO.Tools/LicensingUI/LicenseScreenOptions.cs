namespace SOLMEVIO.Tools.LicensingUI;

// Stand-in for the maker's LicensingUI: the product's own texts for the licence screen.
public sealed class LicenseScreenOptions
{
    public string MachineNote { get; init; } = "";
    public string Disclosure { get; init; } = "";
}
