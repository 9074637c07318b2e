/*
 * Decides whether a command may run under the current licence status. When it may not, it prints
 * the status message and a next-step hint to the Rhino command line, with CallToAction supplying
 * the hint for each status kind.
 */
using Rhino;

namespace RhinoLaminateDesigner.Services;

public static class LicensingGate
{
    /// <summary>
    /// Writes nothing when the status allows use. Otherwise it writes two lines and returns false.
    /// </summary>
    public static bool EnsureCommandFeatureAvailable()
    {
        var status = LicensingService.Instance.GetStatus();
        if (status.AllowsUse) return true;

        RhinoApp.WriteLine($"BelvaTra licensing: {status.Message}");
        RhinoApp.WriteLine(CallToAction(status));
        return false;
    }

    public static string CallToAction(Models.LicenseStatus status)
    {
        // Any kind not listed here, including kinds that allow use, maps to an empty string.
        return status.Kind switch
        {
            Models.LicenseStatusKind.NotStarted =>
                "Open Options to start the 14-day trial or activate a licence.",
            Models.LicenseStatusKind.TrialExpired =>
                "Open Options to activate BelvaTra.",
            Models.LicenseStatusKind.OfflineGraceExpired =>
                "Open Options and select Check Licence Status. Your saved key will be used.",
            Models.LicenseStatusKind.Invalid =>
                "Open Options to check licence status or contact Fabrikam Software.",
            Models.LicenseStatusKind.LicenseExpired =>
                "Renew your licence, then open Options and select Check Licence Status.",
            Models.LicenseStatusKind.ConfigurationMissing =>
                "Keygen licensing is not configured for this build.",
            _ => string.Empty
        };
    }
}
