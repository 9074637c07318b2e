using System.Windows.Forms;
using Rhino.UI;
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;
using RhinoLaminateDesigner.UI;

namespace BelvaTra.Tests;

/// <summary>
/// The designer window as the LaminateDesigner command opens it, driven through its buttons.
/// </summary>
public sealed class DesignerWindowTests : IDisposable
{
    /// <summary>
    /// The field initialiser runs before the constructor body, so the document is open before
    /// Plugin.StartTrial runs.
    /// </summary>
    private readonly Rhino.RhinoDoc _doc = Plugin.Open();

    public DesignerWindowTests() => Plugin.StartTrial();

    /// <summary>
    /// Closing the window after every test keeps Window's Single lookup from meeting two forms
    /// titled BelvaTra.
    /// </summary>
    public void Dispose() => UiCommandBridge.CloseDesignerWindow();

    /// <summary>
    /// Single throws unless exactly one open form has this title, so every lookup also checks that
    /// only one designer window is open.
    /// </summary>
    private static Form Window() => Application.OpenForms.Cast<Form>().Single(form => form.Text == "BelvaTra");

    private static LaminateDesignerPanel Panel()
    {
        UiAssemblyBridge.ShowDesignerWindow();
        return Modal.Find<LaminateDesignerPanel>(Window());
    }

    private static OptionsDialog Options(LaminateDesignerPanel panel)
    {
        panel.ShowOptions();
        return Modal.Find<OptionsDialog>(panel);
    }

    private static ListBox Parts(LaminateDesignerPanel panel) => Modal.Find<ListBox>(panel);

    private static string Overview(LaminateDesignerPanel panel) => Modal.Find<TextBox>(panel, box => box.Multiline).Text;

    /// <summary>
    /// Assert.IsType fails the test when the dialog that opened is not a T, so each handler also
    /// checks which dialog appeared. Returning OK accepts the dialog after fill has set its fields.
    /// </summary>
    private static DialogResult Fill<T>(Form form, Action<T> fill) where T : Form
    {
        fill(Assert.IsType<T>(form));
        return DialogResult.OK;
    }

    /// <summary>
    /// Reads the project afresh from the document on each call, so assertions see what the window
    /// saved there.
    /// </summary>
    private LaminateProject Project() => new ProjectStore().Load(_doc);

    /// <summary>
    /// The Update Selected and Delete Part buttons act on the part picked here.
    /// </summary>
    private static void SelectFirstPart(LaminateDesignerPanel panel) => Parts(panel).SelectedIndex = 0;

    [Fact]
    public void BothCommandsShowOneWindowAndEveryActionWaitsForTheTrial()
    {
        // Removing the licensing state file undoes the trial started in the constructor, so every
        // action below must be refused.
        File.Delete(LicensingService.Instance.StatePath);
        var host = StandInHost.LoadPlugIn(typeof(LicensingService).Assembly.Location, out _);
        Assert.Equal(Rhino.PlugIns.LoadReturnCode.Success, host);
        // Both commands run, and Window's Single lookup then shows that they share one window.
        StandInHost.RunCommand("LaminateDesigner");
        StandInHost.RunCommand("BelvaTra");
        var panel = Modal.Find<LaminateDesignerPanel>(Window());

        // Each button is clicked with no dialog handler and must show exactly one message, the
        // licensing refusal.
        foreach (var button in new[] { "Add Part", "Setup Wizard", "Insert Weight Table", "Edit QS Table", "Export" })
        {
            var shown = Modal.Run(() => Modal.Click(panel, button));
            Assert.StartsWith("BelvaTra Licensing: Trial not started.", Assert.Single(shown));
        }

        var options = Options(panel);
        Assert.Contains("mm", Modal.Find<Label>(options, label => label.Text.Contains("m2")).Text);
        // The options dialog still works without a trial, and starting the trial there switches
        // the status to TrialActive.
        Assert.StartsWith("BelvaTra Licensing: Trial started.", Assert.Single(Modal.Run(() => Modal.Click(options, "Start 14-day Trial"))));
        Assert.Equal(LicenseStatusKind.TrialActive, LicensingService.Instance.GetStatus().Kind);
        // ShutDown clears the plug-ins and commands this test registered, so later tests start
        // with an empty command table.
        StandInHost.ShutDown();
    }

