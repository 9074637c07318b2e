/*
 * Draws a laminate report for one moulded part as Rhino lines, solid hatches and text, then packs
 * those objects into a block definition and inserts a block instance. The public placement and
 * update methods all go through DrawPartTable. DrawPartTable lays out the table top-down from an
 * anchor: title, resin system, section headers, coverage group headers, column headers, one row
 * per layer, per-zone totals and a part totals/quantity survey. ConvertObjectsToBlock then
 * collects every loose object carrying the same instance id, moves it into a definition and
 * replaces it with one instance. All later lookups depend on the user strings that NewAttributes
 * stamps on each object. RefreshCoverageHeaderContrast separately recolours header text inside
 * existing definitions.
 */
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

/// <summary>
/// A stateless service: every helper is static, and tables are found again only through the user
/// strings stamped on their objects.
/// </summary>
public sealed class PartLaminateTableGeometryService
{
    /// <summary>
    /// User-string keys written on every report object and block instance. The part and instance
    /// filters match on these values, so changing a key hides tables already saved in a document.
    /// </summary>
    private const string ReportTypeKey = "RhinoLaminateDesigner.ReportType";
    private const string PartIdKey = "RhinoLaminateDesigner.PartId";
    private const string InstanceIdKey = "RhinoLaminateDesigner.InstanceId";
    private const string AnchorKey = "RhinoLaminateDesigner.Anchor";
    private const string AnchorModeKey = "RhinoLaminateDesigner.AnchorMode";
    private const string ViewportIdKey = "RhinoLaminateDesigner.ViewportId";
    /// <summary>
    /// Compared case-insensitively by IsPartTableObject to tell report objects from other geometry.
    /// </summary>
    private const string PartLaminateReportType = "PartLaminateTable";
    // Fixed report text sizing: headings are 3 mm and body text is 2.5 mm.
    private const double HeadingTextHeight = 3.0;
    private const double BodyTextHeight = 2.5;
    /// <summary>
    /// Row heights in document units. TextHeightForCell subtracts 2 × CellPadding from them before
    /// fitting text.
    /// </summary>
    private const double HeadingRowHeight = 6.0;
    /// <summary>
    /// Taller than a body row so a zone header can hold its name line and its area line.
    /// </summary>
    private const double StackedHeadingRowHeight = 9.0;
    private const double BodyRowHeight = 5.5;
    /// <summary>
    /// Inset on each side of a cell. It is used both when measuring column widths and when
    /// anchoring left- or right-justified text.
    /// </summary>
    private const double CellPadding = 1.5;
    /// <summary>
    /// Used only when a measured bounding box is invalid. For example, 10 characters at 2.5 high
    /// estimate to 10 × 2.5 × 0.64 = 16 units.
    /// </summary>
    private const double TextWidthFallbackFactor = 0.64;
    // Stamps an inline header text with the layer it sits on, so sync recolouring leaves it.
    private const string HeaderLayerKey = "BelvaTra.CoverageHeaderLayerId";

    /// <summary>
    /// Where a table lives. ViewportId is Guid.Empty for model space, and NewAttributes only writes
    /// a viewport when it is non-empty.
    /// </summary>
    private sealed record PartTablePlacement(ActiveSpace Space, Guid ViewportId)
    {
        public static PartTablePlacement ModelSpace { get; } = new(ActiveSpace.ModelSpace, Guid.Empty);

        public static PartTablePlacement PageSpace(Guid viewportId)
            => new(ActiveSpace.PageSpace, viewportId);
    }

    /// <summary>
    /// TopRight means the anchor is the table's right edge. ReadAnchorMode falls back to TopLeft
    /// when no valid value is stored.
    /// </summary>
    private enum PartTableAnchor
    {
        TopLeft,
        TopRight
    }

    /// <summary>
    /// Places a new model-space table with a fresh instance id, its top-right corner at the anchor,
    /// and zone colours read from the document. If an instance of this part's table already exists,
    /// its definition is rewritten instead of a new one being added, so every instance of that
    /// block shows the new geometry.
    /// </summary>
    public void PlacePartTable(RhinoDoc doc, MouldedPart part, IEnumerable<MaterialDefinition> materials, Point3d anchor)
    {
        var existingDefinition = FindPartTableDefinition(doc, part.Id);
        // Materials are turned into a list once because the drawing code enumerates them several
        // times.
        DrawPartTable(doc, part, materials.ToList(), anchor, Guid.NewGuid(), PartTablePlacement.ModelSpace, PartTableAnchor.TopRight, zoneLayerDisplay: BuildZoneLayerDisplayFromDocument(doc, part), existingDefinitionIndex: existingDefinition?.Index);
        doc.Views.Redraw();
    }

    /// <summary>
    /// Same flow as PlacePartTable, but in the page's main viewport in page space. Zone colours
    /// come from the caller; when they are null, zone headers get no coloured fill.
    /// </summary>
    public void PlacePartTableOnPage(
        RhinoDoc doc,
        RhinoPageView page,
        MouldedPart part,
        IEnumerable<MaterialDefinition> materials,
        Point3d topRight,
        IReadOnlyDictionary<Guid, ZoneLayerDisplay>? zoneLayerDisplay)
    {
        var existingDefinition = FindPartTableDefinition(doc, part.Id);
        DrawPartTable(doc, part, materials.ToList(), topRight, Guid.NewGuid(), PartTablePlacement.PageSpace(page.MainViewport.Id), PartTableAnchor.TopRight, zoneLayerDisplay, existingDefinition?.Index);
        doc.Views.Redraw();
    }

    /// <summary>
    /// Redraws every existing instance of this part's table in place. Each instance keeps its
    /// instance id, placement and full transform, so any move, rotation or scale applied to it
    /// survives. All redraws share the definition index found before anything is deleted.
    /// </summary>
    public void UpdateLinkedPartTables(RhinoDoc doc, MouldedPart part, IEnumerable<MaterialDefinition> materials)
    {
        // Snapshot the part's own layer/sublayer colours (plus the layers themselves) so the
        // recoloured fills match the report header and reference the correct layer.
        var zoneLayerDisplay = BuildZoneLayerDisplayFromDocument(doc, part);
        var definition = FindPartTableDefinition(doc, part.Id);

        // Instance data is captured into a list first, so the later deletions don't disturb the
        // query. An instance whose stored id won't parse is given a new Guid.
        var instances = doc.Objects
            .GetObjectList(ObjectType.InstanceReference)
            .OfType<InstanceObject>()
            .Where(IsPartTableObject)
            .Where(instance => string.Equals(instance.Attributes.GetUserString(PartIdKey), part.Id.ToString(), StringComparison.OrdinalIgnoreCase))
            .Select(instance => new
            {
                Object = instance,
                InstanceId = Guid.TryParse(instance.Attributes.GetUserString(InstanceIdKey), out var id) ? id : Guid.NewGuid(),
                Anchor = TransformOrigin(instance.InstanceXform),
                Placement = ReadPlacement(instance) ?? PartTablePlacement.ModelSpace,
                Transform = instance.InstanceXform
            })
            .ToList();

        foreach (var instance in instances)
        {
            // Each redraw adds a fresh instance object, so the old instances are removed first.
            // The definition itself is reused through definition?.Index.
            doc.Objects.Delete(instance.Object, true);
        }

        var materialList = materials.ToList();
        foreach (var instance in instances)
        {
            DrawPartTable(doc, part, materialList, instance.Anchor, instance.InstanceId, instance.Placement, PartTableAnchor.TopRight, zoneLayerDisplay, definition?.Index, instance.Transform);
        }

        // Nothing was touched when no instance matched, so the views are only redrawn when at
        // least one table was redrawn.
        if (instances.Count > 0)
        {
            doc.Views.Redraw();
        }
    }

