/*
 * Immutable license status. AllowsUse is true only for TrialActive and Activated, and false for
 * every other kind.
 */
namespace RhinoLaminateDesigner.Models;

public sealed record LicenseStatus(
    LicenseStatusKind Kind,
    string Message,
    DateTimeOffset? ExpiresUtc = null,
    int? DaysRemaining = null)
{
    public bool AllowsUse => Kind is LicenseStatusKind.TrialActive or LicenseStatusKind.Activated;
}