    [Fact]
    public void ActivationIsRefusedWithTheLicensingMessages()
    {
        var options = Options(Panel());

        // A handler that fills nothing accepts the ActivationDialog empty; the message checked is
        // the second text Modal.Run returns.
        var empty = Modal.Run(() => Modal.Click(options, "Activate Licence"), form => Fill<ActivationDialog>(form, _ => { }));
        Assert.Equal("BelvaTra Licensing: Enter both the purchaser email address and licence key.", empty[1]);

        var filled = Modal.Run(() => Modal.Click(options, "Activate Licence"), form => Fill<ActivationDialog>(form, dialog =>
        {
            var boxes = Modal.All(dialog).OfType<TextBox>().ToList();
            boxes[0].Text = "buyer@example.com";
            boxes[1].Text = "KEY-1234";
        }));
        Assert.Contains("not configured", filled[1]);
    }

    [Fact]
    public void AKeySavedWithoutActivationIsRefusedByCheckAndCanBeRemoved()
    {
        // The key is written straight into the state file without activation, and the status stays
        // TrialActive despite it.
        var state = LicensingService.Instance.LoadState();
        state.LicenseKey = "EDITED-IN";
        File.WriteAllText(LicensingService.Instance.StatePath, System.Text.Json.JsonSerializer.Serialize(state));
        Assert.Equal(LicenseStatusKind.TrialActive, LicensingService.Instance.GetStatus().Kind);
        var options = Options(Panel());

        Assert.Equal("BelvaTra Licensing: Activate a licence before checking its status.",
            Assert.Single(Modal.Run(() => Modal.Click(options, "Check Licence Status"))));
        string? renewal = null;
        // The handler copies the renewal dialog's text box contents and then cancels the dialog.
        Modal.Run(() => Modal.Click(options, "Renew Licence"), form =>
        {
            renewal = Modal.Find<TextBox>(form).Text;
            return DialogResult.Cancel;
        });
        Assert.Equal(BelvaTraLinks.RenewLicenceUrl, renewal);
        // The two handlers answer the two dialogs in turn, first Yes and then OK; removed[1] is
        // the second dialog's text.
        var removed = Modal.Run(() => Modal.Click(options, "Deactivate Local Licence"), _ => DialogResult.Yes, _ => DialogResult.OK);
        Assert.Equal("BelvaTra Licensing: Local activation details have been removed.", removed[1]);
        Assert.Null(LicensingService.Instance.LoadState().LicenseKey);
        Assert.False(Modal.Find<Button>(options, button => button.Text == "Deactivate Local Licence").Enabled);
    }

