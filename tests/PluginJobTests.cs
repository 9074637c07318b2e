/*
 * Runs the plug-in's commands and services without the designer window, against the hull test
 * document. Most tests add the Hull part, then check the weight and quantity reports, placed
 * tables, exported files and title block capture. Others check the licensing trial and activation
 * refusal, and the coverage rule. The constructor starts the trial for each test. Points and names
 * an action asks for are queued on Plugin.CommandLine before Run.
 */
using System.Globalization;
using Rhino.Commands;
using RhinoLaminateDesigner.Commands;
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;

namespace BelvaTra.Tests;

/// <summary>The plug-in's headless jobs, run behind the licence as the host runs them.</summary>
public sealed class PluginJobTests
{
    public PluginJobTests() => Plugin.StartTrial();

    /// <summary>
    /// One hand ply of DBC-400 over the 14 m2 of hull: 10 m2 bottom plus 4 m2 topsides.
    /// </summary>
    private static double HullMassKg()
    {
        var material = new MaterialLibraryStore().Load().Single(item => item.Name == "DBC-400");
        return 14 * material.WettedMassKgPerM2(LaminateProcess.Hand);
    }

    [Fact]
    public void WeightSummaryAndQuantitySurveyComeFromThePartInTheDocument()
    {
        var doc = Plugin.Open();
        Plugin.AddHullPart(doc);

        var (summary, survey) = CommandHelpers.BuildReports(doc);

        // Each summary item ends with "> zone name"; sorting makes the check independent of order.
        Assert.Equal(new[] { "Bottom", "Topsides" }, summary.Select(row => row.Item.Split('>').Last().Trim()).OrderBy(name => name));
        var weight = ReportTableDataService.WeightRows(summary);
        // One row for Hull plus a TOTAL row. The mass uses two decimals in the invariant culture.
        Assert.Equal(2, weight.Count);
        Assert.Equal(HullMassKg().ToString("0.00", CultureInfo.InvariantCulture), weight[0][1]);
        Assert.Equal("2000", weight[0][2]);
        Assert.Equal("Hull", weight[0][0]);
        Assert.Equal("TOTAL", weight[1][0]);
        var material = Assert.Single(survey, row => row.Name == "DBC-400");
        Assert.Equal(14, material.AreaM2, 6);
        Assert.Equal(HullMassKg(), survey.Sum(row => row.TotalKg), 6);
    }

    [Fact]
    public void InsertWeightTablePlacesTheFiguresAtThePickedPoint()
    {
        var doc = Plugin.Open();
        Plugin.AddHullPart(doc);
        // The queued point is consumed as the table's insertion point.
        Plugin.CommandLine.Enqueue("500,0,0");

        Assert.Equal(Result.Success, LaminatePlaceWeightSummaryAction.Run(doc));

        var texts = Plugin.TableTexts(doc);
        Assert.Contains("LAMINATE WEIGHT SUMMARY", texts);
        Assert.Contains("Hull", texts);
        Assert.Contains(HullMassKg().ToString("0.00", CultureInfo.InvariantCulture), texts);
    }

    [Fact]
    public void InsertQuantitySurveyTablePlacesTheMaterialRows()
    {
        var doc = Plugin.Open();
        Plugin.AddHullPart(doc);
        Plugin.CommandLine.Enqueue("0,0,0");

        Assert.Equal(Result.Success, LaminatePlaceQuantitySurveyAction.Run(doc));

        var texts = Plugin.TableTexts(doc);
        Assert.Contains("LAMINATE QUANTITY SURVEY", texts);
        Assert.Contains("DBC-400", texts);
        // 14.00 is the hull's ply area in m2.
        Assert.Contains("14.00", texts);
    }

    [Fact]
    public void CancelledInsertionPointPlacesNoTable()
    {
        var doc = Plugin.Open();
        Plugin.AddHullPart(doc);

        // With nothing queued, reading the point gives null, the action returns Cancel, and no
        // block is placed.
        Assert.Equal(Result.Cancel, LaminatePlaceWeightSummaryAction.Run(doc));
        Assert.Empty(Plugin.TableTexts(doc));
    }

