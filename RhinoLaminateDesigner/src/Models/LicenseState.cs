/*
 * Mutable store for trial, license and machine data. Every property has a public setter and stays
 * null, or false for ExpiryKnown, until it is assigned.
 */
namespace RhinoLaminateDesigner.Models;

public sealed class LicenseState
{
    public DateTimeOffset? TrialStartedUtc { get; set; }
    public DateTimeOffset? TrialExpiresUtc { get; set; }
    public string? LicenseKey { get; set; }
    public string? Email { get; set; }
    public DateTimeOffset? ActivatedUtc { get; set; }
    public DateTimeOffset? LastValidatedUtc { get; set; }
    public DateTimeOffset? LicenseExpiresUtc { get; set; }
    /// <summary>
    /// A separate flag, so a null LicenseExpiresUtc alone does not show whether the expiry was
    /// known.
    /// </summary>
    public bool ExpiryKnown { get; set; }
    public string? ValidationFailure { get; set; }
    public string? MachineFingerprintHash { get; set; }
    public string? ValidationCode { get; set; }
    public string? KeygenLicenseId { get; set; }
    public string? KeygenMachineId { get; set; }
    public string? Signature { get; set; }
}