    [Fact]
    public void AboutAndEulaShowTheirTexts()
    {
        var options = Options(Panel());

        // Only the prefix up to "Version " is checked, so the assertion does not depend on the
        // version number.
        Assert.StartsWith("About BelvaTra: BelvaTra for Rhino\nVersion ", Assert.Single(Modal.Run(() => Modal.Click(options, "About"))));
        string? eula = null;
        Modal.Run(() => Modal.Click(options, "View EULA"), form =>
        {
            // Joins the Text of every control on the EULA form, so the checks find the wording
            // wherever it is shown.
            eula = string.Join("\n", Modal.All(form).Select(control => control.Text));
            return DialogResult.Cancel;
        });
        Assert.Contains("BelvaTra", eula);
        Assert.Contains("licence", eula, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void TitleBlocksAreAddedFromTheSelectionRenamedAndDeleted()
    {
        var options = Options(Panel());
        var list = Modal.Find<ListBox>(options);
        // A random six-character suffix keeps the name unique, because PluginOptionsStore loads
        // title blocks without any document and they outlast the test.
        var name = "Frame " + Guid.NewGuid().ToString("N").Substring(0, 6);
        // Every object in the document is selected as the new title block's source, and an empty
        // line is queued for a command-line prompt that Add New may read.
        _doc.Objects.Select(_doc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.AnyObject).Select(obj => obj.Id), true);
        Plugin.CommandLine.Enqueue("");

        Modal.Run(() => Modal.Click(options, "Add New"), form => Fill<TextPromptDialog>(form, dialog => Modal.Find<TextBox>(dialog).Text = name));
        var added = new PluginOptionsStore().Load().TitleBlocks.Single(block => block.Name == name);
        // The list item is found by containment, because its text holds the name but need not
        // equal it.
        list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(item => item.ToString()!.Contains(name));

        // After the name prompt a further question is answered No. The Id check below proves that
        // the same block was renamed and no new one was added.
        Modal.Run(() => Modal.Click(options, "Edit Selected"),
            form => Fill<TextPromptDialog>(form, dialog => Modal.Find<TextBox>(dialog).Text = name + " A2"),
            _ => DialogResult.No);
        Assert.Equal(name + " A2", new PluginOptionsStore().Load().TitleBlocks.Single(block => block.Id == added.Id).Name);

        Modal.Run(() => Modal.Click(options, "Delete Selected"), _ => DialogResult.Yes);
        Assert.DoesNotContain(new PluginOptionsStore().Load().TitleBlocks, block => block.Id == added.Id);
        // Deleting a title block also removes its file at TitleBlockPath.
        Assert.False(File.Exists(new PluginOptionsStore().TitleBlockPath(added)));
    }

    [Fact]
    public void SetupWizardMakesThePartsAndTheirDrawingSheets()
    {
        var panel = Panel();

        // The first handler checks the wizard's preselected layer and page size before accepting
        // it, and the second accepts the dialog that follows.
        var shown = Modal.Run(() => Modal.Click(panel, "Setup Wizard"), form => Fill<SetupWizardDialog>(form, dialog =>
        {
            Assert.Equal("Vessel", dialog.SelectedLayer!.Name);
            Assert.Equal(WizardPageSize.A2, dialog.SelectedPageSize);
        }), _ => DialogResult.OK);

        // The Vessel::Hull sublayer becomes the part Hull, with a drawing sheet named after it
        // beside the Laminate Reports sheet.
        Assert.Contains("Created parts: 1", shown.Last());
        Assert.Equal("Hull", Assert.Single(Project().Parts).Name);
        var pages = _doc.Views.GetPageViews().Select(page => page.PageName).ToList();
        Assert.Contains("Laminate Reports", pages);
        Assert.Contains(pages, page => page.StartsWith("Hull"));
        Assert.Contains("Hull (2 zones", Parts(panel).Items[0].ToString());

        // Modify keeps the layer's index and id, so the second wizard run updates the existing
        // part and gives it the new layer name.
        var hull = Plugin.LayerAt(_doc, "Vessel::Hull");
        var renamed = new Rhino.DocObjects.Layer();
        renamed.CopyAttributesFrom(hull);
        renamed.Name = "Shell";
        Assert.True(_doc.Layers.Modify(renamed, hull.Index, true));
        // The rerun's three dialogs are answered in order with OK, Yes and OK.
        shown = Modal.Run(() => Modal.Click(panel, "Setup Wizard"), _ => DialogResult.OK, _ => DialogResult.Yes, _ => DialogResult.OK);
        Assert.Contains("Updated parts: 1", shown.Last());
        Assert.Equal("Shell", Assert.Single(Project().Parts).Name);
    }

    [Fact]
    public void PartTableUpdateAndDeleteWorkOnTheSelectedPart()
    {
        Plugin.AddHullPart(_doc);
        var panel = Panel();
        SelectFirstPart(panel);
        // Queued as the command-line point that Insert Part Table reads for placing the table.
        Plugin.CommandLine.Enqueue("0,0,0");

        Modal.Click(panel, "Insert Part Table");
        Assert.Contains("DBC-400", Plugin.TableTexts(_doc));

        var project = Project();
        // The saved manual override of 99 makes Update Selected open ZoneOverrideDialog. Choosing
        // the option whose text starts with Take drops the override, so the areas come back as 4
        // and 10.
        project.Parts[0].Zones.First(zone => !zone.IsGroup).AreaM2 = 99;
        project.Parts[0].Zones.First(zone => !zone.IsGroup).IsManualAreaOverride = true;
        new ProjectStore().Save(_doc, project);
        var updated = Modal.Run(() => Modal.Click(panel, "Update Selected"),
            form => Fill<ZoneOverrideDialog>(form, dialog => Modal.Find<RadioButton>(dialog, radio => radio.Text.StartsWith("Take")).Checked = true),
            _ => DialogResult.OK);
        Assert.Equal("BelvaTra: Updated parts: 1", updated.Last());
        Assert.Equal(new[] { 4.0, 10.0 }, Project().Parts[0].Zones.Where(zone => !zone.IsGroup).Select(zone => zone.AreaM2).OrderBy(area => area));

        project = Project();
        // A remaining part whose zone layer has since gained sublayers fails the document check.
        project.Parts.Add(new MouldedPart { Name = "Deck", Zones = { new CoverageZone { Name = "Panel", RhinoLayerId = Plugin.LayerAt(_doc, "Vessel::Hull").Id, AreaM2 = 1 } } });
        new ProjectStore().Save(_doc, project);
        SelectFirstPart(panel);
        // Hull's table text is removed, but the document check then objects to Deck's zone layer,
        // and the last message carries that report.
        var deleted = Modal.Run(() => Modal.Click(panel, "Delete Part"), _ => DialogResult.Yes);
        Assert.StartsWith("Coverage hierarchy requires correction: Layer 'Vessel::Hull' has sublayers", deleted.Last());
        Assert.Equal("Deck", Assert.Single(Project().Parts).Name);
        Assert.DoesNotContain("DBC-400", Plugin.TableTexts(_doc));
        Assert.StartsWith("Deck", Assert.Single(Parts(panel).Items.Cast<object>()).ToString());
        Assert.Equal("BelvaTra: Select a moulded part to edit.", Assert.Single(Modal.Run(() => Modal.Click(panel, "Edit Part"))));
    }

    [Fact]
    public void ReportsAreInsertedPreviewedAndTheirWasteMarginsEdited()
    {
        Plugin.AddHullPart(_doc);
        var panel = Panel();
        // One insertion point per table, read in click order, so the QS table goes 200 below the
        // weight table.
        Plugin.CommandLine.Enqueue("0,0,0");
        Plugin.CommandLine.Enqueue("0,-200,0");
        Modal.Click(panel, "Insert Weight Table");
        Modal.Click(panel, "Insert QS Table");
        Assert.Contains("LAMINATE WEIGHT SUMMARY", Plugin.TableTexts(_doc));

        // Preview and Edit leave a ReportOptionsDialog open after the click returns, so the test
        // takes it from OpenForms and does not answer it through Modal.Run.
        Modal.Click(panel, "Preview Weight Table");
        var preview = Application.OpenForms.OfType<ReportOptionsDialog>().Single();
        Assert.Equal("Hull", Modal.Find<DataGridView>(preview).Rows[0].Cells[0].Value);
        preview.Close();

        Modal.Click(panel, "Edit QS Table");
        var edit = Application.OpenForms.OfType<ReportOptionsDialog>().Single();
        var grid = Modal.Find<DataGridView>(edit);
        var row = grid.Rows.Cast<DataGridViewRow>().Single(item => Equals(item.Cells[0].Value, "DBC-400"));
        // Column 3 of the DBC-400 row holds its waste margin. Clicking OK stores it in the project
        // and rewrites the inserted table text.
        row.Cells[3].Value = "10";
        Modal.Click(edit, "OK");

        Assert.Equal(10, Project().WasteMarginPercent("DBC-400"));
        Assert.Contains("10", Plugin.TableTexts(_doc));
    }

    [Fact]
    public void OverviewListsThePartAndExportWritesTheReports()
    {
        Plugin.AddHullPart(_doc);
        var panel = Panel();

        Assert.Contains("Parts: 1", Overview(panel));
        Assert.Contains("Bottom: 10 m2, CG 2000, 1250, 0 mm", Overview(panel));
        Modal.Click(panel, "Export");
        // All files in the export folder are counted, so the folder must hold only this export's
        // files.
        Assert.Equal(5, Directory.GetFiles(RhinoLaminateDesigner.Commands.CommandHelpers.DefaultExportFolder(_doc)).Length);
    }
}
