/*
 * Eight licence and trial states, from not started through expiry.
 */
namespace RhinoLaminateDesigner.Models;

public enum LicenseStatusKind
{
    NotStarted,
    TrialActive,
    TrialExpired,
    Activated,
    OfflineGraceExpired,
    Invalid,
    ConfigurationMissing,
    LicenseExpired
}
