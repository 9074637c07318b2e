namespace RhinoLaminateDesigner.UI;

/// <summary>
/// Shows child windows over the designer window. The owner may be a control inside it or a form
/// embedded with TopLevel false; either way the child is owned by the owner's top-level form.
/// </summary>
internal static class DesignerWindowHost
{
    public static void ShowChild(Form child, Control owner) => child.Show(OwnerForm(owner));

    public static DialogResult ShowChildDialog(Form child, Control owner) => child.ShowDialog(OwnerForm(owner));

    /// <summary>
    /// An owner not yet placed in a window has no top-level form, and the child is then unowned.
    /// </summary>
    private static Form? OwnerForm(Control owner) => owner.TopLevelControl as Form;
}
