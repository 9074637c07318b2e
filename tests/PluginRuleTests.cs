/*
 * Tests that check the plug-in's rules through a fresh document from Plugin.Open. They cover five
 * things: a project saved with the document and read back after reopening, report table rows and
 * their totals, fibre fraction display, the Default layer for generated geometry, and live
 * recolouring of part table headers. The last test starts a contrast monitor and stops it in a
 * finally block, so a failing assert cannot leave it running for later tests.
 */
using System.Drawing;
using Rhino.UI;
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;

namespace BelvaTra.Tests;

/// <summary>The rules and error paths the plug-in's jobs rest on.</summary>
public sealed class PluginRuleTests
{
    [Fact]
    public void ProjectTravelsWithTheDocumentFile()
    {
        var doc = Plugin.Open();
        // A new document starts with no parts, so any part found after reopening must have come
        // from the saved file.
        Assert.Empty(new ProjectStore().Load(doc).Parts);
        Plugin.AddHullPart(doc);
        // Each save gets a fresh Guid name under the per-run temporary folder, so runs and tests
        // never overwrite each other's files.
        var path = Path.Combine(TestStorage.Home, Guid.NewGuid().ToString("N") + ".json");
        StandInHost.SaveDocument(doc, path);

        var reopened = StandInHost.OpenDocument(path);
        // A new ProjectStore reads the reopened document, so the part has to be rebuilt from the
        // file and not from the first store.
        var part = Assert.Single(new ProjectStore().Load(reopened).Parts);
        Assert.Equal("Hull", part.Name);
        // The zone areas must add up to 14, compared to six decimal places.
        Assert.Equal(14, part.Zones.Sum(zone => zone.AreaM2), 6);
    }

    [Fact]
    public void ReportRowsAreEmptyForNoInputAndEndWithTheirTotals()
    {
        Assert.Empty(ReportTableDataService.WeightRows(Array.Empty<SummaryRow>()));
        Assert.Empty(ReportTableDataService.QuantityRows(Array.Empty<QuantitySurveyRow>()));
        Assert.Equal(5, ReportTableDataService.QuantityHeaders.Count);

        var weight = ReportTableDataService.WeightRows(new[]
        {
            new SummaryRow("Hull", "Bottom", 1, 2, 2, 1000, 0, 0, false),
            new SummaryRow("Hull", "Topsides", 1, 2, 2, 3000, 0, 500, false),
            new SummaryRow("Deck", "Deck", 1, 4, 4, 2000, 100, 1000, false)
        });
        Assert.Equal(new[] { "Hull", "4.00", "2000", "0", "250", "8000", "0", "1000" }, weight[0]);
        // The expected figures match area-weighted averages and area-times-value sums: Hull has
        // 2×1000 + 2×3000 = 8000, and 8000 / 4 = 2000; the totals row adds Deck for 16000 / 8 =
        // 2000.
        Assert.Equal(new[] { "TOTAL", "8.00", "2000", "50", "625", "16000", "400", "5000" }, weight[2]);

        var survey = ReportTableDataService.QuantityRows(new[]
        {
            new QuantitySurveyRow("DBC-400", "Fibre - Eglass", 14, 5.6, 7, 12.6, 10),
            new QuantitySurveyRow("Epoxy", "Resin", 0, 7, 7, 7, 0, IsResin: true)
        });
        // The resin row shows "-" and "0" where fibre rows have figures.
        Assert.Equal(new[] { "Epoxy", "Resin", "-", "0", "7.00" }, survey[1]);
        // The totals row sums the last column: 12.6 + 7 = 19.60.
        Assert.Equal("19.60", survey[2][4]);
    }

    [Fact]
    public void FibreFractionsShowOnlyForFibreMaterials()
    {
        Assert.Equal(("-", "-"), FibreFractionDisplay.Values(null, LaminateProcess.Vacuum));
        var core = new MaterialDefinition { Type = MaterialTypeCatalog.Core, CoreDensityKgPerM3 = 80, HandThicknessMm = 10 };
        MaterialLibraryStore.ApplyFormulaDrivers(core, new MaterialFormulaSettings());
        Assert.Equal(("-", "-"), FibreFractionDisplay.Values(core, LaminateProcess.Vacuum));

        var fibre = new MaterialDefinition { Type = MaterialTypeCatalog.FibreEglass, DryWeightGsm = 600 };
        MaterialLibraryStore.ApplyFormulaDrivers(fibre, new MaterialFormulaSettings());
        Assert.Equal(("50", "30.1"), FibreFractionDisplay.Values(fibre, LaminateProcess.Vacuum));
        Assert.Equal("40", FibreFractionDisplay.Values(fibre, LaminateProcess.Hand).FibreWeight);
    }

    [Fact]
    public void GeneratedGeometryGoesOnADefaultLayerMadeAgainWhenDeleted()
    {
        var doc = Plugin.Open();
        var existing = GeneratedGeometryLayer.GetOrCreateDefault(doc);
        Assert.Equal("Default", doc.Layers[existing].FullPath);
        Assert.Equal(existing, GeneratedGeometryLayer.GetOrCreateDefault(doc));

        // Another layer is made current first, because Rhino will not delete the current layer and
        // the purge would fail.
        doc.Layers.SetCurrentLayerIndex(Plugin.LayerAt(doc, "Vessel").Index, true);
        Assert.True(doc.Layers.Purge(existing, true));
        // Once Default is purged, the same call must build a new layer at a new index and not hand
        // back the deleted one.
        var made = GeneratedGeometryLayer.GetOrCreateDefault(doc);
        Assert.NotEqual(existing, made);
        Assert.False(doc.Layers[made].IsDeleted);
    }

    [Fact]
    public void ZoneColourChangeRefreshesThePartTableHeaderContrastWhileLoaded()
    {
        var doc = Plugin.Open();
        var part = Plugin.AddHullPart(doc);
        new PartLaminateTableGeometryService().PlacePartTable(doc, part, new MaterialLibraryStore().Load(), Rhino.Geometry.Point3d.Origin);
        var bottom = Plugin.LayerAt(doc, "Vessel::Hull::Bottom");

        List<Color> HeaderColours() => doc.InstanceDefinitions.SelectMany(definition => definition.GetObjects())
            .Where(obj => obj.Geometry is Rhino.Geometry.TextEntity).Select(obj => obj.Attributes.ObjectColor).ToList();

        void Recolour(Color colour)
        {
            // Layers.Modify takes a Layer object, so the colour change is made on a copy of the
            // Bottom layer's attributes.
            var updated = new Rhino.DocObjects.Layer();
            updated.CopyAttributesFrom(bottom);
            updated.Color = colour;
            doc.Layers.Modify(updated, bottom.Index, true);
        }

        CoverageHeaderContrastMonitor.Start();
        try
        {
            Recolour(Color.White);
            var onWhite = HeaderColours();
            Recolour(Color.Black);
            // The header text colour must differ between a white and a black zone, which only
            // happens while the monitor reacts to layer changes.
            Assert.NotEqual(onWhite, HeaderColours());
        }
        finally
        {
            CoverageHeaderContrastMonitor.Stop();
        }
    }
}