    // Reads each sublayer's colour and index from the live document.
    private static IReadOnlyDictionary<Guid, ZoneLayerDisplay>? BuildZoneLayerDisplayFromDocument(RhinoDoc doc, MouldedPart part)
    {
        // Returns null when the part has no layer or no descendant layer matches a zone. Callers
        // treat null as "draw zone headers without fills".
        var partLayer = CoverageZoneSyncService.FindPartLayer(doc, part);
        if (partLayer is null)
        {
            return null;
        }

        var display = new Dictionary<Guid, ZoneLayerDisplay>();
        foreach (var layer in CoverageZoneHierarchy.DescendantLayers(doc, partLayer))
        {
            // Layers are matched to zones through MatchZone using the layer id and name. A later
            // matching layer overwrites an earlier one for the same zone.
            var zone = CoverageZoneSyncService.MatchZone(part.Zones, layer.Id, layer.Name);
            if (zone is not null)
            {
                display[zone.Id] = new ZoneLayerDisplay(layer.Color, layer.Index);
            }
        }

        // An empty dictionary is collapsed to null so callers only need one check.
        return display.Count == 0 ? null : display;
    }

    /// <summary>
    /// Removes every object stamped as a report for this part, block instances and loose geometry
    /// alike. The block definitions themselves are left in the definition table.
    /// </summary>
    public void DeleteLinkedPartTables(RhinoDoc doc, Guid partId)
    {
        var changed = false;
        // The matches are listed before deleting so the query isn't enumerated while objects are
        // removed.
        foreach (var obj in doc.Objects.GetObjectList(ObjectType.AnyObject)
            .Where(IsPartTableObject)
            .Where(obj => string.Equals(obj.Attributes.GetUserString(PartIdKey), partId.ToString(), StringComparison.OrdinalIgnoreCase))
            .ToList())
        {
            // The views are redrawn only if at least one delete succeeded.
            changed |= doc.Objects.Delete(obj, true);
        }

        if (changed)
        {
            doc.Views.Redraw();
        }
    }

    /// <summary>
    /// Lays out the table downward from anchor.Y, with y always marking the bottom of the last
    /// drawn row. Every object shares one attribute set carrying the instance id, which is how
    /// ConvertObjectsToBlock finds them at the end.
    /// </summary>
    private static void DrawPartTable(
        RhinoDoc doc,
        MouldedPart part,
        IReadOnlyList<MaterialDefinition> materials,
        Point3d anchor,
        Guid instanceId,
        PartTablePlacement placement,
        PartTableAnchor anchorMode,
        IReadOnlyDictionary<Guid, ZoneLayerDisplay>? zoneLayerDisplay,
        int? existingDefinitionIndex,
        Transform? instanceTransform = null)
    {
        // Runs before any geometry is added, so if it throws, this call has left nothing in the
        // document.
        CoverageZoneHierarchy.Validate(part, doc);
        // Blank material names are dropped. For names that differ only in case, the first material
        // wins.
        var materialLookup = materials
            .Where(material => !string.IsNullOrWhiteSpace(material.Name))
            .GroupBy(material => material.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Layers are drawn and numbered in Sequence order, not in list order.
        var orderedLayers = part.Layers.OrderBy(layer => layer.Sequence).ToList();
        // Only leaf zones become columns; group zones show only in the group header rows. With no
        // leaves, a placeholder "Zone" of zero area keeps one zone column in the table.
        var leaves = CoverageZoneHierarchy.Ordered(part.Zones).Where(zone => !zone.IsGroup).ToList();
        var zones = leaves.Count > 0
            ? leaves
            : new List<CoverageZone> { new() { Name = "Zone", AreaM2 = 0 } };
        // The widths follow the header and row value order: Layer, Type, Layup Type, Ply Material,
        // Angle, optional Wf and Vf, Location Notes, then the custom columns.
        var designWidths = BuildDesignWidths(orderedLayers, part.CustomColumns, part.ShowFibreWeightFraction, part.ShowFibreVolumeFraction);
        var designWidth = designWidths.Sum();
        var zoneWidth = BuildZoneWidth(zones, orderedLayers);
        // Every zone column has the same width.
        var zoneSectionWidth = zones.Count * zoneWidth;
        var totalWidth = designWidth + zoneSectionWidth;
        const double rowHeight = BodyRowHeight;
        const double headingHeight = HeadingRowHeight;
        const double stackedHeadingHeight = StackedHeadingRowHeight;
        var top = anchor.Y;
        // With TopRight, an anchor.X of 500 and a totalWidth of 200 give a left edge of 300.
        var left = anchorMode == PartTableAnchor.TopRight ? anchor.X - totalWidth : anchor.X;
        var z = anchor.Z;
        var attrs = NewAttributes(doc, part, instanceId, anchor, placement, anchorMode);

        AddCyanHeader(doc, attrs, left, top, totalWidth, headingHeight, $"{part.Name.ToUpperInvariant()} PART LAMINATE", z, TextJustification.MiddleCenter);
        // The resin system row starts directly under the title row.
        var y = top - headingHeight;

        // Resin system row spans the full table width, below the heading.
        var resinSystemText = string.IsNullOrWhiteSpace(part.ResinSystem)
            ? "RESIN SYSTEM: NOT SPECIFIED"
            : part.ResinSystem.Trim();
        AddHeader(doc, attrs, left, y, totalWidth, headingHeight, resinSystemText, z);
        y -= headingHeight;
        AddHeader(doc, attrs, left, y, designWidth, headingHeight, "LAMINATE DESIGN", z);
        AddHeader(doc, attrs, left + designWidth, y, zoneSectionWidth, headingHeight, "COVERAGE ZONES", z);
        y -= headingHeight;
        // Coverage group header rows; zones sit to the right of the laminate design.
        y = DrawCoverageGroupHeaders(doc, attrs, part, zones, left, y, designWidth, zoneWidth, z, zoneLayerDisplay);

        DrawLaminateColumnHeaders(doc, attrs, left, y, designWidths, zones, zoneWidth, stackedHeadingHeight, z, zoneLayerDisplay, part.CustomColumns, part.ShowFibreWeightFraction, part.ShowFibreVolumeFraction);
        // The column header row uses the stacked height so two-line zone headers fit.
        y -= stackedHeadingHeight;

        // Layer numbers are 1-based in Sequence order.
        var layerNumber = 1;
        foreach (var layer in orderedLayers)
        {
            var currentLayerNumber = layerNumber.ToString();
            layerNumber++;
            DrawLaminateLayerRow(doc, attrs, left, y, designWidths, zones, zoneWidth, rowHeight, currentLayerNumber, layer, z, part.CustomColumns, materialLookup, part.ShowFibreWeightFraction, part.ShowFibreVolumeFraction);
            y -= rowHeight;
        }

        // Leaves a 3-unit gap under the last layer row. The stack report sits only under the zone
        // columns, starting at left + designWidth.
        var reportTop = y - 3.0;
        var stackHeight = DrawStackReport(doc, attrs, part, zones, orderedLayers, materialLookup, left + designWidth, reportTop, zoneWidth, rowHeight, z);
        // The part report is at most three zone columns wide and is right-aligned to the table.
        // For example, a totalWidth of 250 and a zoneWidth of 40 give a width of 120 that starts
        // 130 in from the left.
        var partReportWidth = Math.Min(totalWidth, 3 * zoneWidth);
        var partReportLeft = left + totalWidth - partReportWidth;
        var partReportTop = reportTop - stackHeight - 3.0;
        DrawPartReport(doc, attrs, part, materialLookup, partReportLeft, partReportTop, partReportWidth, rowHeight, z);

        // y still marks the bottom of the last layer row, so the frame encloses the layer rows
        // only. The stack and part reports drawn below it sit outside the frame.
        DrawOuterFrame(doc, attrs, left, top, totalWidth, top - y, z);
        // This must run last: it gathers everything drawn above by instance id and replaces it
        // with one block instance.
        ConvertObjectsToBlock(doc, part, instanceId, anchor, placement, anchorMode, existingDefinitionIndex, instanceTransform);
    }

    /// <summary>
    /// Each column width comes from its measured heading and body text, floored at a per-column
    /// minimum; custom columns have a minimum of 24. The fibre fraction columns get a fixed 18
    /// without measuring.
    /// </summary>
    private static double[] BuildDesignWidths(IReadOnlyList<LaminateLayer> layers, IReadOnlyList<CustomLaminateColumn> customColumns, bool showWf = false, bool showVf = false)
    {
        // Numbers are measured as strings, so a table with 12 layers sizes the Layer column for
        // "12".
        var layerNumbers = new List<string>();
        var number = 1;
        foreach (var layer in layers)
        {
            layerNumbers.Add(number.ToString());
            number++;
        }

        var widths = new List<double>(
            new[]
            {
                ("Layer", layerNumbers, 13.0),
                ("Type", layers.Select(layer => MaterialTypeCatalog.Normalize(layer.Order)), 18.0),
                ("Layup Type", layers.Select(layer => layer.Process), 24.0),
                ("Ply Material", layers.Select(layer => layer.MaterialName), 28.0),
                ("Angle", layers.Select(layer => layer.Angle), 18.0),
                ("Location Notes", layers.Select(layer => layer.LocationNotes), 34.0)
            }
                .Select(column => WidthForText(new[] { column.Item1 }, column.Item2, column.Item3))
                .Concat(customColumns.Select(column => WidthForText(new[] { column.Name }, layers.Select(layer => layer.CustomValues.GetValueOrDefault(column.Id, "")), 24.0)))
        );

        // Fibre Weight / Fibre Volume Fraction columns sit immediately after Angle.
        const int fiberInsertIndex = 5; // Layer, Type, Layup Type, Ply Material, Angle, |fibre cols|
        var fibreCols = 0;
        // Index 5 is just before Location Notes. Wf goes in first and Vf after it, matching the
        // header and row order.
        if (showWf) { widths.Insert(fiberInsertIndex + fibreCols, 18.0); fibreCols++; }
        if (showVf) { widths.Insert(fiberInsertIndex + fibreCols, 18.0); fibreCols++; }

        return widths.ToArray();
    }

    /// <summary>
    /// Finds one width shared by all zone columns. It takes the widest header line (zone name or
    /// area, measured at heading size) and the widest "Nx material" stack text for layers listing
    /// any zone, with a floor of 30.
    /// </summary>
    private static double BuildZoneWidth(IReadOnlyList<CoverageZone> zones, IReadOnlyList<LaminateLayer> layers)
    {
        var stackText = zones.SelectMany(zone => layers
            .Where(layer => layer.CoverageZoneIds.Contains(zone.Id))
            .Select(layer => StackLayerText(layer, zone.Id)));
        // The area shows up to three decimals, so 1.25 becomes "1.25m²". The newline splits the
        // text into two measured lines.
        var zoneText = zones.Select(zone => $"{zone.Name}\n{zone.EffectiveAreaM2:0.###}m²");
        // Zone columns keep a 30 mm minimum width.
        return WidthForText(zoneText, stackText, 30.0);
    }

    /// <summary>
    /// Gives the same total width that DrawPartTable computes, using only the part.
    /// </summary>
    private static double BuildPartTableWidth(MouldedPart part)
    {
        var designWidths = BuildDesignWidths(part.Layers.OrderBy(layer => layer.Sequence).ToList(), part.CustomColumns, part.ShowFibreWeightFraction, part.ShowFibreVolumeFraction);
        var orderedLayers = part.Layers.OrderBy(layer => layer.Sequence).ToList();
        var leaves = CoverageZoneHierarchy.Ordered(part.Zones).Where(zone => !zone.IsGroup).ToList();
        var zones = leaves.Count > 0 ? leaves : new List<CoverageZone> { new() { Name = "Zone", AreaM2 = 0 } };
        var zoneWidth = BuildZoneWidth(zones, orderedLayers);
        return designWidths.Sum() + zones.Count * zoneWidth;
    }

    // Computes the minimum column width: the longest heading line (3mm) or body line (2.5mm)
    // plus padding on both sides, never below the given minimum.
    private static double WidthForText(IEnumerable<string> headingValues, IEnumerable<string> bodyValues, double minimum)
    {
        // Headings use the 3mm heading font, body values 2.5mm.
        var headingsWidth = MaxMeasuredLineWidth(headingValues, HeadingTextHeight);
        var bodyWidth = MaxMeasuredLineWidth(bodyValues, BodyTextHeight);
        // For example, a widest heading of 20 and a widest body line of 25 give 25 + 2 × 1.5 = 28,
        // which wins over a minimum of 18.
        return Math.Max(2 * CellPadding + Math.Max(headingsWidth, bodyWidth), minimum);
    }

    /// <summary>
    /// Blank values are skipped and multi-line values are measured line by line. With nothing left,
    /// the result is 0, so the caller's minimum decides.
    /// </summary>
    private static double MaxMeasuredLineWidth(IEnumerable<string> values, double textHeight) => values
        .Where(value => !string.IsNullOrWhiteSpace(value))
        .SelectMany(value => value.Split('\n'))
        .Select(line => MeasureTextWidth(line, textHeight))
        .DefaultIfEmpty(0)
        .Max();

    // Measures text width with Rhino's own text layout.
    private static double MeasureTextWidth(string text, double textHeight)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        // A temporary entity that is only measured and never added to the document; its width is
        // the bounding-box width.
        var entity = new TextEntity
        {
            Plane = Plane.WorldXY,
            PlainText = text,
            TextHeight = textHeight,
            Justification = TextJustification.MiddleCenter
        };
        var bounds = entity.GetBoundingBox(true);
        return bounds.IsValid
            ? bounds.Max.X - bounds.Min.X
            : text.Length * textHeight * TextWidthFallbackFactor;
    }