    [Fact]
    public void ExportWritesCsvWorkbookAndImagesOfTheSameRows()
    {
        var doc = Plugin.Open();
        Plugin.AddHullPart(doc);

        Assert.Equal(Result.Success, LaminateExportReportsAction.Run(doc));

        var folder = CommandHelpers.DefaultExportFolder(doc);
        // The default export folder lies under the test storage root.
        Assert.StartsWith("/tmp/belvatra-tests/", folder);
        var files = Directory.GetFiles(folder);
        // Two CSVs and two images, plus a single XML workbook.
        Assert.Equal(2, files.Count(file => file.EndsWith(".csv")));
        Assert.Equal(2, files.Count(file => file.EndsWith(".png")));
        var csv = string.Join("\n", files.Where(file => file.EndsWith(".csv")).Select(File.ReadAllText));
        Assert.Contains("DBC-400", csv);
        Assert.Contains(HullMassKg().ToString("0.00", CultureInfo.InvariantCulture), csv);
        var workbook = File.ReadAllText(Assert.Single(files, file => file.EndsWith(".xml")));
        Assert.Contains("<Worksheet", workbook);
        Assert.Contains("DBC-400", workbook);
    }

    [Fact]
    public void TitleBlockCaptureSavesTheSelectedObjects()
    {
        var doc = Plugin.Open();
        var ids = doc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.AnyObject).Select(obj => obj.Id).ToList();
        doc.Objects.Select(ids, true);
        var name = "Block " + Guid.NewGuid().ToString("N");
        // The name answers the first prompt, and the empty line ends the capture.
        Plugin.CommandLine.Enqueue(name);
        Plugin.CommandLine.Enqueue("");

        Assert.Equal(Result.Success, LaminateCaptureTitleBlockAction.Run(doc));

        var store = new PluginOptionsStore();
        var definition = Assert.Single(store.Load().TitleBlocks, block => block.Name == name);
        Assert.True(File.Exists(store.TitleBlockPath(definition)));

        Plugin.CommandLine.Enqueue(name.ToUpperInvariant());
        // Capturing again with the name in upper case ends in Cancel.
        Assert.Equal(Result.Cancel, LaminateCaptureTitleBlockAction.Run(doc));
    }

    [Fact]
    public void TrialStartsAndActivationIsRefusedWithoutLicensingConfiguration()
    {
        var root = Path.Combine(TestStorage.Home, "licensing-" + Guid.NewGuid().ToString("N"));
        // A separate service with its own root, so the trial already started by the constructor
        // does not count here: it begins NotStarted and allows no use.
        var licensing = new LicensingService(root, () => DateTimeOffset.UtcNow, KeygenLicenseClient.ValidateLicenseKeyAsync);
        Assert.Equal(LicenseStatusKind.NotStarted, licensing.GetStatus().Kind);
        Assert.False(licensing.GetStatus().AllowsUse);

        Assert.True(licensing.StartTrial().Success);
        var status = licensing.GetStatus();
        Assert.Equal(LicenseStatusKind.TrialActive, status.Kind);
        // A newly started trial reports 14 days remaining.
        Assert.Equal(14, status.DaysRemaining);

        // Activation fails because licensing is not configured, and a blank email gets the entry
        // prompt instead.
        var activation = licensing.ActivateAsync("buyer@example.com", "KEY-1234").GetAwaiter().GetResult();
        Assert.False(activation.Success);
        Assert.Contains("not configured", activation.Message);
        Assert.Equal("Enter both the purchaser email address and licence key.",
            licensing.ActivateAsync(" ", "KEY-1234").GetAwaiter().GetResult().Message);
    }

    [Fact]
    public void LayerCoversOnlyTheLeafZonesItNames()
    {
        // A layer applies only to a leaf zone whose id it lists: a group listed by id does not
        // count, and an unlisted zone does not count.
        var covered = new CoverageZone();
        var group = new CoverageZone { IsGroup = true };
        var layer = new LaminateLayer { CoverageZoneIds = { covered.Id, group.Id } };
        var materials = new Dictionary<string, MaterialDefinition>();

        Assert.True(LaminateCoverageRules.Applies(layer, covered, materials));
        Assert.False(LaminateCoverageRules.Applies(layer, group, materials));
        Assert.False(LaminateCoverageRules.Applies(layer, new CoverageZone(), materials));
    }
}
