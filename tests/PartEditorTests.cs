/*
 * Opens the part editor from the designer window's Add Part and Edit Part buttons and drives it
 * like a user. A test names the part, names two zones, captures zone geometry from the document's
 * hull layers, sets plies per zone, then saves and reads the part back from the project store.
 * Grids and ply columns are found by a column they contain and by the zone name held in column
 * Tag. Dispose closes any editor a test leaves open, then the designer window.
 */
using System.Windows.Forms;
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;
using RhinoLaminateDesigner.UI;

namespace BelvaTra.Tests;

/// <summary>The part editor as the designer window's Add Part and Edit Part open it.</summary>
public sealed class PartEditorTests : IDisposable
{
    private readonly Rhino.RhinoDoc _doc = Plugin.Open();
    private readonly LaminateDesignerPanel _panel;

    public PartEditorTests()
    {
        Plugin.StartTrial();
        UiAssemblyBridge.ShowDesignerWindow();
        _panel = Modal.Find<LaminateDesignerPanel>(Application.OpenForms.Cast<Form>().Single(form => form.Text == "BelvaTra"));
    }

    public void Dispose()
    {
        // Leaving an editor open would make the next Editor() call find more than one, and Single
        // would fail.
        foreach (var editor in Application.OpenForms.OfType<PartDesignDialog>().ToList())
            editor.Dispose();
        UiCommandBridge.CloseDesignerWindow();
    }

    /// <summary>
    /// Single fails the test when no editor or more than one editor is open.
    /// </summary>
    private static PartDesignDialog Editor() => Application.OpenForms.OfType<PartDesignDialog>().Single();

    /// <summary>
    /// The grids are told apart by one column each: the zone grid has Mirror and the layer grid has
    /// Material.
    /// </summary>
    private static DataGridView Grid(Control editor, string column) => Modal.Find<DataGridView>(editor, grid => grid.Columns.Contains(column));

    private static DataGridView Zones(Control editor) => Grid(editor, "Mirror");

    private static DataGridView Layers(Control editor) => Grid(editor, "Material");

    /// <summary>
    /// The first text box found in control order is taken as the part name.
    /// </summary>
    private static TextBox PartName(Control editor) => Modal.Find<TextBox>(editor);

    /// <summary>
    /// Finds a zone's ply column by its Tag holding the zone name and returns that column's Name,
    /// which is what cells are indexed by.
    /// </summary>
    private static string PlyColumn(DataGridView layers, string zone) =>
        layers.Columns.Cast<DataGridViewColumn>().Single(column => Equals(column.Tag, zone)).Name;

    /// <summary>
    /// The editor opens with one zone row. Naming it Bottom and adding Topsides gives the two
    /// ply-column tags that SetLayer looks up.
    /// </summary>
    private PartDesignDialog NewPartWithTwoZones(string name)
    {
        Modal.Click(_panel, "Add Part");
        var editor = Editor();
        PartName(editor).Text = name;
        var zones = Zones(editor);
        zones.Rows[0].Cells["Name"].Value = "Bottom";
        Modal.Click(editor, "Add Zone");
        zones.Rows[1].Cells["Name"].Value = "Topsides";
        return editor;
    }