    /// <summary>
    /// A ply count below 1 is treated as 1. A first layer of 4 with 3 plies gives "4-6".
    /// </summary>
    private static string LayerNumberText(int firstLayerNumber, int plyCount)
    {
        var count = Math.Max(1, plyCount);
        return count == 1 ? firstLayerNumber.ToString() : $"{firstLayerNumber}-{firstLayerNumber + count - 1}";
    }

    /// <summary>
    /// The header array must match designWidths in order and length, because designWidths[i] is
    /// read for each header.
    /// </summary>
    private static void DrawLaminateColumnHeaders(
        RhinoDoc doc,
        ObjectAttributes attrs,
        double left,
        double y,
        IReadOnlyList<double> designWidths,
        IReadOnlyList<CoverageZone> zones,
        double zoneWidth,
        double rowHeight,
        double z,
        IReadOnlyDictionary<Guid, ZoneLayerDisplay>? zoneLayerDisplay,
        IReadOnlyList<CustomLaminateColumn> customColumns,
        bool showWf = false,
        bool showVf = false)
    {
        var x = left;
        // Header names are exactly what lands in the table, custom columns included.
        var headers = new[]
        {
            "Layer", "Type", "Layup Type", "Ply Material", "Angle"
        }.Concat(showWf ? new[] { "Wf (%)" } : Array.Empty<string>())
         .Concat(showVf ? new[] { "Vf (%)" } : Array.Empty<string>())
         .Concat(new[] { "Location Notes" })
         .Concat(customColumns.Select(column => column.Name))
         .ToArray();

        for (var i = 0; i < headers.Length; i++)
        {
            DrawCell(doc, attrs, x, y, designWidths[i], rowHeight, headers[i], true, z);
            x += designWidths[i];
        }

        // When a zone has a layer display, the header gets a solid fill in that layer's colour,
        // text contrasting with it, and the layer stamp. Without a display, it is drawn as a plain
        // cell.
        foreach (var zone in zones)
        {
            Color? headerText = null;
            Color? headerPlotText = null;
            Guid? headerLayerId = null;
            if (zoneLayerDisplay is not null && zoneLayerDisplay.TryGetValue(zone.Id, out var display))
            {
                AddSolidFill(doc, attrs, x, y, zoneWidth, rowHeight, z, display);
                headerLayerId = doc.Layers[display.LayerIndex].Id;
                var fillAttrs = CoverageFillAttributes(attrs, display.LayerIndex);
                // The draw and plot colours are checked separately because a layer's plot colour
                // can differ from its display colour.
                headerText = ContrastingTextColor(fillAttrs.DrawColor(doc));
                headerPlotText = ContrastingTextColor(fillAttrs.ComputedPlotColor(doc));
            }

            DrawCell(doc, attrs, x, y, zoneWidth, rowHeight, $"{zone.Name}\n{zone.EffectiveAreaM2:0.###}m²", true, z, textColor: headerText, plotTextColor: headerPlotText, headerLayerId: headerLayerId);
            x += zoneWidth;
        }
    }

