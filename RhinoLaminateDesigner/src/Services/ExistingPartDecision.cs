/*
 * Three ways to handle a part that already exists: update, skip, cancel.
 */
namespace RhinoLaminateDesigner.Services;

public enum ExistingPartDecision
{
    Update,
    Skip,
    Cancel
}
