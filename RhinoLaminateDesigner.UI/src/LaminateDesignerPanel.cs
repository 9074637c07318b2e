/*
 * Provides a dockable Windows Forms panel for editing the laminate parts stored with the active
 * Rhino document. Each action button checks the licence and takes the active document. It loads
 * the project through ProjectStore and the material library through MaterialLibraryStore, changes
 * the project and saves it back. It then rebuilds the linked part and report tables in the drawing
 * and calls RefreshViewSafe to rebuild the part list and the text overview. The Materials and
 * Options tabs host embedded editor forms that are created only when their tab is first shown.
 * Part design dialogs stay open alongside the panel and save through a callback that wraps the
 * whole change in one Rhino undo record.
 */
using RhinoLaminateDesigner.Commands;
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RhinoLaminateDesigner.UI;

[System.Runtime.InteropServices.Guid("56D86BA1-57B1-4AC5-A6E3-6B7BC9DD9E26")]
public sealed class LaminateDesignerPanel : UserControl
{
  /// <summary>
  /// Part design dialogs that are currently open; each is added when shown and is removed and
  /// disposed when it closes, so several parts can be edited at once.
  /// </summary>
  private readonly List<PartDesignDialog> _openPartDialogs = new();
  /// <summary>
  /// Embedded Options editor and the document it was built for; EnsureEmbeddedEditor compares
  /// _optionsDocument with the active document by reference and rebuilds the editor when they
  /// differ.
  /// </summary>
  private OptionsDialog? _optionsDialog;
  /// <summary>
  /// Created the first time the Materials tab is selected and then kept for the life of the panel;
  /// its TryLeave result decides whether that tab may be left.
  /// </summary>
  private MaterialLibraryDialog? _materialLibrary;
  private Rhino.RhinoDoc? _optionsDocument;
  private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
  private readonly TabPage _materialsTab = new("Materials");
  private readonly TabPage _optionsTab = new("Options");
  /// <summary>
  /// MultiExtended selection lets Update Selected and Delete Part act on several parts, while
  /// editing and table placement use only SelectedItem, the first selected entry.
  /// </summary>
  private readonly ListBox _parts = new() { Dock = DockStyle.Fill, HorizontalScrollbar = true, SelectionMode = SelectionMode.MultiExtended };
  /// <summary>
  /// The fixed-width font keeps the overview's columns aligned, and disabling word wrap keeps each
  /// report line on one row.
  /// </summary>
  private readonly TextBox _overview = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new System.Drawing.Font("Consolas", 9) };

  /// <summary>
  /// Builds the controls first so that RefreshViewSafe has a list and an overview box to fill; the
  /// refresh catches its own errors, so construction does not fail when no document is open.
  /// </summary>
  public LaminateDesignerPanel()
  {
    Dock = DockStyle.Fill;
    Padding = new Padding(8);
    MinimumSize = new System.Drawing.Size(760, 380);
    Size = new System.Drawing.Size(960, 480);
    BuildLayout();
    RefreshViewSafe();
  }

  /// <summary>
  /// The window title sits in an auto-sized first row, and the tab control takes all remaining
  /// height in the second row.
  /// </summary>
  private void BuildLayout()
  {
    var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

    var title = new Label { AutoSize = true, Text = "BelvaTra", Font = new System.Drawing.Font("Segoe UI", 11, System.Drawing.FontStyle.Bold), Margin = new Padding(0, 0, 0, 8) };
    layout.Controls.Add(title, 0, 0);
    _parts.DoubleClick += (_, _) => EditSelectedPart();
    // Parts tab: a wrapping row of buttons above the part list, which fills the rest of the tab.
    _tabs.TabPages.Add(new TabPage("Parts")
    {
      Padding = new Padding(0, 8, 0, 0),
      Controls =
      {
        new TableLayoutPanel
        {
          Dock = DockStyle.Fill,
          ColumnCount = 1,
          RowCount = 2,
          RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100) },
          Controls =
          {
            ButtonRow(AddPartButton(), EditPartButton(), DeletePartButton(), SetupWizardButton(), PlacePartTableButton(), UpdateSelectedButton()),
            _parts
          }
        }
      }
    });
    var overviewTab = new TabPage("Overview")
    {
      Padding = new Padding(0, 8, 0, 0),
      Controls =
      {
        new TableLayoutPanel
        {
          Dock = DockStyle.Fill,
          ColumnCount = 1,
          RowCount = 2,
          RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100) },
          Controls =
          {
            ButtonRow(ActionButton("Export", LaminateExportReportsAction.Run)),
            _overview
          }
        }
      }
    };
    // Each table type pairs an insert action with its options button: false opens the weight table
    // preview, true opens the editable quantity survey settings.
    _tabs.TabPages.Add(new TabPage("Reports")
    {
      Padding = new Padding(0, 8, 0, 0),
      Controls =
      {
        ButtonRow(ActionButton("Insert Weight Table", LaminatePlaceWeightSummaryAction.Run), ReportOptionsButton(false), ActionButton("Insert QS Table", LaminatePlaceQuantitySurveyAction.Run), ReportOptionsButton(true))
      }
    });
    // Tabs are added in this order, so Overview ends up last even though it is built before
    // Reports.
    _tabs.TabPages.Add(_materialsTab);
    _tabs.TabPages.Add(_optionsTab);
    _tabs.TabPages.Add(overviewTab);
    // Deselecting fires before the selection moves, so cancelling it here keeps the user on
    // Materials whenever TryLeaveMaterials returns false.
    _tabs.Deselecting += (_, args) =>
    {
      if (args.TabPage == _materialsTab && !TryLeaveMaterials())
        args.Cancel = true;
    };
    // Every tab change goes through EnsureEmbeddedEditor, which does nothing when the needed
    // editor already exists for the current document.
    _tabs.SelectedIndexChanged += (_, _) => EnsureEmbeddedEditor();
    layout.Controls.Add(_tabs, 0, 1);

    Controls.Add(layout);
  }

  /// <summary>
  /// Every part's coverage hierarchy is validated before the dialog opens, and the first exception
  /// aborts with its message. The dialog is modeless, so its outcome is handled in FormClosed. Only
  /// an OK in quantity survey mode, with the same document still active, writes the waste margins
  /// and refreshes the tables. The weight table preview writes nothing when it closes.
  /// </summary>
  private Button ReportOptionsButton(bool quantitySurvey)
  {
    var button = new Button { AutoSize = true, Text = quantitySurvey ? "Edit QS Table" : "Preview Weight Table", Margin = new Padding(0, 0, 6, 4) };
    button.Click += (_, _) =>
    {
      if (!EnsureFeatureAvailable()) return;
      var doc = Rhino.RhinoDoc.ActiveDoc;
      if (doc is null) return;
      var store = new ProjectStore();
      var project = store.Load(doc);
      try
      {
        foreach (var part in project.Parts) CoverageZoneHierarchy.Validate(part, doc);
      }
      catch (System.Exception ex)
      {
        MessageBox.Show(this, ex.Message, "Coverage hierarchy requires correction");
        return;
      }
      var materials = new MaterialLibraryStore().Load();
      var dialog = new ReportOptionsDialog(project, materials, quantitySurvey);
      dialog.FormClosed += (_, _) =>
      {
        if (dialog.DialogResult == DialogResult.OK && quantitySurvey && ReferenceEquals(Rhino.RhinoDoc.ActiveDoc, doc))
        {
          // Reloads the project so the margins are saved onto the stored state as it is now, not
          // onto the copy loaded before the dialog was shown.
          project = store.Load(doc);
          project.MaterialWasteMarginsPercent = dialog.WasteMargins;
          store.Save(doc, project);
          UpdateLinkedReportTables(doc, project, materials);
          RefreshViewSafe();
        }
        dialog.Dispose();
      };
      DesignerWindowHost.ShowChild(dialog, this);
    };
    return button;
  }

  /// <summary>
  /// Wrapping lets the buttons flow onto further lines when the panel is narrower than the row.
  /// </summary>
  private static FlowLayoutPanel ButtonRow(params Control[] controls)
  {
    var row = new FlowLayoutPanel
    {
      AutoSize = true,
      Dock = DockStyle.Fill,
      FlowDirection = FlowDirection.LeftToRight,
      Margin = new Padding(0, 0, 0, 6),
      WrapContents = true
    };
    row.Controls.AddRange(controls);
    return row;
  }

  /// <summary>
  /// Runs the action inside an undo record named after the button text. A record id of 0 means no
  /// record was started, so EndUndoRecord is skipped. The finally block closes the record and
  /// redraws the views whether or not the action threw. Any exception is shown as a warning, and
  /// the action's Result value is ignored.
  /// </summary>
  private Button ActionButton(string text, System.Func<Rhino.RhinoDoc, Rhino.Commands.Result> action)
  {
    var button = new Button { AutoSize = true, Text = text, Margin = new Padding(0, 0, 6, 4) };
    button.Click += (_, _) =>
    {
      if (!EnsureFeatureAvailable()) return;
      var doc = Rhino.RhinoDoc.ActiveDoc;
      if (doc is null) return;
      var undoId = doc.BeginUndoRecord(text);
      try
      {
        action(doc);
      }
      catch (System.Exception ex)
      {
        MessageBox.Show(this, ex.Message, "BelvaTra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      finally
      {
        if (undoId != 0) doc.EndUndoRecord(undoId);
        doc.Views.Redraw();
      }
      RefreshViewSafe();
    };
    return button;
  }

  private Button PlacePartTableButton()
  {
    var button = new Button
    {
      AutoSize = true,
      Text = "Insert Part Table",
      Margin = new Padding(0, 0, 6, 4)
    };
    button.Click += (_, _) => PlaceSelectedPartTable();
    return button;
  }

  /// <summary>
  /// Uses only SelectedItem, so with several parts selected the table is placed for the first of
  /// them.
  /// </summary>
  private void PlaceSelectedPartTable()
  {
    if (!EnsureFeatureAvailable()) return;
    if (_parts.SelectedItem is not PartListItem selected)
    {
      MessageBox.Show(this, "Select a moulded part table to place.", "BelvaTra",
        MessageBoxButtons.OK, MessageBoxIcon.Information);
      return;
    }

    var doc = Rhino.RhinoDoc.ActiveDoc;
    if (doc is null)
    {
      MessageBox.Show(this, "No active Rhino document.", "BelvaTra",
        MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }

    try
    {
      // A part whose coverage hierarchy fails validation gets no table; the exception message is
      // shown instead.
      CoverageZoneHierarchy.Validate(selected.Part, doc);
    }
    catch (System.Exception ex)
    {
      MessageBox.Show(this, ex.Message, "Coverage hierarchy requires correction");
      return;
    }
    var getPoint = new Rhino.Input.Custom.GetPoint();
    getPoint.SetCommandPrompt("Pick insertion point for " + selected.Part.Name + " part table");
    // AcceptNothing lets the user press Enter without picking. That outcome, like Escape, is not
    // GetResult.Point, so nothing is placed.
    getPoint.AcceptNothing(true);
    if (getPoint.Get() != Rhino.Input.GetResult.Point) return;

    var materials = new MaterialLibraryStore().Load();
    new PartLaminateTableGeometryService().PlacePartTable(
      doc,
      selected.Part,
      materials,
      getPoint.Point());
    Rhino.RhinoApp.WriteLine("Placed linked laminate table for " + selected.Part.Name + ".");
    RefreshViewSafe();
  }

  private Button AddPartButton()
  {
    var button = new Button { AutoSize = true, Text = "Add Part", Margin = new Padding(0, 0, 6, 4) };
    button.Click += (_, _) =>
    {
      if (EnsureFeatureAvailable()) ShowPartDesignDialog();
    };
    return button;
  }

  private Button EditPartButton()
  {
    var button = new Button { AutoSize = true, Text = "Edit Part", Margin = new Padding(0, 0, 6, 4) };
    button.Click += (_, _) =>
    {
      if (EnsureFeatureAvailable()) EditSelectedPart();
    };
    return button;
  }

  private Button DeletePartButton()
  {
    var button = new Button { AutoSize = true, Text = "Delete Part", Margin = new Padding(0, 0, 6, 4) };
    button.Click += (_, _) =>
    {
      if (EnsureFeatureAvailable()) DeleteSelectedPart();
    };
    return button;
  }

  /// <summary>
  /// A Form can only be added to another control's Controls collection once TopLevel is false.
  /// Clearing MinimumSize and docking with Fill let the form shrink and grow with the tab page.
  /// </summary>
  private static void Embed(Form editor, TabPage tab)
  {
    editor.TopLevel = false;
    editor.FormBorderStyle = FormBorderStyle.None;
    editor.MinimumSize = System.Drawing.Size.Empty;
    editor.Dock = DockStyle.Fill;
    tab.Controls.Add(editor);
    editor.Show();
  }

  /// <summary>
  /// The material library editor is built once and kept. The Options editor is rebuilt whenever the
  /// active document differs by reference from the one it was built for, or when it has been
  /// disposed. With no document, the Options tab shows a placeholder label instead.
  /// </summary>
  private void EnsureEmbeddedEditor()
  {
    if (_tabs.SelectedTab == _materialsTab && _materialLibrary is null)
    {
      _materialLibrary = new MaterialLibraryDialog(embedded: true);
      _materialLibrary.MaterialsSaved += (_, _) => RefreshViewSafe();
      Embed(_materialLibrary, _materialsTab);
    }

    if (_tabs.SelectedTab != _optionsTab) return;
    var doc = Rhino.RhinoDoc.ActiveDoc;
    if (_optionsDialog is not null && ReferenceEquals(_optionsDocument, doc) && !_optionsDialog.IsDisposed) return;
    _optionsDialog?.Dispose();
    _optionsDialog = null;
    _optionsDocument = doc;
    _optionsTab.Controls.Clear();
    if (doc is null)
    {
      _optionsTab.Controls.Add(new Label { AutoSize = true, Text = "Open a Rhino document to use Options.", Padding = new Padding(12) });
      return;
    }
    _optionsDialog = new OptionsDialog(doc, true);
    Embed(_optionsDialog, _optionsTab);
  }

  /// <summary>
  /// Returns true when the material library editor was never created, since there is nothing to
  /// leave.
  /// </summary>
  internal bool TryLeaveMaterials() => _materialLibrary?.TryLeave() ?? true;
  /// <summary>
  /// Setting SelectedTab raises SelectedIndexChanged only when the tab actually changes, so the
  /// explicit call covers the case where Options is already showing.
  /// </summary>
  public void ShowOptions() { _tabs.SelectedTab = _optionsTab; EnsureEmbeddedEditor(); }

  private Button SetupWizardButton()
  {
    var button = new Button
    {
      AutoSize = true,
      Text = "Setup Wizard",
      Margin = new Padding(0, 0, 6, 4)
    };
    button.Click += (_, _) => RunSetupWizard();
    return button;
  }

  /// <summary>
  /// The wizard is modal and must return OK with a layer selected. The progress window is modeless;
  /// the Refresh call paints it before the synchronous service run starts. The service asks about
  /// each existing part through PromptExistingPartUpdate and reports progress through
  /// progress.Report. Any exception is shown without refreshing the view, and the finally block
  /// closes the progress window in every case.
  /// </summary>
  private void RunSetupWizard()
  {
    if (!EnsureFeatureAvailable()) return;

    var doc = Rhino.RhinoDoc.ActiveDoc;
    if (doc is null)
    {
      MessageBox.Show(this, "No active Rhino document.", "BelvaTra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }

    using var wizard = new SetupWizardDialog(doc);
    if (DesignerWindowHost.ShowChildDialog(wizard, this) != DialogResult.OK || wizard.SelectedLayer is null)
      return;

    using var progress = new SetupWizardProgressDialog();
    progress.Show(this);
    progress.Refresh();
    SetupWizardResult result;
    try
    {
      result = new SetupWizardService().Run(
        doc,
        wizard.SelectedLayer,
        wizard.SelectedTitleBlock,
        partName => PromptExistingPartUpdate(partName),
        progress.Report,
        wizard.SelectedPageSize);
    }
    catch (System.Exception ex)
    {
      MessageBox.Show(this, ex.Message, "Coverage hierarchy requires correction");
      return;
    }
    finally { progress.Close(); }
    // Refreshes before checking Cancelled, so the part list shows whatever the store holds even
    // after a cancelled run.
    RefreshViewSafe();

    if (result.Cancelled)
    {
      Rhino.RhinoApp.WriteLine("Laminate setup wizard cancelled.");
      return;
    }

    MessageBox.Show(
      this,
      $"Setup complete.\n\nCreated parts: {result.CreatedParts}\nUpdated parts: {result.UpdatedParts}\nSkipped parts: {result.SkippedParts}",
      "Laminate Setup Wizard",
      MessageBoxButtons.OK,
      MessageBoxIcon.Information);
  }

  /// <summary>
  /// Yes maps to Update and No to Skip. Cancel, or closing the box any other way, maps to Cancel.
  /// </summary>
  private ExistingPartDecision PromptExistingPartUpdate(string partName)
  {
    var answer = MessageBox.Show(
      this,
      $"Moulded part \"{partName}\" already exists. Update it from the Rhino layer structure?",
      "Laminate Setup Wizard",
      MessageBoxButtons.YesNoCancel,
      MessageBoxIcon.Question);

    return answer switch
    {
      DialogResult.Yes => ExistingPartDecision.Update,
      DialogResult.No => ExistingPartDecision.Skip,
      _ => ExistingPartDecision.Cancel
    };
  }

  private Button UpdateSelectedButton()
  {
    var button = new Button
    {
      AutoSize = true,
      Text = "Update Selected",
      Margin = new Padding(0, 0, 6, 4)
    };
    button.Click += (_, _) =>
    {
      if (!EnsureFeatureAvailable()) return;
      // Exceptions from the update, including validation failures, reach this handler and are
      // shown as errors.
      try { UpdateSelectedPartsFromRhinoLayers(); }
      catch (System.Exception ex)
      {
        MessageBox.Show(this, ex.Message, "BelvaTra",
          MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    };
    return button;
  }

  /// <summary>
  /// Works from the selected list items but looks each part up again by Id in the freshly loaded
  /// project. The project is saved once, after the loop, so an exception before that point leaves
  /// the stored project unchanged. For example, with three parts selected, one no longer in the
  /// project and one with no matching layer, the result is "Updated parts: 1" followed by both
  /// names and a warning icon.
  /// </summary>
  private void UpdateSelectedPartsFromRhinoLayers()
  {
    var selectedParts = _parts.SelectedItems
      .OfType<PartListItem>()
      .Select(item => item.Part)
      .ToList();

    if (selectedParts.Count == 0)
    {
      MessageBox.Show(this, "Select one or more moulded parts to update.", "BelvaTra",
        MessageBoxButtons.OK, MessageBoxIcon.Information);
      return;
    }

    var doc = Rhino.RhinoDoc.ActiveDoc;
    if (doc is null)
    {
      MessageBox.Show(this, "No active Rhino document.", "BelvaTra",
        MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }

    var projectStore = new ProjectStore();
    var project = projectStore.Load(doc);
    var materials = new MaterialLibraryStore().Load();
    var setupService = new SetupWizardService();
    var partTableGeometryService = new PartLaminateTableGeometryService();
    // Overrides are kept by default. The prompt appears only when some selected part in the
    // project has a zone with manual overrides, and cancelling it returns before anything is
    // changed.
    var keepOverrides = true;
    if (project.Parts.Where(part => selectedParts.Any(selected => selected.Id == part.Id))
      .SelectMany(part => part.Zones).Any(CoverageZoneSyncService.HasManualOverrides))
    {
      using var dialog = new ZoneOverrideDialog();
      if (DesignerWindowHost.ShowChildDialog(dialog, this) != DialogResult.OK) return;
      keepOverrides = dialog.KeepOverrides;
    }
    var updatedCount = 0;
    var missingLayers = new List<string>();

    foreach (var selected in selectedParts)
    {
      var projectPart = project.Parts.FirstOrDefault(part => part.Id == selected.Id);
      if (projectPart is null)
      {
        // A part missing from the stored project is reported in the same list as one whose Rhino
        // layer is missing.
        missingLayers.Add(selected.Name);
        continue;
      }

      var layer = FindBestPartLayer(doc, projectPart);
      if (layer is null)
      {
        missingLayers.Add(projectPart.Name);
        continue;
      }

      var updatedPart = setupService.BuildPartFromLayer(doc, layer, projectPart, keepOverrides, false);
      RemoveDeadCoverageReferences(updatedPart);
      // Cannot be -1, because projectPart was found in the same list by the same Id; writing to
      // this index keeps the order of the parts.
      var projectPartIndex = project.Parts.FindIndex(part => part.Id == projectPart.Id);
      project.Parts[projectPartIndex] = updatedPart;
      setupService.UpdateExistingPartDetailLayerVisibility(doc, updatedPart, layer);
      // Rebuilds the drawing tables that belong to this one part. The project-wide report tables
      // are updated once, after the loop.
      partTableGeometryService.UpdateLinkedPartTables(doc, updatedPart, materials);
      updatedCount++;
    }

    projectStore.Save(doc, project);
    UpdateLinkedReportTables(doc, project, materials);
    RefreshViewSafe();
    doc.Views.Redraw();

    var message = $"Updated parts: {updatedCount}";
    if (missingLayers.Count > 0)
      message += System.Environment.NewLine + "Could not find Rhino layer for: " + string.Join(", ", missingLayers);

    MessageBox.Show(
      this,
      message,
      "BelvaTra",
      MessageBoxButtons.OK,
      missingLayers.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
  }

  private static Rhino.DocObjects.Layer? FindBestPartLayer(Rhino.RhinoDoc doc, MouldedPart part) => CoverageZoneSyncService.FindPartLayer(doc, part);

  /// <summary>
  /// Keeps only coverage ids that still name a zone of this part and drops duplicates, keeping the
  /// first occurrence of each. For example, with zones A and B, a layer listing B, C, B, A becomes
  /// B, A.
  /// </summary>
  private static void RemoveDeadCoverageReferences(MouldedPart part)
  {
    var ids = part.Zones.Select(zone => zone.Id).ToHashSet();
    foreach (var layer in part.Layers)
      layer.CoverageZoneIds = layer.CoverageZoneIds.Where(ids.Contains).Distinct().ToList();
  }

  /// <summary>
  /// Opens the editor for the first selected part only.
  /// </summary>
  private void EditSelectedPart()
  {
    if (_parts.SelectedItem is not PartListItem selected)
    {
      MessageBox.Show(this, "Select a moulded part to edit.", "BelvaTra",
        MessageBoxButtons.OK, MessageBoxIcon.Information);
      return;
    }

    ShowPartDesignDialog(selected.Part);
  }

  /// <summary>
  /// The confirmation text names the part when one is selected and gives a count otherwise. Parts
  /// are removed from a freshly loaded project by Id. If none of them were still stored, the view
  /// is only refreshed. Otherwise the project is saved, and then linked part tables are deleted for
  /// every selected Id.
  /// </summary>
  private void DeleteSelectedPart()
  {
    var selectedParts = _parts.SelectedItems
      .OfType<PartListItem>()
      .Select(item => item.Part)
      .ToList();

    if (selectedParts.Count == 0)
    {
      MessageBox.Show(this, "Select a moulded part to delete.", "BelvaTra",
        MessageBoxButtons.OK, MessageBoxIcon.Information);
      return;
    }

    var doc = Rhino.RhinoDoc.ActiveDoc;
    if (doc is null)
    {
      MessageBox.Show(this, "No active Rhino document.", "BelvaTra",
        MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }

    var targetText = selectedParts.Count == 1
      ? "\"" + selectedParts[0].Name + "\""
      : $"{selectedParts.Count} selected moulded parts";

    if (MessageBox.Show(this,
      "Delete " + targetText + " and any linked part tables?",
      "BelvaTra",
      MessageBoxButtons.YesNo,
      MessageBoxIcon.Warning) != DialogResult.Yes)
    {
      return;
    }

    var projectStore = new ProjectStore();
    var project = projectStore.Load(doc);
    var selectedIds = selectedParts.Select(part => part.Id).ToHashSet();

    if (project.Parts.RemoveAll(part => selectedIds.Contains(part.Id)) == 0)
    {
      RefreshViewSafe();
      return;
    }

    projectStore.Save(doc, project);
    var partTableGeometryService = new PartLaminateTableGeometryService();
    foreach (var partId in selectedIds)
      partTableGeometryService.DeleteLinkedPartTables(doc, partId);
    // The deletion is saved; a remaining part that fails validation leaves the report tables as
    // they are and is shown, and the list is still refreshed.
    try { UpdateLinkedReportTables(doc, project, new MaterialLibraryStore().Load()); }
    catch (System.Exception ex) { MessageBox.Show(this, ex.Message, "Coverage hierarchy requires correction"); }
    RefreshViewSafe();
  }

  /// <summary>
  /// A new part has no baseline. An existing part is read back from the document through
  /// ReadForEditing, and a failure there stops before any dialog opens. The save callback captures
  /// this document and baseline, so each open dialog saves against the document it was opened on.
  /// </summary>
  private void ShowPartDesignDialog(MouldedPart? existingPart = null)
  {
    var doc = Rhino.RhinoDoc.ActiveDoc;
    if (doc is null)
    {
      MessageBox.Show(this, "No active Rhino document.", "BelvaTra",
        MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }

    var materials = new MaterialLibraryStore().Load();
    MouldedPart? baseline;
    try { baseline = existingPart is null ? null : CoverageZoneSyncService.ReadForEditing(doc, existingPart); }
    catch (System.Exception ex) { MessageBox.Show(this, ex.Message, "BelvaTra"); return; }
    var dialog = new PartDesignDialog(materials, baseline, doc);
    // The dialog supplies its edited part, and it also supplies its current materials and whether
    // it imported any when the callback runs.
    dialog.SavePartHandler = part => SavePartFromDialog(doc, part, dialog.Materials, baseline, dialog.HasImportedMaterials);
    _openPartDialogs.Add(dialog);
    dialog.FormClosed += (_, _) =>
    {
      _openPartDialogs.Remove(dialog);
      dialog.Dispose();
    };

    DesignerWindowHost.ShowChild(dialog, this);
  }

  /// <summary>
  /// Returns true only when the whole save succeeded, so the dialog can tell whether its save was
  /// applied. The document must still be the active one, and the name must not match another part's
  /// name, ignoring case. The project is serialised to JSON first so it can be restored if a later
  /// step throws.
  /// </summary>
  private bool SavePartFromDialog(
    Rhino.RhinoDoc doc,
    MouldedPart createdPart,
    IReadOnlyList<MaterialDefinition> materials,
    MouldedPart? baseline,
    bool saveMaterials = false)
  {
    if (!ReferenceEquals(Rhino.RhinoDoc.ActiveDoc, doc))
    {
      MessageBox.Show(this, "Switch back to the Rhino document where this editor was opened before saving.",
        "BelvaTra");
      return false;
    }

    var projectStore = new ProjectStore();
    var project = projectStore.Load(doc);
    var duplicateName = project.Parts.Any(part =>
      part.Id != createdPart.Id &&
      part.Name.Equals(createdPart.Name, System.StringComparison.OrdinalIgnoreCase));
    if (duplicateName)
    {
      MessageBox.Show(this, "A moulded part named \"" + createdPart.Name + "\" already exists.",
        "BelvaTra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return false;
    }

    var before = System.Text.Json.JsonSerializer.Serialize(project);
    var undoId = doc.BeginUndoRecord("Save BelvaTra part and coverage layers");
    // An undo record id of 0 means none could be started; saving stops here so no change is made
    // outside an undo record.
    if (undoId == 0) { MessageBox.Show(this, "Finish the current Rhino command before saving the part.", "BelvaTra"); return false; }
    try
    {
      if (saveMaterials)
      {
        var store = new MaterialLibraryStore();
        var current = store.Load();
        // Adds only materials whose names are not already in the library, ignoring case. For
        // example, with "Glass 600" stored, "glass 600" is skipped and "Carbon 200" is added.
        foreach (var material in materials.Where(material => current.All(item => !item.Name.Equals(material.Name, System.StringComparison.OrdinalIgnoreCase))))
          current.Add(material);
        store.Save(current);
      }
      // Writes the coverage layers to the document relative to the baseline, then reads the part
      // back so the stored copy matches what is now in Rhino.
      CoverageZoneSyncService.SaveLayers(doc, createdPart, baseline);
      createdPart = CoverageZoneSyncService.ReadForEditing(doc, createdPart);
      RemoveDeadCoverageReferences(createdPart);
      var existingIndex = project.Parts.FindIndex(part => part.Id == createdPart.Id);
      if (existingIndex >= 0) project.Parts[existingIndex] = createdPart;
      else project.Parts.Add(createdPart);
      projectStore.Save(doc, project);
      new PartLaminateTableGeometryService().UpdateLinkedPartTables(doc, createdPart, materials);
      UpdateLinkedReportTables(doc, project, materials);
      doc.EndUndoRecord(undoId);
      // Setting undoId to 0 marks the record as closed, so an exception from the remaining steps
      // does not roll back the committed change.
      undoId = 0;
      RefreshViewSafe();
      doc.Views.Redraw();
      return true;
    }
    catch (System.Exception ex)
    {
      // Closes the open record, undoes the Rhino changes it holds and writes back the project
      // snapshot taken before the save.
      if (undoId != 0)
      {
        doc.EndUndoRecord(undoId);
        doc.Undo();
        projectStore.Save(doc, System.Text.Json.JsonSerializer.Deserialize<LaminateProject>(before)!);
      }
      MessageBox.Show(this, "The part could not be saved: " + ex.Message, "BelvaTra",
        MessageBoxButtons.OK, MessageBoxIcon.Error);
      return false;
    }
  }

  /// <summary>
  /// Validates every part first, so a hierarchy exception propagates before any table is touched.
  /// Both reports are then built from the whole project and passed together to the geometry
  /// service.
  /// </summary>
  private static void UpdateLinkedReportTables(
    Rhino.RhinoDoc doc,
    LaminateProject project,
    IReadOnlyList<MaterialDefinition> materials)
  {
    foreach (var part in project.Parts) CoverageZoneHierarchy.Validate(part, doc);
    var calculation = new CalculationService();
    var quantitySurvey = calculation.BuildQuantitySurvey(project, materials);
    var weightSummary = calculation.BuildWeightSummary(project, materials);
    new ReportTableGeometryService().UpdateLinkedReportTables(
      doc,
      quantitySurvey,
      weightSummary);
  }

  /// <summary>
  /// Shows the exception text in the overview instead of throwing, so the constructor and the event
  /// handlers that call this keep running; the part list may be left partly rebuilt.
  /// </summary>
  private void RefreshViewSafe()
  {
    try { RefreshView(); }
    catch (System.Exception ex) { _overview.Text = "BelvaTra panel failed to refresh." + System.Environment.NewLine + ex; }
  }

  /// <summary>
  /// Reloads the project and the materials on every call and rebuilds the part list and the
  /// overview text. The list and the per-part section are both sorted by name. The weight and
  /// quantity survey sections show at most the first 20 rows each.
  /// </summary>
  private void RefreshView()
  {
    var doc = Rhino.RhinoDoc.ActiveDoc;
    if (doc is null)
    {
      _overview.Text = "No active Rhino document.";
      return;
    }

    var projectStore = new ProjectStore();
    var materialStore = new MaterialLibraryStore();
    var project = projectStore.Load(doc);
    var materials = materialStore.Load();
    var calculation = new CalculationService();
    var rows = calculation.BuildWeightSummary(project, materials);
    var quantitySurveyRows = calculation.BuildQuantitySurvey(project, materials);
    var totals = calculation.BuildTotals(rows);
    // Captured before Clear, which drops the selection. Only one part is selected again by Id
    // afterwards, even if several were selected before.
    var selectedPartId = (_parts.SelectedItem as PartListItem)?.Part.Id;

    _parts.Items.Clear();
    foreach (var part in project.Parts.OrderBy(part => part.Name))
    {
      var item = new PartListItem(part);
      _parts.Items.Add(item);
      if (selectedPartId == part.Id) _parts.SelectedItem = item;
    }

    var lines = new List<string>
    {
      "Vessel: " + project.VesselName,
      $"Parts: {project.Parts.Count}",
      "Global material library: " + materialStore.LibraryPath,
      string.Empty,
      "PARTS"
    };

    foreach (var part in project.Parts.OrderBy(part => part.Name))
    {
      lines.Add(part.Name);
      lines.Add($"  Zones: {part.Zones.Count}, Layers: {part.Layers.Count}, Manual additions: {part.ManualAdditions.Count}");
      foreach (var zone in part.Zones.OrderBy(zone => zone.Name))
      {
        // Zones with a manual area override are marked so they stand out in the listing.
        var manual = zone.IsManualAreaOverride ? " MANUAL" : string.Empty;
        lines.Add($"  - {zone.Name}: {zone.EffectiveAreaM2:0.###} m2, CG {zone.CgXmm:0}, {zone.EffectiveCgYmm:0}, {zone.CgZmm:0} mm{manual}");
      }
    }

    lines.Add(string.Empty);
    lines.Add("WEIGHT SUMMARY");
    lines.Add($"Mass {totals.Item1:0.###} kg | LCG {totals.Item2:0} | TCG {totals.Item3:0} | VCG {totals.Item4:0}");
    foreach (var row in rows.Take(20))
      lines.Add($"{row.PartName} / {row.Item}: {row.MassKg:0.###} kg ({row.AreaM2:0.###} m2)");

    lines.Add(string.Empty);
    lines.Add("QUANTITY SURVEY");
    foreach (var row in quantitySurveyRows.Take(20))
      lines.Add(row.IsResin ? $"{row.Name}: {row.MaterialKg:0.###} kg" : $"{row.Name}: {row.AreaM2:0.###} m², {row.MaterialKg:0.###} kg");

    _overview.Text = string.Join(System.Environment.NewLine, lines);
  }

  /// <summary>
  /// Wraps a part for the ListBox, which shows each item through ToString.
  /// </summary>
  private sealed class PartListItem
  {
    public PartListItem(MouldedPart part) => Part = part;
    public MouldedPart Part { get; }

    public override string ToString() => $"{Part.Name} ({Part.Zones.Count} zones, {Part.Layers.Count} layers)";
  }

  /// <summary>
  /// Returns true when the licence allows use. Otherwise it shows the licence message, followed
  /// after a blank line by the call to action when that text is not blank, and returns false so the
  /// caller stops.
  /// </summary>
  private bool EnsureFeatureAvailable()
  {
    var license = RhinoLaminateDesigner.Services.LicensingService.Instance.GetStatus();
    if (license.AllowsUse) return true;
    var cta = RhinoLaminateDesigner.Services.LicensingGate.CallToAction(license);
    var message = string.IsNullOrWhiteSpace(cta) ? license.Message : license.Message + "\n\n" + cta;
    MessageBox.Show(this, message, "BelvaTra Licensing", MessageBoxButtons.OK, MessageBoxIcon.Information);
    return false;
  }
}