    /// <summary>
    /// Draws one laminate layer row. The values array must match designWidths in the same way as
    /// the column headers.
    /// </summary>
    private static void DrawLaminateLayerRow(
        RhinoDoc doc,
        ObjectAttributes attrs,
        double left,
        double y,
        IReadOnlyList<double> designWidths,
        IReadOnlyList<CoverageZone> zones,
        double zoneWidth,
        double rowHeight,
        string layerNumber,
        LaminateLayer layer,
        double z,
        IReadOnlyList<CustomLaminateColumn> customColumns,
        IReadOnlyDictionary<string, MaterialDefinition> materialLookup,
        bool showWf = false,
        bool showVf = false)
    {
        // The material stays null when its name is missing from the lookup, and null is passed on
        // to FibreFractionDisplay.
        materialLookup.TryGetValue(layer.MaterialName, out var material);
        var (fibreWeight, fibreVolume) = FibreFractionDisplay.Values(material, layer.Process);
        var values = new[]
        {
            layerNumber,
            MaterialTypeCatalog.Normalize(layer.Order),
            layer.Process,
            layer.MaterialName,
            layer.Angle
        }.Concat(showWf ? new[] { fibreWeight } : Array.Empty<string>())
         .Concat(showVf ? new[] { fibreVolume } : Array.Empty<string>())
         .Concat(new[] { layer.LocationNotes })
         .Concat(customColumns.Select(column => layer.CustomValues.GetValueOrDefault(column.Id, "")))
         .ToArray();
        var x = left;
        for (var i = 0; i < values.Length; i++)
        {
            DrawCell(doc, attrs, x, y, designWidths[i], rowHeight, values[i], false, z);
            x += designWidths[i];
        }

        foreach (var zone in zones)
        {
            // A zone cell shows the ply text only when the coverage rules apply to that layer and
            // zone. The grey fill marks covered cells.
            var stackText = LaminateCoverageRules.Applies(layer, zone, materialLookup) ? StackLayerText(layer, zone.Id) : string.Empty;
            if (!string.IsNullOrWhiteSpace(stackText))
            {
                AddLightGreyFill(doc, attrs, x, y, zoneWidth, rowHeight, z);
            }
            DrawCell(doc, attrs, x, y, zoneWidth, rowHeight, stackText, false, z);
            x += zoneWidth;
        }
    }

    /// <summary>
    /// A skincoat layer is any layer whose normalised order is "Skincoat". It decides whether the
    /// skincoat total rows appear.
    /// </summary>
    private static bool HasTieLayer(MouldedPart part) =>
        part.Layers.Any(layer => MaterialTypeCatalog.Normalize(layer.Order) == "Skincoat");

    /// <summary>Black or white text, whichever reads better against the zone colour.</summary>
    private static Color ContrastingTextColor(Color background)
    {
        // Converts each channel from sRGB to linear light, weights the channels into relative
        // luminance, then compares contrast against black (luminance 0) and white (luminance 1).
        // Mid grey 128 gives a luminance of about 0.216, a black contrast of 5.32 and a white
        // contrast of 3.95, so black is chosen. Ties also go to black.
        static double Linear(byte value)
        {
            var channel = value / 255.0;
            return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
        }

        var luminance = 0.2126 * Linear(background.R) + 0.7152 * Linear(background.G) + 0.0722 * Linear(background.B);
        var blackContrast = (luminance + 0.05) / 0.05;
        var whiteContrast = 1.05 / (luminance + 0.05);
        return blackContrast >= whiteContrast ? Color.Black : Color.White;
    }

    /// <summary>
    /// Draws a two-column report: labels take two-thirds of the width and quantities one-third. The
    /// totals come first, then the quantity survey. Returns the height drawn, measured from top.
    /// </summary>
    private static double DrawPartReport(RhinoDoc doc, ObjectAttributes attrs, MouldedPart part, IReadOnlyDictionary<string, MaterialDefinition> materialLookup, double left, double top, double width, double rowHeight, double z)
    {
        var y = top;
        var quantityWidth = width / 3.0;
        var labelWidth = width - quantityWidth;
        var totals = BuildPartTotals(part, materialLookup);

        AddCyanHeader(doc, attrs, left, y, width, HeadingRowHeight, $"{part.Name.ToUpperInvariant()} PART LAMINATE TOTALS", z, TextJustification.MiddleLeft);
        y -= HeadingRowHeight;

        // Skincoat rows appear only when the part has a skincoat layer, and the fairing row only
        // when the fairing mass is above zero.
        foreach (var row in new[]
        {
            ("TOTAL MASS (INCLUDING COATINGS)", FormatKg(totals.TotalMassKg)),
            ("SKINCOAT DRY FIBRE MASS", FormatKg(totals.TieDryFibreKg)),
            ("SKINCOAT RESIN MASS", FormatKg(totals.TieResinKg)),
            ("DRY FIBRE MASS (EXCLUDING SKINCOAT)", FormatKg(totals.DryFibreExcludingTieKg)),
            ("RESIN MASS (EXCLUDING SKINCOAT & FAIRING)", FormatKg(totals.ResinExcludingTieKg)),
            ("GELCOAT MASS", FormatKg(totals.GelcoatKg)),
            ("PAINT MASS", FormatKg(totals.PaintKg)),
            ("FAIRING MASS", FormatKg(totals.FairingKg)),
            ("DRY CORE MASS", FormatKg(totals.DryCoreKg))
        }.Where(row => (HasTieLayer(part) || !row.Item1.StartsWith("SKINCOAT", StringComparison.Ordinal))
            && (row.Item1 != "FAIRING MASS" || totals.FairingKg > 0)))
        {
            DrawCell(doc, attrs, left, y, labelWidth, rowHeight, row.Item1, false, z, justification: TextJustification.MiddleLeft);
            DrawCell(doc, attrs, left + labelWidth, y, quantityWidth, rowHeight, row.Item2, false, z, justification: TextJustification.MiddleRight);
            y -= rowHeight;
        }

        AddCyanHeader(doc, attrs, left, y, width, HeadingRowHeight, $"{part.Name.ToUpperInvariant()} PART LAMINATE QUANTITY SURVEY", z, TextJustification.MiddleLeft);
        y -= HeadingRowHeight;

        var partRows = BuildPartQuantitySurvey(part, materialLookup);
        // With no survey rows, one placeholder row is drawn and the method returns early with the
        // height so far.
        if (partRows.Count == 0)
        {
            DrawCell(doc, attrs, left, y, labelWidth, rowHeight, "-", false, z, justification: TextJustification.MiddleLeft);
            DrawCell(doc, attrs, left + labelWidth, y, quantityWidth, rowHeight, "0.0 m2", false, z, justification: TextJustification.MiddleRight);
            y -= rowHeight;
            return top - y;
        }

        foreach (var item in partRows)
        {
            DrawCell(doc, attrs, left, y, labelWidth, rowHeight, item.MaterialName, false, z, justification: TextJustification.MiddleLeft);
            // Areas show at most one decimal, so 12.34 becomes "12.3 m2".
            DrawCell(doc, attrs, left + labelWidth, y, quantityWidth, rowHeight, $"{item.AreaM2:0.#} m2", false, z, justification: TextJustification.MiddleRight);
            y -= rowHeight;
        }

        return top - y;
    }

    /// <summary>
    /// Draws one column per zone: a TOTALS header, then weight, thickness and fibre rows, each cell
    /// on a grey fill. Returns the height drawn.
    /// </summary>
    private static double DrawStackReport(RhinoDoc doc, ObjectAttributes attrs, MouldedPart part, IReadOnlyList<CoverageZone> zones, IReadOnlyList<LaminateLayer> orderedLayers, IReadOnlyDictionary<string, MaterialDefinition> materialLookup, double left, double top, double zoneWidth, double rowHeight, double z)
    {
        var metrics = BuildZoneMetrics(part, materialLookup);
        var y = top;

        var x = left;
        foreach (var zone in zones)
        {
            AddHeader(doc, attrs, x, y, zoneWidth, HeadingRowHeight, "TOTALS", z);
            x += zoneWidth;
        }
        y -= HeadingRowHeight;

        foreach (var row in new[] { StackMetricRow.Weight, StackMetricRow.Thickness, StackMetricRow.Fibre })
        {
            x = left;
            foreach (var zone in zones)
            {
                // A zone with no entry in metrics shows zeros.
                var metric = metrics.TryGetValue(zone.Id, out var value) ? value : new StackMetric();
                // Weight shows at most one decimal, thickness two, and fibre is rounded to whole
                // g/m2.
                var cellText = row switch
                {
                    StackMetricRow.Weight => $"{metric.WeightKgPerM2:0.#} kg/m2",
                    StackMetricRow.Thickness => $"{metric.ThicknessMm:0.00} mm",
                    _ => $"{metric.FibreGsm:0} (g/m2)"
                };
                AddLightGreyFill(doc, attrs, x, y, zoneWidth, rowHeight, z);
                DrawCell(doc, attrs, x, y, zoneWidth, rowHeight, cellText, false, z);
                x += zoneWidth;
            }
            y -= rowHeight;
        }

        return top - y;
    }

