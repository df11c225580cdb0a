namespace AdvancedFlightComputer.Features.Ui.Logic;

// The landing site the guidance aims for, held in its settings as latitude, longitude
// and body. Pure so the rule for whether a site is picked can be tested.
internal static class LandSite
{
    // The body the default site coordinates belong to.
    public const string DefaultBody = "Luna";

    // Whether no site is picked: the coordinates are still the defaults while the body is
    // not the one those defaults belong to.
    public static bool NonePicked(double latDeg, double lonDeg, string body) =>
        latDeg == GuidanceSettingSpecs.SiteLatDeg.Default && lonDeg == GuidanceSettingSpecs.SiteLonDeg.Default && body != DefaultBody;
}
