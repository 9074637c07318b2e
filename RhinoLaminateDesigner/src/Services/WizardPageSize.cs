/*
 * Three ISO A paper sizes, each mapped to its landscape width and height in millimetres.
 */
namespace RhinoLaminateDesigner.Services;

public enum WizardPageSize
{
    A1,
    A2,
    A3
}

public static class WizardPageLayout
{
    public static (double Width, double Height) Dimensions(WizardPageSize size)
    {
        // An undefined enum value throws instead of defaulting to a size.
        return size switch
        {
            WizardPageSize.A1 => (841, 594),
            WizardPageSize.A2 => (594, 420),
            WizardPageSize.A3 => (420, 297),
            _ => throw new ArgumentOutOfRangeException(nameof(size))
        };
    }
}