    /// <summary>
    /// Gives the zone's ply count, an "x", then the material name, such as "2x" followed by the
    /// name.
    /// </summary>
    private static string StackLayerText(LaminateLayer layer, Guid zoneId) => $"{layer.PlyCountFor(zoneId)}x {layer.MaterialName}";

    /// <summary>
    /// Sums, per zone, the layers whose material is known and whose coverage rules apply. The
    /// dictionary has keys for every part zone, groups included. Weight includes the overlap
    /// factor; thickness does not.
    /// </summary>
    private static Dictionary<Guid, StackMetric> BuildZoneMetrics(MouldedPart part, IReadOnlyDictionary<string, MaterialDefinition> materialLookup)
    {
        var metrics = part.Zones.ToDictionary(zone => zone.Id, _ => new StackMetric());
        foreach (var layer in part.Layers)
        {
            if (!materialLookup.TryGetValue(layer.MaterialName, out var material))
            {
                continue;
            }

            foreach (var zoneId in layer.CoverageZoneIds)
            {
                if (!metrics.TryGetValue(zoneId, out var metric))
                {
                    continue;
                }
                // First finds a match here because metrics keys come from part.Zones, and the
                // lookup above has already passed.
                if (!LaminateCoverageRules.Applies(layer, part.Zones.First(zone => zone.Id == zoneId), materialLookup))
                {
                    continue;
                }

                var count = layer.PlyCountFor(zoneId);
                // For example, 2 plies with an overlap of 1.1 and a wetted mass of 1.2 kg/m2 add
                // 2.64 kg/m2.
                metric.WeightKgPerM2 += count * layer.OverlapFactor * material.WettedMassKgPerM2(layer.Process);
                metric.ThicknessMm += count * material.ThicknessMm(layer.Process);
                // Fibre gsm counts only fibre-family materials that have a dry weight.
                if (IsMaterialType(material, "Fibre") && material.DryWeightGsm is not null)
                {
                    metric.FibreGsm += count * material.DryWeightGsm.Value;
                }
            }
        }

        return metrics;
    }

    /// <summary>
    /// For every layer and zone where coverage applies, the area is effective area × ply count ×
    /// overlap; 4 m2 × 2 plies × 1.05 gives 8.4 m2. Every wetted mass goes into TotalMassKg.
    /// Gelcoat, paint and fairing are then binned exclusively. Everything else splits into fibre
    /// and resin, under skincoat or non-skincoat.
    /// </summary>
    private static PartTotals BuildPartTotals(MouldedPart part, IReadOnlyDictionary<string, MaterialDefinition> materialLookup)
    {
        var totals = new PartTotals();
        foreach (var layer in part.Layers)
        {
            if (!materialLookup.TryGetValue(layer.MaterialName, out var material))
            {
                continue;
            }

            var isTieLayer = MaterialTypeCatalog.Normalize(layer.Order) == "Skincoat";
            foreach (var zone in part.Zones.Where(zone => LaminateCoverageRules.Applies(layer, zone, materialLookup)))
            {
                var areaM2 = zone.EffectiveAreaM2 * layer.PlyCountFor(zone.Id) * layer.OverlapFactor;
                // Dry weight converts from gsm to kg/m2, so 600 gsm becomes 0.6.
                var fibreMassKgPerM2 = IsMaterialType(material, "Fibre") && material.DryWeightGsm is not null
                    ? material.DryWeightGsm.Value / 1000.0
                    : 0;
                var resinMassKgPerM2 = material.ResinMassKgPerM2(layer.Process);
                var massKgPerM2 = material.WettedMassKgPerM2(layer.Process);
                var fibreMassKg = areaM2 * fibreMassKgPerM2;
                var resinMassKg = areaM2 * resinMassKgPerM2;
                var massKg = areaM2 * massKgPerM2;

                totals.TotalMassKg += massKg;
                if (IsMaterialType(material, "Gelcoat"))
                {
                    totals.GelcoatKg += massKg;
                }
                else if (IsMaterialType(material, "Paint"))
                {
                    totals.PaintKg += massKg;
                }
                else if (IsMaterialType(material, "Fairing"))
                {
                    totals.FairingKg += massKg;
                }
                else
                {
                    if (isTieLayer)
                    {
                        totals.TieDryFibreKg += fibreMassKg;
                        totals.TieResinKg += resinMassKg;
                    }
                    else
                    {
                        totals.DryFibreExcludingTieKg += fibreMassKg;
                        totals.ResinExcludingTieKg += resinMassKg;
                    }

                    if (IsMaterialType(material, "Core"))
                    {
                        // Core dry mass comes from the dry weight when it is known, and otherwise
                        // from wetted mass minus resin mass.
                        totals.DryCoreKg += material.DryWeightGsm is not null
                            ? areaM2 * material.DryWeightGsm.Value / 1000.0
                            : massKg - resinMassKg;
                    }
                }
            }
        }

        // Manual additions carry an explicit dry mass and aren't attached to a zone, so they
        // add straight to the part total (not a zone quantity survey).
        totals.TotalMassKg += part.ManualAdditions.Sum(addition => addition.MassKg);

        return totals;
    }

    /// <summary>
    /// Sums the covered area per material, grouping names case-insensitively, with the same area
    /// formula as the totals. Rows are sorted by material type, then name. A row shows the lookup
    /// material's spelling of the name.
    /// </summary>
    private static List<PartQuantityRow> BuildPartQuantitySurvey(MouldedPart part, IReadOnlyDictionary<string, MaterialDefinition> materialLookup)
    {
        var rows = new Dictionary<string, PartQuantityRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var layer in part.Layers)
        {
            if (!materialLookup.TryGetValue(layer.MaterialName, out var material))
            {
                continue;
            }

            foreach (var zone in part.Zones.Where(zone => LaminateCoverageRules.Applies(layer, zone, materialLookup)))
            {
                var areaM2 = zone.EffectiveAreaM2 * layer.PlyCountFor(zone.Id) * layer.OverlapFactor;
                if (!rows.TryGetValue(material.Name, out var row))
                {
                    row = new PartQuantityRow(material.Name, material.Type);
                    rows.Add(material.Name, row);
                }

                row.AreaM2 += areaM2;
            }
        }

