using Rhino.DocObjects;
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;

namespace RhinoLaminateDesigner.UI;

/// <summary>
/// Chooses what the setup wizard builds from: the top layer whose child layers are the moulded
/// parts, the title block for the drawing sheets, and the sheet size.
/// </summary>
public sealed class SetupWizardDialog : Form
{
    private readonly ComboBox _layer = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(Layer.FullPath) };
    private readonly ComboBox _titleBlock = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(TitleBlockDefinition.Name) };
    private readonly ComboBox _pageSize = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };

    public SetupWizardDialog(Rhino.RhinoDoc doc)
    {
        DesignerWindowHost.SetUpDialog(this, "Laminate Setup Wizard", new Size(520, 170));
        // Only layers with child layers can hold parts.
        var layers = doc.Layers.Where(layer => !layer.IsDeleted);
        _layer.Items.AddRange(layers.Where(layer => layers.Any(child => child.ParentLayerId == layer.Id)).OrderBy(layer => layer.FullPath).ToArray<object>());
        if (_layer.Items.Count > 0) _layer.SelectedIndex = 0;
        _titleBlock.Items.AddRange(new PluginOptionsStore().Load().TitleBlocks.OrderBy(item => item.Name).ToArray<object>());
        if (_titleBlock.Items.Count > 0) _titleBlock.SelectedIndex = 0;
        _pageSize.Items.AddRange(Enum.GetValues(typeof(WizardPageSize)).Cast<object>().ToArray());
        _pageSize.SelectedItem = WizardPageSize.A2;
        DesignerWindowHost.AddFields(this, ("Parts layer", _layer), ("Title block", _titleBlock), ("Sheet size", _pageSize));
    }

    public Layer? SelectedLayer => _layer.SelectedItem as Layer;

    /// <summary>Null when no title blocks are saved; the sheets are then made without one.</summary>
    public TitleBlockDefinition? SelectedTitleBlock => _titleBlock.SelectedItem as TitleBlockDefinition;

    public WizardPageSize SelectedPageSize => (WizardPageSize)_pageSize.SelectedItem!;
}
