/*
 * Immutable result of a license validation. If omitted, ExpiresUtc is null and DefinitiveFailure
 * is false.
 */
namespace RhinoLaminateDesigner.Models;

internal sealed record KeygenLicenseValidationResult(
    bool Success,
    string Message,
    string? LicenseId,
    string? ValidationCode,
    DateTimeOffset? ExpiresUtc = null,
    bool DefinitiveFailure = false);
