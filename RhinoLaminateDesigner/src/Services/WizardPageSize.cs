namespace RhinoLaminateDesigner.Services;

/// <summary>
/// Sheet sizes the wizard offers.
/// </summary>
public enum WizardPageSize
{
    A1,
    A2,
    A3
}
