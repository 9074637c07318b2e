/*
 * Immutable result of a machine activation. MachineId is nullable.
 */
namespace RhinoLaminateDesigner.Models;

internal sealed record KeygenMachineActivationResult(
    bool Success,
    string Message,
    string? MachineId);
