/*
 * Public success flag and message for a license operation, compared by value.
 */
namespace RhinoLaminateDesigner.Models;

public sealed record LicenseOperationResult(bool Success, string Message);
