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
    /// Makes the form a small fixed dialog with an accept and a Cancel button at its bottom. Docked
    /// controls stack in reverse order of adding, so the form adds its own Top-docked controls after.
    /// </summary>
    public static void SetUpDialog(Form dialog, string title, Size clientSize, string acceptText = "OK")
    {
        dialog.Text = title;
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.MaximizeBox = false;
        dialog.MinimizeBox = false;
        dialog.ShowInTaskbar = false;
        dialog.ClientSize = clientSize;
        dialog.Padding = new Padding(12);
        var ok = new Button { Text = acceptText, DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange([cancel, ok]);
        dialog.Controls.Add(buttons);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
    }

    /// <summary>Adds a table of labelled fields at the top of the dialog, one row each.</summary>
    public static void AddFields(Form dialog, params (string Label, Control Field)[] rows)
    {
        var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = rows.Length };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var row = 0; row < rows.Length; row++)
        {
            fields.Controls.Add(new Label { Text = rows[row].Label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            fields.Controls.Add(rows[row].Field, 1, row);
        }
        dialog.Controls.Add(fields);
    }

    /// <summary>
    /// An owner not yet placed in a window has no top-level form, and the child is then unowned.
    /// </summary>
    private static Form? OwnerForm(Control owner) => owner.TopLevelControl as Form;
}
