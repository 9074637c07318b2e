/*
 * Drives the Materials tab of the designer window through Modal, adding rows, clicking buttons and
 * answering message boxes. Each test opens a document, starts the trial, shows the window and
 * selects tab index 2. The library loaded in the constructor is saved back in Dispose, so whatever
 * a test saves does not carry into the next. The tests cover derived cells, saving, the
 * unsaved-changes prompt, backup export and import, and refused input.
 */
using System.Windows.Forms;
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;
using RhinoLaminateDesigner.UI;

namespace BelvaTra.Tests;

/// <summary>The Materials tab: the material library editor as the designer window embeds it.</summary>
public sealed class MaterialsTabTests : IDisposable
{
    private readonly Rhino.RhinoDoc _doc = Plugin.Open();
    private readonly LaminateDesignerPanel _panel;
    private readonly TabControl _tabs;
    /// <summary>
    /// Snapshot of the library before any edits. Dispose restores it, and several tests compare
    /// counts and names against it.
    /// </summary>
    private readonly List<MaterialDefinition> _library;

    public MaterialsTabTests()
    {
        Plugin.StartTrial();
        _library = new MaterialLibraryStore().Load();
        UiAssemblyBridge.ShowDesignerWindow();
        _panel = Modal.Find<LaminateDesignerPanel>(Application.OpenForms.Cast<Form>().Single(form => form.Text == "BelvaTra"));
        _tabs = Modal.Find<TabControl>(_panel);
        // Index 2 is the Materials tab; the unsaved-edits test depends on moving from here to
        // index 0.
        _tabs.SelectedIndex = 2;
    }

    public void Dispose()
    {
        new MaterialLibraryStore().Save(_library);
        UiCommandBridge.CloseDesignerWindow();
    }

    /// <summary>
    /// Looked up on every access rather than cached.
    /// </summary>
    private MaterialLibraryDialog Editor => Modal.Find<MaterialLibraryDialog>(_panel);

    private DataGridView Grid => Modal.Find<DataGridView>(Editor);

    /// <summary>
    /// Clicks Add and treats the grid's last row as the new one. It then sets the name and type
    /// through cell values, not through an editing control.
    /// </summary>
    private DataGridViewRow Add(string name, string type)
    {
        Modal.Click(Editor, "Add");
        var row = Grid.Rows[Grid.Rows.Count - 1];
        row.Cells["Name"].Value = name;
        row.Cells["Type"].Value = type;
        return row;
    }

    [Fact]
    public void AddedFibreAndCoreShowTheirDerivedValuesAndAreUsedOnceSaved()
    {
        var fibre = Add("DB-600", MaterialTypeCatalog.FibreEglass);
        fibre.Cells["DryWeightGsm"].Value = "600";
        var core = Add("Foam 80", MaterialTypeCatalog.Core);
        core.Cells["CoreDensityKgPerM3"].Value = "80";
        core.Cells["HandThicknessMm"].Value = "15";

        // The derived column is read-only on a fibre row and already shows a value before any
        // save.
        Assert.True(fibre.Cells["VacuumWettedMassKgPerM2"].ReadOnly);
        var wetted = Convert.ToString(fibre.Cells["VacuumWettedMassKgPerM2"].Value);
        Assert.NotEqual("", wetted);
        Assert.NotEqual("", Convert.ToString(core.Cells["HandWettedMassKgPerM2"].Value));
        var saved = 0;
        // One Save click must raise MaterialsSaved exactly once.
        Editor.MaterialsSaved += (_, _) => saved++;
        Modal.Click(Editor, "Save");

        Assert.Equal(1, saved);
        var library = new MaterialLibraryStore().Load();
        var stored = library.Single(material => material.Name == "DB-600");
        Assert.Equal(600, stored.DryWeightGsm);
        // The stored mass formatted with "0.####" must equal the cell text, so the grid shows the
        // same number to at most four decimals.
        Assert.Equal(wetted, stored.VacuumWettedMassKgPerM2!.Value.ToString("0.####"));
        Assert.Contains(library, material => material.Name == "Foam 80" && material.CoreDensityKgPerM3 == 80);

        Plugin.AddHullPart(_doc);
        var project = new ProjectStore().Load(_doc);
        project.Parts[0].Layers[0].MaterialName = "DB-600";
        new ProjectStore().Save(_doc, project);
        var summary = RhinoLaminateDesigner.Commands.CommandHelpers.BuildReports(_doc).Summary;
        // 14 m2 is the hull's area in the test document: a 4000 × 2500 mm bottom (10 m2) plus a
        // 4000 × 1000 mm topside (4 m2). The report must already use the newly saved DB-600's
        // hand-wetted mass.
        Assert.Equal(14 * stored.WettedMassKgPerM2(LaminateProcess.Hand), summary.Sum(row => row.MassKg), 6);

        // A column bound after the grid's sizing was configured is stacked like the others.
        Grid.Columns.Add("Extra", "Extra notes");
        // The font change makes the grid size its columns again; the column added afterwards must
        // get its header split onto two lines at the space.
        Grid.Font = new System.Drawing.Font(Grid.Font.FontFamily, Grid.Font.Size + 1);
        Assert.Equal("Extra\nnotes", Grid.Columns["Extra"].HeaderText);
    }

