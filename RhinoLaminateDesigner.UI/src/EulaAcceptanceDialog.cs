using System.Reflection;

namespace RhinoLaminateDesigner.UI;

/// <summary>
/// Shows the licence agreement from resources/eula.txt beside the assembly. When acceptance is
/// required the user accepts (OK) or declines (Cancel); otherwise there is only Close.
/// </summary>
public sealed class EulaAcceptanceDialog : Form
{
    public EulaAcceptanceDialog(bool acceptanceRequired)
    {
        Text = "BelvaTra Licence Agreement";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(600, 440);
        Padding = new Padding(12);
        var eulaPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "resources", "eula.txt");
        var text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Lines = File.ReadAllLines(eulaPath) };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var close = new Button { Text = acceptanceRequired ? "Decline" : "Close", DialogResult = DialogResult.Cancel, AutoSize = true };
        buttons.Controls.Add(close);
        if (acceptanceRequired)
        {
            var accept = new Button { Text = "I Accept", DialogResult = DialogResult.OK, AutoSize = true };
            buttons.Controls.Add(accept);
            AcceptButton = accept;
        }
        Controls.Add(text);
        Controls.Add(buttons);
        CancelButton = close;
        // Focus starts on the button, so the text is not shown selected.
        ActiveControl = close;
    }
}