        return rows.Values.OrderBy(row => row.MaterialType).ThenBy(row => row.MaterialName).ToList();
    }

    /// <summary>
    /// "Fibre" matches the whole fibre family. Every other type is compared after both sides are
    /// normalised.
    /// </summary>
    private static bool IsMaterialType(MaterialDefinition material, string type)
        => type.Equals("Fibre", StringComparison.OrdinalIgnoreCase)
            ? MaterialTypeCatalog.IsFibreFamily(material.Type)
            : MaterialTypeCatalog.Normalize(material.Type).Equals(MaterialTypeCatalog.Normalize(type), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// At most one decimal: 12.34 becomes "12.3 kg" and 5 becomes "5 kg".
    /// </summary>
    private static string FormatKg(double value) => $"{value:0.#} kg";

    /// <summary>
    /// Mass accumulator filled by BuildPartTotals; every field starts at zero.
    /// </summary>
    private sealed class PartTotals
    {
        public double TotalMassKg { get; set; }
        public double TieDryFibreKg { get; set; }
        public double TieResinKg { get; set; }
        public double DryFibreExcludingTieKg { get; set; }
        public double ResinExcludingTieKg { get; set; }
        public double GelcoatKg { get; set; }
        public double FairingKg { get; set; }
        public double PaintKg { get; set; }
        public double DryCoreKg { get; set; }
    }

    /// <summary>
    /// One quantity survey line, whose area is accumulated across layers and zones.
    /// </summary>
    private sealed class PartQuantityRow
    {
        public PartQuantityRow(string materialName, string materialType)
        {
            MaterialName = materialName;
            MaterialType = materialType;
        }

        public string MaterialName { get; }
        public string MaterialType { get; }
        public double AreaM2 { get; set; }
    }

    /// <summary>
    /// Per-zone accumulator filled by BuildZoneMetrics.
    /// </summary>
    private sealed class StackMetric
    {
        public double WeightKgPerM2 { get; set; }
        public double ThicknessMm { get; set; }
        public double FibreGsm { get; set; }
    }

    /// <summary>
    /// DrawStackReport emits these rows in Weight, Thickness, Fibre order.
    /// </summary>
    private enum StackMetricRow
    {
        Weight,
        Thickness,
        Fibre
    }

    /// <summary>
    /// A bold cell with no fill.
    /// </summary>
    private static void AddHeader(RhinoDoc doc, ObjectAttributes attrs, double x, double y, double width, double height, string text, double z)
        => DrawCell(doc, attrs, x, y, width, height, text, true, z);

    /// <summary>
    /// The fill is added before the cell; the hatch's display order of -1 keeps it behind the text.
    /// </summary>
    private static void AddCyanHeader(RhinoDoc doc, ObjectAttributes attrs, double x, double y, double width, double height, string text, double z, TextJustification justification = TextJustification.MiddleCenter)
    {
        AddCyanFill(doc, attrs, x, y, width, height, z);
        DrawCell(doc, attrs, x, y, width, height, text, true, z, justification);
    }

    /// <summary>
    /// Draws the four edges as separate lines, so neighbouring cells draw their shared edge twice.
    /// Blank text draws only the border.
    /// </summary>
    private static void DrawCell(RhinoDoc doc, ObjectAttributes attrs, double x, double y, double width, double height, string text, bool bold, double z, TextJustification justification = TextJustification.MiddleCenter, Color? textColor = null, Color? plotTextColor = null, Guid? headerLayerId = null)
    {
        var top = y;
        var bottom = y - height;
        doc.Objects.AddLine(new Line(new Point3d(x, top, z), new Point3d(x + width, top, z)), attrs);
        doc.Objects.AddLine(new Line(new Point3d(x + width, top, z), new Point3d(x + width, bottom, z)), attrs);
        doc.Objects.AddLine(new Line(new Point3d(x + width, bottom, z), new Point3d(x, bottom, z)), attrs);
        doc.Objects.AddLine(new Line(new Point3d(x, bottom, z), new Point3d(x, top, z)), attrs);

        if (!string.IsNullOrWhiteSpace(text))
        {
            var entity = new TextEntity
            {
                Plane = Plane.WorldXY,
                PlainText = text,
                // Shrinks to fit the cell, between 1.15mm and the heading/body font size.
                TextHeight = TextHeightForCell(text, width, height, bold),
                Justification = justification
            };
            // Right-justified text sits CellPadding in from the right edge, left-justified text
            // CellPadding in from the left, and anything else at the horizontal centre. Text is
            // always centred vertically.
            var anchor = justification == TextJustification.MiddleRight ? x + width - CellPadding : justification == TextJustification.MiddleLeft ? x + CellPadding : x + width / 2;
            entity.Plane = new Plane(new Point3d(anchor, y - height / 2, z), Vector3d.ZAxis);
            // The attributes are copied so the display order and colour overrides don't leak into
            // the shared attrs that other cells use.
            var textAttrs = attrs.Duplicate();
            textAttrs.DisplayOrder = 1;
            if (textColor is { } drawColor)
            {
                textAttrs.ColorSource = ObjectColorSource.ColorFromObject;
                textAttrs.ObjectColor = drawColor;
                textAttrs.PlotColorSource = ObjectPlotColorSource.PlotColorFromObject;
                // When no plot colour is given, the draw colour is also used for plotting.
                textAttrs.PlotColor = plotTextColor ?? drawColor;
            }
            if (headerLayerId is { } headerLayer)
            {
                textAttrs.SetUserString(HeaderLayerKey, headerLayer.ToString());
            }
            doc.Objects.AddText(entity, textAttrs);
        }
    }

    /// <summary>Shrinks a value so every line fits its cell; bounded by the fixed sizes.</summary>
    private static double TextHeightForCell(string text, double width, double height, bool bold)
    {
        var lines = text.Split('\n');
        var defaultHeight = bold ? HeadingTextHeight : BodyTextHeight;
        var widest = lines.Select(line => MeasureTextWidth(line, defaultHeight)).DefaultIfEmpty(0).Max();
        var widthFit = widest > 0 ? defaultHeight * Math.Max(1.0, width - 2 * CellPadding) / widest : defaultHeight;
        var heightFit = Math.Max(1.0, height - 2 * CellPadding) / Math.Max(1, lines.Length);
        return Math.Clamp(Math.Min(defaultHeight, Math.Min(widthFit, heightFit)), 1.15, defaultHeight);
    }

    private static void DrawOuterFrame(RhinoDoc doc, ObjectAttributes attrs, double x, double y, double width, double height, double z)
    {
        var plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
        // The rectangle runs from (x, y) down to (x + width, y - height).
        doc.Objects.AddRectangle(new Rectangle3d(plane, new Point3d(x, y, z), new Point3d(x + width, y - height, z)), attrs);
    }

    /// <summary>
    /// The fill takes its colour from the zone layer through CoverageFillAttributes.
    /// </summary>
    private static void AddSolidFill(RhinoDoc doc, ObjectAttributes attrs, double x, double y, double width, double height, double z, ZoneLayerDisplay display)
    {
        var fillAttrs = CoverageFillAttributes(attrs, display.LayerIndex);
        AddSolidHatch(doc, fillAttrs, x, y, width, height, z);
    }

    private static void AddLightGreyFill(RhinoDoc doc, ObjectAttributes attrs, double x, double y, double width, double height, double z)
    {
        var fillAttrs = attrs.Duplicate();
        fillAttrs.ColorSource = ObjectColorSource.ColorFromObject;
        fillAttrs.ObjectColor = Color.Gainsboro;
        AddSolidHatch(doc, fillAttrs, x, y, width, height, z);
    }

    private static void AddCyanFill(RhinoDoc doc, ObjectAttributes attrs, double x, double y, double width, double height, double z)
    {
        var fillAttrs = attrs.Duplicate();
        fillAttrs.ColorSource = ObjectColorSource.ColorFromObject;
        fillAttrs.ObjectColor = Color.Cyan;
        AddSolidHatch(doc, fillAttrs, x, y, width, height, z);
    }

    /// <summary>
    /// Looks up the "Solid" pattern by name and falls back to pattern index 0 when it is missing.
    /// Hatch.Create can return several hatches; all of them are added.
    /// </summary>
    private static void AddSolidHatch(RhinoDoc doc, ObjectAttributes attrs, double x, double y, double width, double height, double z)
    {
        var plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
        var rectangle = new Rectangle3d(plane, new Point3d(x, y, z), new Point3d(x + width, y - height, z));
        var boundary = rectangle.ToNurbsCurve();
        var solid = doc.HatchPatterns.FindName("Solid");
        var patternIndex = solid?.Index ?? -1;
        if (patternIndex < 0)
        {
            patternIndex = 0;
        }

        var hatchAttrs = attrs.Duplicate();
        // A display order of -1 puts fills behind the text, which uses display order 1.
        hatchAttrs.DisplayOrder = -1;
        var hatches = Hatch.Create(new[] { boundary }, patternIndex, 0.0, 1.0, doc.ModelAbsoluteTolerance);
        foreach (var hatch in hatches)
        {
            doc.Objects.AddHatch(hatch, hatchAttrs);
        }
    }

    /// <summary>
    /// Gathers the loose objects stamped with this instance id, leaving out instance references,
    /// and moves them so the anchor becomes the block's base point. It then rewrites the existing
    /// definition under its own name, or adds a new definition with a unique name. The loose
    /// objects are deleted and one instance is inserted.
    /// </summary>
    private static void ConvertObjectsToBlock(RhinoDoc doc, MouldedPart part, Guid instanceId, Point3d anchor, PartTablePlacement placement, PartTableAnchor anchorMode, int? existingDefinitionIndex, Transform? instanceTransform = null)
    {
        var sourceObjects = doc.Objects.GetObjectList(ObjectType.AnyObject)
            .Where(IsPartTableObject)
            .Where(obj => string.Equals(obj.Attributes.GetUserString(InstanceIdKey), instanceId.ToString(), StringComparison.OrdinalIgnoreCase))
            .Where(obj => obj.ObjectType != ObjectType.InstanceReference)
            .ToList();

        if (sourceObjects.Count == 0)
        {
            return;
        }

        var existingDefinition = existingDefinitionIndex is { } index ? doc.InstanceDefinitions[index] : null;
        var blockName = existingDefinition?.Name ?? UniqueBlockName(doc, BlockNameFor(part.Name));
        var toLocalOrigin = Transform.Translation(-anchor.X, -anchor.Y, -anchor.Z);
        var geometries = new List<GeometryBase>();
        var attributes = new List<ObjectAttributes>();

        foreach (var rhinoObject in sourceObjects)
        {
            // The geometry is duplicated so moving it to the local origin leaves the document
            // object unchanged.
            var geometry = rhinoObject.Geometry.Duplicate();
            geometry.Transform(toLocalOrigin);
            geometries.Add(geometry);

            var objectAttributes = rhinoObject.Attributes.Duplicate();
            // The duplicated attributes keep their user strings, so objects inside the definition
            // still pass IsPartTableObject; RefreshCoverageHeaderContrast relies on that.
            objectAttributes.Name = blockName;
            attributes.Add(objectAttributes);
        }

        var definitionIndex = existingDefinition?.Index ?? doc.InstanceDefinitions.Add(blockName, "BelvaTra linked part table", Point3d.Origin, geometries, attributes);
        // If ModifyGeometry fails, the method returns before deleting, so the loose geometry stays
        // in the document.
        if (existingDefinition is not null && !doc.InstanceDefinitions.ModifyGeometry(definitionIndex, geometries, attributes))
        {
            return;
        }

        // A negative index means the definition could not be added; the loose objects are kept in
        // that case as well.
        if (definitionIndex < 0)
        {
            return;
        }

        foreach (var rhinoObject in sourceObjects)
        {
            doc.Objects.Delete(rhinoObject, true);
        }

        var instanceAttrs = NewAttributes(doc, part, instanceId, anchor, placement, anchorMode);
        instanceAttrs.Name = blockName;
        // An update passes the old instance's transform back in; a new table gets a plain
        // translation to the anchor.
        doc.Objects.AddInstanceObject(definitionIndex, instanceTransform ?? Transform.Translation(anchor.X, anchor.Y, anchor.Z), instanceAttrs);
    }

    /// <summary>
    /// The translation column of the transform, which is where the transform sends the world
    /// origin.
    /// </summary>
    private static Point3d TransformOrigin(Transform transform)
        => new(transform.M03, transform.M13, transform.M23);

    /// <summary>
    /// Returns the first live definition used by any instance of this part's table. If no instance
    /// is left, it returns null, and the next placement adds a new definition with a unique name.
    /// </summary>
    private static InstanceDefinition? FindPartTableDefinition(RhinoDoc doc, Guid partId)
    {
        return doc.Objects.GetObjectList(ObjectType.InstanceReference)
            .OfType<InstanceObject>()
            .Where(IsPartTableObject)
            .Where(instance => string.Equals(instance.Attributes.GetUserString(PartIdKey), partId.ToString(), StringComparison.OrdinalIgnoreCase))
            .Select(instance => instance.InstanceDefinition)
            .FirstOrDefault(definition => definition is not null && !definition.IsDeleted);
    }

    /// <summary>
    /// Inserts an instance of the given definition, translated to the anchor and stamped like other
    /// report objects.
    /// </summary>
    private static void AddBlockInstance(RhinoDoc doc, int definitionIndex, MouldedPart part, Guid instanceId, Point3d anchor, PartTablePlacement placement, PartTableAnchor anchorMode)
    {
        var attrs = NewAttributes(doc, part, instanceId, anchor, placement, anchorMode);
        attrs.Name = doc.InstanceDefinitions[definitionIndex]?.Name ?? BlockNameFor(part.Name);
        doc.Objects.AddInstanceObject(definitionIndex, Transform.Translation(anchor.X, anchor.Y, anchor.Z), attrs);
    }

    /// <summary>
    /// Trims the name and replaces every character that is invalid in a file name with "_", so
    /// "Hull/Deck" becomes "Hull_Deck". A blank name gets the default name.
    /// </summary>
    private static string BlockNameFor(string partName)
    {
        var name = string.IsNullOrWhiteSpace(partName) ? "Laminate Part Table" : partName.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }
        return name;
    }

    /// <summary>
    /// Returns the base name if it is free, then tries "base 2" through "base 999", and finally
    /// uses a Guid suffix.
    /// </summary>
    private static string UniqueBlockName(RhinoDoc doc, string baseName)
    {
        if (doc.InstanceDefinitions.Find(baseName) is null)
        {
            return baseName;
        }

        for (var i = 2; i < 1000; i++)
        {
            var candidate = $"{baseName} {i}";
            if (doc.InstanceDefinitions.Find(candidate) is null)
            {
                return candidate;
            }
        }

        return $"{baseName} {Guid.NewGuid():N}";
    }

    /// <summary>
    /// Builds the shared attributes for every report object and instance: name, space, layer,
    /// optional viewport and the identifying user strings.
    /// </summary>
    private static ObjectAttributes NewAttributes(RhinoDoc doc, MouldedPart part, Guid instanceId, Point3d anchor, PartTablePlacement placement, PartTableAnchor anchorMode)
    {
        var attrs = new ObjectAttributes
        {
            Name = BlockNameFor(part.Name),
            Space = placement.Space,
            // Report geometry lands on the plugin's generated geometry layer.
            LayerIndex = GeneratedGeometryLayer.GetOrCreateDefault(doc)
        };

        if (placement.ViewportId != Guid.Empty)
        {
            // Page-space tables belong to the page's main viewport.
            attrs.ViewportId = placement.ViewportId;
        }

        attrs.SetUserString(ReportTypeKey, PartLaminateReportType);
        attrs.SetUserString(PartIdKey, part.Id.ToString());
        attrs.SetUserString(InstanceIdKey, instanceId.ToString());
        // The anchor is stored as its three coordinates joined by commas; ReadAnchor splits it the
        // same way.
        attrs.SetUserString(AnchorKey, $"{anchor.X},{anchor.Y},{anchor.Z}");
        attrs.SetUserString(AnchorModeKey, anchorMode.ToString());
        if (placement.ViewportId != Guid.Empty)
        {
            attrs.SetUserString(ViewportIdKey, placement.ViewportId.ToString());
        }
        return attrs;
    }

    private static bool IsPartTableObject(RhinoObject obj)
        => string.Equals(obj.Attributes.GetUserString(ReportTypeKey), PartLaminateReportType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when the value is missing or is not exactly three numbers that parse.
    /// </summary>
    private static Point3d? ReadAnchor(RhinoObject obj)
    {
        var value = obj.Attributes.GetUserString(AnchorKey);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var parts = value.Split(',');
        return parts.Length == 3
            && double.TryParse(parts[0], out var x)
            && double.TryParse(parts[1], out var y)
            && double.TryParse(parts[2], out var z)
                ? new Point3d(x, y, z)
                : null;
    }

    private static PartTableAnchor ReadAnchorMode(RhinoObject obj)
        => Enum.TryParse<PartTableAnchor>(obj.Attributes.GetUserString(AnchorModeKey), out var value) ? value : PartTableAnchor.TopLeft;

    /// <summary>
    /// Anything not in page space counts as model space. A page-space object uses its stamped
    /// viewport id, or the attribute's viewport when the stamp won't parse.
    /// </summary>
    private static PartTablePlacement ReadPlacement(RhinoObject obj)
    {
        if (obj.Attributes.Space != ActiveSpace.PageSpace)
        {
            return PartTablePlacement.ModelSpace;
        }

        return Guid.TryParse(obj.Attributes.GetUserString(ViewportIdKey), out var viewportId)
            ? PartTablePlacement.PageSpace(viewportId)
            : PartTablePlacement.PageSpace(obj.Attributes.ViewportId);
    }

    // One header row per coverage group depth; neighbouring zones sharing an ancestor are merged.
    private static double DrawCoverageGroupHeaders(
        RhinoDoc doc,
        ObjectAttributes attrs,
        MouldedPart part,
        IReadOnlyList<CoverageZone> leaves,
        double left,
        double top,
        double designWidth,
        double zoneWidth,
        double z,
        IReadOnlyDictionary<Guid, ZoneLayerDisplay>? displays)
    {
        // The row count is the largest ancestor count of any leaf. A leaf nested two groups deep
        // gives two header rows.
        var maxDepth = leaves.Select(zone => CoverageZoneHierarchy.Ancestors(part.Zones, zone).Count).DefaultIfEmpty(0).Max();
        var y = top;

        for (var depth = 0; depth < maxDepth; depth++)
        {
            // Design area gets a blank cell on each header row
            DrawCell(doc, attrs, left, y, designWidth, HeadingRowHeight, "", true, z);
            var x = left + designWidth;
            // Coverage zone columns: ancestor name, group-collapsed
            // Always use leaves (zones with area) for column structure — never the parent group zones
            {
                var i = 0;
                // Merges runs of neighbouring leaves that share the same ancestor at this depth.
                // If A and B share group G and C has no ancestor at this depth, G spans two
                // columns and C gets a blank one-column cell. Leaves with no ancestor at this
                // depth are never merged.
                while (i < leaves.Count)
                {
                    var ancestors = CoverageZoneHierarchy.Ancestors(part.Zones, leaves[i]);
                    var ancestor = ancestors.Count > depth ? ancestors[depth] : null;
                    var start = i++;
                    while (ancestor is not null && i < leaves.Count)
                    {
                        var nextAncestors = CoverageZoneHierarchy.Ancestors(part.Zones, leaves[i]);
                        if (nextAncestors.Count <= depth || nextAncestors[depth].Id != ancestor.Id)
                        {
                            break;
                        }
                        i++;
                    }

                    var width = (i - start) * zoneWidth;
                    Color? textColor = null;
                    Color? plotTextColor = null;
                    Guid? headerLayerId = null;
                    // The fill and coloured text appear only when the ancestor group has a layer
                    // display.
                    if (ancestor is not null && displays is not null && displays.TryGetValue(ancestor.Id, out var display))
                    {
                        AddSolidFill(doc, attrs, x, y, width, HeadingRowHeight, z, display);
                        var fillAttrs = CoverageFillAttributes(attrs, display.LayerIndex);
                        textColor = ContrastingTextColor(fillAttrs.DrawColor(doc));
                        plotTextColor = ContrastingTextColor(fillAttrs.ComputedPlotColor(doc));
                        headerLayerId = doc.Layers[display.LayerIndex].Id;
                    }
                    DrawCell(doc, attrs, x, y, width, HeadingRowHeight, ancestor?.Name ?? "", true, z, textColor: textColor, plotTextColor: plotTextColor, headerLayerId: headerLayerId);
                    x += width;
                }
            }
            y -= HeadingRowHeight;
        }

        return y;
    }

    // Zone fill attributes that take their display and plot colours from the zone layer.
    private static ObjectAttributes CoverageFillAttributes(ObjectAttributes source, int layerIndex)
    {
        var attrs = source.Duplicate();
        attrs.LayerIndex = layerIndex;
        attrs.ColorSource = ObjectColorSource.ColorFromLayer;
        attrs.PlotColorSource = ObjectPlotColorSource.PlotColorFromLayer;
        return attrs;
    }

    /// <summary>
    /// Makes the coverage-group header text inside part table blocks readable against its
    /// zone colour, writing the contrasting colour into the block definition. Returns the
    /// number of block definitions updated.
    /// </summary>
    public int RefreshCoverageHeaderContrast(RhinoDoc doc)
    {
        var updated = 0;
        // Skips deleted and referenced definitions, and any definition with no report objects.
        foreach (
            var definition in doc.InstanceDefinitions.Where(item =>
                !item.IsDeleted && !item.IsReference
            )
        )
        {
            var objects = definition.GetObjects();
            if (!objects.Any(IsPartTableObject))
            {
                continue;
            }

            // Report hatches coloured by layer are treated as zone fills.
            var hatches = objects
                .Where(obj => obj.Geometry is Hatch
                              && obj.Attributes.ColorSource == ObjectColorSource.ColorFromLayer
                              && IsPartTableObject(obj))
                .ToList();
            // Edits go into copies of the attributes; they are written back only through
            // ModifyGeometry.
            var attributes = objects.Select(obj => obj.Attributes.Duplicate()).ToArray();
            var changed = false;
            for (var index = 0; index < objects.Length; index++)
            {
                // Every report text in the definition is checked. Text with no layer stamp and no
                // zone fill under it is skipped below.
                if (objects[index].Geometry is not TextEntity text || !IsPartTableObject(objects[index]))
                {
                    continue;
                }

                var attrs = attributes[index];
                Layer? layer = null;
                if (Guid.TryParse(attrs.GetUserString(HeaderLayerKey), out var layerId))
                {
                    layer = CoverageZoneSyncService.FindLayer(doc, layerId);
                }
                // Headers stamped before the layer stamp: recover the layer from the coloured
                // hatch sitting behind the header text.
                layer ??= hatches
                    .FirstOrDefault(obj => obj.Geometry.GetBoundingBox(true).Contains(text.Plane.Origin))
                    ?.Attributes.LayerIndex is { } candidateIndex
                        ? doc.Layers[candidateIndex]
                        : null;
                if (layer is null || layer.IsDeleted)
                {
                    continue;
                }

                var fillAttrs = CoverageFillAttributes(attrs, layer.Index);
                var textColor = ContrastingTextColor(fillAttrs.DrawColor(doc));
                var plotTextColor = ContrastingTextColor(fillAttrs.ComputedPlotColor(doc));

                // Text that already has the right colours and stamp is left as it is, so an
                // unchanged definition is not rewritten.
                if (attrs.ColorSource == ObjectColorSource.ColorFromObject
                    && attrs.ObjectColor.ToArgb() == textColor.ToArgb()
                    && attrs.PlotColorSource == ObjectPlotColorSource.PlotColorFromObject
                    && attrs.PlotColor.ToArgb() == plotTextColor.ToArgb()
                    && attrs.GetUserString(HeaderLayerKey) == layer.Id.ToString())
                {
                    continue;
                }

                attrs.ColorSource = ObjectColorSource.ColorFromObject;
                attrs.ObjectColor = textColor;
                attrs.PlotColorSource = ObjectPlotColorSource.PlotColorFromObject;
                attrs.PlotColor = plotTextColor;
                attrs.SetUserString(HeaderLayerKey, layer.Id.ToString());
                changed = true;
            }

            // Zone fills take their plot colour from their layer.
            for (var index = 0; index < objects.Length; index++)
            {
                // Zone fills are switched to take their plot colour from their layer.
                if (hatches.Contains(objects[index]) && attributes[index].PlotColorSource != ObjectPlotColorSource.PlotColorFromLayer)
                {
                    attributes[index].PlotColorSource = ObjectPlotColorSource.PlotColorFromLayer;
                    changed = true;
                }
            }

            if (!changed)
            {
                continue;
            }

            // Geometry copies handed to ModifyGeometry are disposed afterwards, even if the call
            // throws.
            var geometries = objects.Select(obj => obj.Geometry.Duplicate()).ToArray();
            try
            {
                if (doc.InstanceDefinitions.ModifyGeometry(definition.Index, geometries, attributes))
                {
                    updated++;
                }
            }
            finally
            {
                foreach (var geometry in geometries)
                {
                    geometry.Dispose();
                }
            }
        }

        // Counts only definitions whose rewrite succeeded.
        return updated;
    }
}