    [Fact]
    public void LeavingTheTabWithUnsavedEditsAsks()
    {
        Add("Unsaved", MaterialTypeCatalog.FibreEglass);

        // Cancel on the save prompt keeps the tab on index 2. The later No lets the tab change and
        // leaves the unsaved row out of the store.
        var shown = Modal.Run(() => _tabs.SelectedIndex = 0, _ => DialogResult.Cancel);
        Assert.StartsWith("BelvaTra Material Library: Save the changes", Assert.Single(shown));
        Assert.Equal(2, _tabs.SelectedIndex);

        Modal.Run(() => _tabs.SelectedIndex = 0, _ => DialogResult.No);
        Assert.Equal(0, _tabs.SelectedIndex);
        Assert.DoesNotContain(new MaterialLibraryStore().Load(), material => material.Name == "Unsaved");
    }

    [Fact]
    public void BackupExportedThenImportedRestoresTheLibrary()
    {
        var path = Path.Combine(TestStorage.Home, "library." + MaterialLibraryStore.BackupFileExtension);
        // The save file dialog is answered with the path.
        Modal.Run(() => Modal.Click(Editor, "Export Backup"), Modal.FileName(path));
        Assert.True(File.Exists(path));

        new MaterialLibraryStore().Save(new[] { new MaterialDefinition { Name = "Changed", Type = MaterialTypeCatalog.Core } });
        // The first window is the open dialog and the second is the confirmation, answered Yes.
        // That is why shown[1] carries the material count, and why the snapshot replaces "Changed"
        // in both the store and the grid.
        var shown = Modal.Run(() => Modal.Click(Editor, "Import Backup"), Modal.FileName(path), _ => DialogResult.Yes);

        Assert.Contains($"The backup holds {_library.Count} materials.", shown[1]);
        Assert.Equal(_library.Select(material => material.Name), new MaterialLibraryStore().Load().Select(material => material.Name));
        Assert.Equal(_library.Count, Grid.Rows.Count);
    }

    [Fact]
    public void HarmlessMistakesAreRefusedOrDropped()
    {
        var row = Add("Text In Number", MaterialTypeCatalog.FibreEglass);
        Grid.CurrentCell = row.Cells["DryWeightGsm"];
        Grid.BeginEdit(true);
        Grid.EditingControl.Text = "six hundred";
        // Non-numeric text makes EndEdit return false and leaves an error text on the cell.
        // CancelEdit then discards the edit so the test can go on.
        Assert.False(Grid.EndEdit());
        Assert.Equal("Enter a number.", row.Cells["DryWeightGsm"].ErrorText);
        Grid.CancelEdit();

        var notBackup = Path.Combine(TestStorage.Home, "not-a-backup.json");
        File.WriteAllText(notBackup, "{ \"format\": \"something else\", \"version\": 1 }");
        // For a file with another format marker, the second window must read the caption plus
        // exactly the message ReadBackup throws.
        var shown = Modal.Run(() => Modal.Click(Editor, "Import Backup"), Modal.FileName(notBackup));
        var refusal = Assert.Throws<InvalidDataException>(() => new MaterialLibraryStore().ReadBackup(notBackup));
        Assert.Equal("BelvaTra Material Library: " + refusal.Message, shown[1]);

        // A row whose name is only a space is dropped on save, so the stored count stays at the
        // snapshot's.
        row.Cells["Name"].Value = " ";
        Modal.Click(Editor, "Save");
        Assert.Equal(_library.Count, new MaterialLibraryStore().Load().Count);
    }
}