    /// <summary>
    /// Selects every object on the named Rhino layer, makes the zone row current, and clicks
    /// capture so the selection's geometry fills that row.
    /// </summary>
    private void Capture(PartDesignDialog editor, int zoneRow, string layer)
    {
        _doc.Objects.UnselectAll();
        _doc.Objects.Select(_doc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.AnyObject)
            .Where(obj => obj.Attributes.LayerIndex == _doc.Layers.FindByFullPath(layer, -1)).Select(obj => obj.Id), true);
        var zones = Zones(editor);
        zones.CurrentCell = zones.Rows[zoneRow].Cells["Name"];
        Modal.Click(editor, "Capture Selected Zone");
    }

    private static void SetLayer(DataGridView layers, int row, string material, int bottomPlies, int topsidePlies)
    {
        layers.Rows[row].Cells["Material"].Value = material;
        layers.Rows[row].Cells[PlyColumn(layers, "Bottom")].Value = bottomPlies;
        layers.Rows[row].Cells[PlyColumn(layers, "Topsides")].Value = topsidePlies;
    }

    /// <summary>
    /// Reads the part from the document's stored project, not from the dialog.
    /// </summary>
    private MouldedPart SavedPart(string name) => new ProjectStore().Load(_doc).Parts.Single(part => part.Name == name);

    [Fact]
    public void AddPartCapturesZonesAndSavesTheLaminate()
    {
        var editor = NewPartWithTwoZones("Deck");
        Capture(editor, 0, "Vessel::Hull::Bottom");
        Capture(editor, 1, "Vessel::Hull::Topsides");
        var zones = Zones(editor);
        // The captured bottom face is 4000 × 2500 mm, so the area is 10 m2 and the centre is
        // (2000, 1250, 0) mm, all shown as strings.
        Assert.Equal(new object[] { "10", "2000", "1250", "0" }, new[] { "Area", "X", "Y", "Z" }.Select(column => zones.Rows[0].Cells[column].Value));
        var layers = Layers(editor);
        SetLayer(layers, 0, "DBC-400", 2, 1);
        Modal.Click(editor, "Add Layer");
        SetLayer(layers, 1, "DBC-400", 1, 0);
        // The layer added after the ply columns exist must still have a cell for every column.
        Assert.All(layers.Rows.Cast<DataGridViewRow>(), row => Assert.Equal(layers.Columns.Count, row.Cells.Count));

        var metrics = Modal.All(editor).OfType<DataGridView>().SelectMany(grid => grid.Rows.Cast<DataGridViewRow>())
            .SelectMany(row => row.Cells.Cast<DataGridViewCell>()).Select(cell => Convert.ToString(cell.Value)).ToList();
        // Ply area: layer one has 2 plies on Bottom (10 m2) and 1 on Topsides (4 m2), and layer
        // two has 1 on Bottom. That gives 3 × 10 + 1 × 4 = 34 m2 at the vacuum-wetted mass.
        var mass = new MaterialLibraryStore().Load().Single(material => material.Name == "DBC-400").WettedMassKgPerM2(LaminateProcess.Vacuum) * (3 * 10 + 1 * 4);
        Assert.Contains(metrics, text => text!.Contains("kg/m2") || text.Contains("kg/m²"));
        // Some cell must start with that mass to one decimal.
        Assert.Contains(metrics, text => text!.StartsWith(mass.ToString("0.0")));
        Modal.Click(editor, "Save");

        var part = SavedPart("Deck");
        Assert.Equal(new[] { "Bottom", "Topsides" }, part.Zones.Select(zone => zone.Name));
        Assert.Equal(2, part.Layers.Count);
        Assert.Equal(2, part.Layers[0].PlyCountFor(part.Zones[0].Id));
        // Saving creates a Rhino layer for each zone under the part's name.
        Assert.Equal(new[] { "Deck::Bottom", "Deck::Topsides" }, part.Zones.Select(zone => CoverageZoneSyncService.FindLayer(_doc, zone.RhinoLayerId)!.FullPath));
        Assert.Empty(Application.OpenForms.OfType<PartDesignDialog>());
        // Saving also closes the editor and lists the part with its zone and layer counts.
        Assert.Contains("Deck (2 zones, 2 layers)", Modal.Find<ListBox>(_panel).Items[0].ToString());
    }

    [Fact]
    public void EditPartShowsTheSavedValuesAndSavesARenameAndPlyCount()
    {
        var editor = NewPartWithTwoZones("Deck");
        Capture(editor, 0, "Vessel::Hull::Bottom");
        SetLayer(Layers(editor), 0, "DBC-400", 1, 1);
        Modal.Click(editor, "Save");

        // Edit Part acts on the selected list entry.
        Modal.Find<ListBox>(_panel).SelectedIndex = 0;
        Modal.Click(_panel, "Edit Part");
        editor = Editor();
        Assert.Equal("Deck", PartName(editor).Text);
        Assert.Equal("10", Zones(editor).Rows[0].Cells["Area"].Value);
        var layers = Layers(editor);
        Assert.Equal("DBC-400", layers.Rows[0].Cells["Material"].Value);
        PartName(editor).Text = "Main Deck";
        layers.Rows[0].Cells[PlyColumn(layers, "Bottom")].Value = 3;
        Modal.Click(editor, "Save");

        var part = SavedPart("Main Deck");
        Assert.Equal(3, part.Layers[0].PlyCountFor(part.Zones[0].Id));
        // The rename replaced the part rather than adding a second one.
        Assert.Single(new ProjectStore().Load(_doc).Parts);

        // A zone deleted and added again under its name in one save doesn't take the old layer.
        Modal.Click(_panel, "Edit Part");
        editor = Editor();
        var zones = Zones(editor);
        zones.CurrentCell = zones.Rows[1].Cells["Name"];
        // Delete Zone asks for confirmation, answered Yes here.
        Modal.Run(() => Modal.Click(editor, "Delete Zone"), _ => DialogResult.Yes);
        Modal.Click(editor, "Add Zone");
        zones.Rows[1].Cells["Name"].Value = "Topsides";
        // Re-adding Topsides under the same name makes the save fail with this message. The stored
        // part keeps both original zone layers, so a failed save leaves the document's part as it
        // was.
        Assert.Equal("BelvaTra: The part could not be saved: Could not create zone layer 'Topsides'.", Assert.Single(Modal.Run(() => Modal.Click(editor, "Save"))));
        Assert.Equal(new[] { "Main Deck::Bottom", "Main Deck::Topsides" }, SavedPart("Main Deck").Zones.Select(zone => CoverageZoneSyncService.FindLayer(_doc, zone.RhinoLayerId)?.FullPath));
    }

    [Fact]
    public void HarmlessMistakesAreRefusedWithTheirMessages()
    {
        // This adds a part named "Hull"; the refusal of "HULL" below shows that part names are
        // compared without regard to case.
        Plugin.AddHullPart(_doc);
        var editor = NewPartWithTwoZones("");
        Assert.Equal("BelvaTra: Enter a part name.", Assert.Single(Modal.Run(() => Modal.Click(editor, "Save"))));

        PartName(editor).Text = "Deck";
        // Clearing the only layer's material leaves no layer with a material.
        Layers(editor).Rows[0].Cells["Material"].Value = "";
        Assert.Equal("BelvaTra: Add at least one laminate layer with a material.", Assert.Single(Modal.Run(() => Modal.Click(editor, "Save"))));

        SetLayer(Layers(editor), 0, "DBC-400", 1, 1);
        PartName(editor).Text = "HULL";
        Assert.Equal("BelvaTra: A moulded part named \"HULL\" already exists.", Assert.Single(Modal.Run(() => Modal.Click(editor, "Save"))));

        // Two zones are now both named Bottom.
        Zones(editor).Rows[1].Cells["Name"].Value = "Bottom";
        Assert.Contains("unique within their group", Assert.Single(Modal.Run(() => Modal.Click(editor, "Save"))));

        var zones = Zones(editor);
        // Deletes every zone, answering each confirmation Yes.
        while (zones.Rows.Count > 0)
        {
            zones.CurrentCell = zones.Rows[0].Cells["Name"];
            Modal.Run(() => Modal.Click(editor, "Delete Zone"), _ => DialogResult.Yes);
        }
        Assert.Equal("BelvaTra: Add at least one leaf coverage zone.", Assert.Single(Modal.Run(() => Modal.Click(editor, "Save"))));
        // After all the refusals, only the Hull part is stored.
        Assert.Single(new ProjectStore().Load(_doc).Parts);
    }

    [Fact]
    public void MirroredZonesDoubleTheirAreaAndRenamesFollowTheCoverageColumns()
    {
        var editor = NewPartWithTwoZones("Deck");
        Capture(editor, 0, "Vessel::Hull::Bottom");
        var zones = Zones(editor);
        // Mirroring doubles the area (10 to 20) and puts the Y centre at 0. Unchecking it restores
        // 10.
        zones.Rows[0].Cells["Mirror"].Value = true;
        Assert.Equal("20", zones.Rows[0].Cells["Area"].Value);
        Assert.Equal("0", zones.Rows[0].Cells["Y"].Value);
        zones.Rows[0].Cells["Mirror"].Value = false;
        Assert.Equal("10", zones.Rows[0].Cells["Area"].Value);

        var layers = Layers(editor);
        SetLayer(layers, 0, "DBC-400", 2, 1);
        // Renaming a zone re-tags its ply column: the 2 plies set for Bottom now show under Keel,
        // and no column is tagged Bottom.
        zones.Rows[0].Cells["Name"].Value = "Keel";
        Assert.Equal(2, layers.Rows[0].Cells[PlyColumn(layers, "Keel")].Value);
        Assert.DoesNotContain(layers.Columns.Cast<DataGridViewColumn>(), column => Equals(column.Tag, "Bottom"));
    }

    [Fact]
    public void LayersTravelByClipboardAndFileWithCustomColumnsAndFibreFractionsShow()
    {
        var editor = NewPartWithTwoZones("Deck");
        var layers = Layers(editor);
        SetLayer(layers, 0, "DBC-400", 1, 1);
        // In the Custom Columns dialog, Add then OK gives a column headed "New column".
        Modal.Run(() => Modal.Click(editor, "Custom Columns"), form =>
        {
            Modal.Click(form, "Add");
            return DialogResult.OK;
        });
        var custom = layers.Columns.Cast<DataGridViewColumn>().Single(column => column.HeaderText == "New column");
        layers.Rows[0].Cells[custom.Name].Value = "Cure 24h";
        var path = Path.Combine(TestStorage.Home, Guid.NewGuid().ToString("N") + ".cwlayers.json");
        // Both Export Layers and Copy Layers ask a question first, answered Yes; export then gets
        // the file dialog.
        Modal.Run(() => Modal.Click(editor, "Export Layers"), _ => DialogResult.Yes, Modal.FileName(path));
        Modal.Run(() => Modal.Click(editor, "Copy Layers"), _ => DialogResult.Yes);
        // Cancel drops Deck unsaved, so later the panel list holds only Cabin at index 0.
        Modal.Click(editor, "Cancel");

        editor = NewPartWithTwoZones("Cabin");
        layers = Layers(editor);
        // Pasting adds to the new editor's default row, giving 2 rows, and brings the custom
        // column with it.
        Modal.Run(() => Modal.Click(editor, "Paste Layers"), _ => DialogResult.Yes);
        Assert.Equal(2, layers.Rows.Count);
        Assert.Equal("Cure 24h", layers.Rows[1].Cells[layers.Columns.Cast<DataGridViewColumn>().Single(column => column.HeaderText == "New column").Name].Value);
        // After importing the one-layer file with the last prompt answered No, the grid holds only
        // that layer, replacing both rows.
        Modal.Run(() => Modal.Click(editor, "Import Layers"), Modal.FileName(path), _ => DialogResult.No);
        Assert.Equal("DBC-400", Assert.Single(layers.Rows.Cast<DataGridViewRow>()).Cells["Material"].Value);

        SetLayer(layers, 0, "DBC-400", 1, 1);
        // Show Wf is stored on the part and adds a Wf column to the inserted part table.
        Modal.Find<CheckBox>(editor, box => box.Text == "Show Wf").Checked = true;
        Modal.Click(editor, "Save");
        var part = SavedPart("Cabin");
        Assert.True(part.ShowFibreWeightFraction);
        Assert.Equal("Cure 24h", part.Layers[0].CustomValues[part.CustomColumns.Single().Id]);
        Modal.Find<ListBox>(_panel).SelectedIndex = 0;
        // The insertion point is read from the queued command line.
        Plugin.CommandLine.Enqueue("0,0,0");
        Modal.Click(_panel, "Insert Part Table");
        var texts = Plugin.TableTexts(_doc);
        Assert.Contains("Wf (%)", texts);
        // The table must show the fibre weight fraction that FibreFractionDisplay gives for this
        // layer's process.
        var wf = FibreFractionDisplay.Values(new MaterialLibraryStore().Load().Single(material => material.Name == "DBC-400"), part.Layers[0].Process).FibreWeight;
        Assert.Contains(wf, texts);

        // A conflicting material imported as a copy takes a name that the package doesn't use.
        var library = new MaterialLibraryStore().Load().Single(material => material.Name == "DBC-400");
        // Two copies of the library's DBC-400 are given different waste margins. The first keeps
        // the library's name, and the second is renamed to "DBC-400 (Imported 1)".
        var package = LaminateLayerTransfer.Create(new[] { "DBC-400", "DBC-400 (Imported 1)" }.Select(name => new LaminateLayer { MaterialName = name }), [], new[] { library, library });
        package.Materials[0].DefaultWasteMarginPercent = 11;
        package.Materials[1].DefaultWasteMarginPercent = 22;
        package.Materials[1].Name = "DBC-400 (Imported 1)";
        File.WriteAllText(path, package.Serialize());
        editor = NewPartWithTwoZones("Cockpit");
        // The file dialog is followed by two prompts, both answered No. The first material is then
        // expected as "(Imported 2)", because "(Imported 1)" is already taken by the package's
        // second material.
        Modal.Run(() => Modal.Click(editor, "Import Layers"), Modal.FileName(path), _ => DialogResult.No, _ => DialogResult.No);
        Assert.Equal(new[] { "DBC-400 (Imported 2)", "DBC-400 (Imported 1)" }, Layers(editor).Rows.Cast<DataGridViewRow>().Select(row => row.Cells["Material"].Value));
    }
}
