namespace RhinoLaminateDesigner.UI;

/// <summary>
/// Asked before selected parts are updated from their layers when a zone has manual area or CG
/// values: keep those values, or take them from the geometry.
/// </summary>
public sealed class ZoneOverrideDialog : Form
{
    private readonly RadioButton _keep = new() { Text = "Keep the manual area and CG values", AutoSize = true, Checked = true, Dock = DockStyle.Top };
    private readonly RadioButton _replace = new() { Text = "Take area and CG from the Rhino geometry", AutoSize = true, Dock = DockStyle.Top };

    public ZoneOverrideDialog()
    {
        DesignerWindowHost.SetUpDialog(this, "Manual Zone Values", new Size(440, 150));
        // Docked controls stack in reverse order of adding.
        Controls.Add(_replace);
        Controls.Add(_keep);
        Controls.Add(new Label { Text = "Some zones of the selected parts have manual values.", AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 6) });
    }

    public bool KeepOverrides => _keep.Checked;
}
