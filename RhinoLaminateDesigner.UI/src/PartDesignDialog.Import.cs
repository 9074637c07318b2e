/*
 * Brings laminate layers into the dialog's layer grid from a file or the clipboard. The package is
 * parsed, and the user picks Append or Replace. Material conflicts are then settled one by one
 * through prompts. Package custom columns are matched to local ones by name, and each layer is
 * added as a grid row before the stack summary is refreshed. The static option lists and
 * grid-state records sit alongside as shared dialog data.
 */
namespace RhinoLaminateDesigner.UI;

using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;
using System.Drawing;
using System.Windows.Forms;

public sealed partial class PartDesignDialog : Form
{
    /// <summary>
    /// A pending cell edit is committed first, and nothing is imported if that commit fails. When
    /// file is true the text comes from a chosen file, otherwise from the clipboard. Parse errors
    /// are not caught here.
    /// </summary>
    private void TransferIn(bool file)
    {
        if (!_layers.EndEdit()) return;
        string json;
        if (file)
        {
            using var dialog = new OpenFileDialog { Filter = "BelvaTra laminate layers (*.cwlayers.json)|*.cwlayers.json" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            json = File.ReadAllText(dialog.FileName);
        }
        else
        {
            // The dialog's own clipboard format wins over plain text, and a null conversion
            // becomes an empty string.
            json = Clipboard.ContainsData(ClipboardFormat)
                ? Convert.ToString(Clipboard.GetData(ClipboardFormat)) ?? ""
                : Clipboard.GetText();
        }
        ImportPackage(LaminateLayerTransfer.Parse(json));
    }

    /// <summary>
    /// An empty package throws before any prompt is shown.
    /// </summary>
    private void ImportPackage(LaminateLayerTransfer package)
    {
        if (package.Layers.Count == 0) throw new InvalidDataException("The package contains no layers.");
        using var dialog = new Form { Text = "Import laminate layers", Size = new Size(490, 170), StartPosition = FormStartPosition.CenterParent };
        dialog.Controls.Add(new Label { Text = $"Import {package.Layers.Count} layers with no coverage assignments.\nReplace removes the current layers and custom columns.", Dock = DockStyle.Top, Height = 55 });
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        // Yes stands for Append and No for Replace, so any other result, including closing the
        // window, cancels.
        foreach (var (text, result) in new[] { ("Append", DialogResult.Yes), ("Replace", DialogResult.No), ("Cancel", DialogResult.Cancel) })
            buttons.Controls.Add(new Button { Text = text, DialogResult = result, AutoSize = true });
        dialog.Controls.Add(buttons);
        var choice = DesignerWindowHost.ShowChildDialog(dialog, this);
        if (choice is not (DialogResult.Yes or DialogResult.No)) return;
        // The callback returns null to stop, true to keep the library definition, or false to
        // import a copy. A null result means nothing in the grid has changed yet.
        var materials = package.ResolveMaterials(_materials, name =>
        {
            var result = MessageBox.Show(this, $"Material '{name}' differs from your library.\n\nYes: use your existing definition\nNo: import a separately named copy\nCancel: stop import", "Material conflict", MessageBoxButtons.YesNoCancel);
            return result == DialogResult.Cancel ? null : result == DialogResult.Yes;
        });
        if (materials is null) return;
        // Set while rows and columns change so zone-column syncing stays off; finally clears it
        // even if adding fails.
        _syncingZoneColumns = true;
        try
        {
            if (choice == DialogResult.No)
            {
                _layers.Rows.Clear();
                foreach (var column in _customColumns) _layers.Columns.Remove(CustomColumnName(column.Id));
                _customColumns.Clear();
            }
            // A changed material count marks the library as imported, and the |= keeps it true
            // once set.
            _importedMaterials |= materials.Count != _materials.Count;
            _materials.Clear(); _materials.AddRange(materials);

            // Maps package column ids to local ids, matching names case-insensitively. For
            // example, package "Cure" (id A) meets local "cure" (id B), giving A to B.
            var columnIds = new Dictionary<Guid, Guid>();
            foreach (var column in package.CustomColumns)
            {
                var existing = _customColumns.FirstOrDefault(item => item.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase));
                if (existing is null) { existing = new CustomLaminateColumn { Name = column.Name }; AddCustomColumn(existing); }
                columnIds[column.Id] = existing.Id;
            }
            foreach (var layer in package.Layers)
            {
                // Each layer gets exactly one value per mapped column, empty where it had none.
                layer.CustomValues = columnIds.ToDictionary(pair => pair.Value, pair => layer.CustomValues.GetValueOrDefault(pair.Key, ""));
                AddLayerRow(layer);
            }
        }
        finally { _syncingZoneColumns = false; }
        RefreshStackSummary();
    }

    private static readonly string[] DirectionOptions = MaterialAngleCatalog.Values;

    private static readonly string[] LayupTypeOptions = new[] { "Hand Laminated", "Vacuum", "Sprayed" };
    private static readonly string[] ResinOptions = new[]
    {
        "RESIN - EPOXY, AMBIENT CURE, VACUUM CONSOLIDATED", "RESIN - EPOXY, AMBIENT CURE, HAND CONSOLIDATED",
        "RESIN - VINYL ESTER, AMBIENT CURE, VACUUM CONSOLIDATED", "RESIN - VINYL ESTER, AMBIENT CURE, HAND CONSOLIDATED",
        "RESIN - POLY ESTER, AMBIENT CURE, VACUUM CONSOLIDATED", "RESIN - POLY ESTER, AMBIENT CURE, HAND CONSOLIDATED"
    };
    private sealed record LayerGridState(string Order, string Layup, string Direction, string MaterialName, string Notes, double OverlapPercent, Dictionary<string, int> Coverage, Dictionary<Guid, string> CustomValues);
    private sealed record ZoneGridState(string Name, string Area, string X, string Y, string Z, bool IsManualArea, CoverageZone Data);
}
