/*
 * Draws two kinds of report table, a laminate quantity survey and a weight summary, as Rhino
 * geometry: cell outlines, centred text, solid hatch fills and an outer frame. Every piece is
 * tagged with the same user strings, including a per-table instance id. ConvertObjectsToBlock then
 * gathers the tagged loose objects by that id, moves them so the anchor becomes the block origin,
 * and replaces them with one block instance. UpdateLinkedReportTables finds existing table
 * instances by their tags, deletes them and redraws each one with new rows. It reuses each table's
 * instance id, block definition and transform, so the tables stay linked to the same blocks.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

public sealed class ReportTableGeometryService
{
    /// <summary>
    /// User-string keys. NewAttributes writes them on every drawn object and on the block instance;
    /// IsReportTableObject, ConvertObjectsToBlock and UpdateLinkedReportTables find tables by them.
    /// </summary>
    private const string ReportTypeKey = "RhinoLaminateDesigner.ReportType";
    private const string InstanceIdKey = "RhinoLaminateDesigner.InstanceId";
    private const string AnchorKey = "RhinoLaminateDesigner.Anchor";
    private const string AnchorModeKey = "RhinoLaminateDesigner.AnchorMode";
    private const string ViewportIdKey = "RhinoLaminateDesigner.ViewportId";
    /// <summary>
    /// Values stored under ReportTypeKey. They are always compared without regard to case.
    /// </summary>
    private const string QuantitySurveyReportType = "QuantitySurvey";
    private const string WeightSummaryReportType = "WeightSummary";
    /// <summary>
    /// Sizes in document units. Heading rows are 6 high and padding is 1.5 on each side, which
    /// leaves exactly 3 for text, so the heading text height fits without shrinking.
    /// </summary>
    private const double HeadingTextHeight = 3.0;
    private const double BodyTextHeight = 2.5;
    private const double HeadingRowHeight = 6.0;
    private const double BodyRowHeight = 5.5;
    private const double CellPadding = 1.5;
    /// <summary>
    /// Used only when a text bounding box is invalid: width = characters × height × 0.64, so 10
    /// characters at 2.5 give 16.
    /// </summary>
    private const double TextWidthFallbackFactor = 0.64;

    /// <summary>
    /// Each call gets a fresh instance id and passes no existing definition, so it creates a new
    /// block definition and instance at the anchor.
    /// </summary>
    public void PlaceQuantitySurveyTable(RhinoDoc doc, IReadOnlyList<QuantitySurveyRow> rows, Point3d anchor)
    {
        DrawQuantitySurveyTable(doc, rows, anchor, Guid.NewGuid(), ReportTablePlacement.ModelSpace, ReportTableAnchor.TopLeft, null, null);
        doc.Views.Redraw();
    }

    /// <summary>
    /// Page-space tables are tied to the page's main viewport id, which is stored both as the
    /// object's viewport and as a user string.
    /// </summary>
    public void PlaceQuantitySurveyTableOnPage(RhinoDoc doc, RhinoPageView page, IReadOnlyList<QuantitySurveyRow> rows, Point3d anchor)
    {
        DrawQuantitySurveyTable(doc, rows, anchor, Guid.NewGuid(), ReportTablePlacement.PageSpace(page.MainViewport.Id), ReportTableAnchor.TopLeft, null, null);
        doc.Views.Redraw();
    }

    /// <summary>
    /// A top-right anchor makes the table grow leftwards from the anchor point.
    /// </summary>
    public void PlaceWeightSummaryTable(RhinoDoc doc, IReadOnlyList<SummaryRow> rows, Point3d anchor)
    {
        DrawWeightSummaryTable(doc, rows, anchor, Guid.NewGuid(), ReportTablePlacement.ModelSpace, ReportTableAnchor.TopRight, null, null);
        doc.Views.Redraw();
    }

    public void PlaceWeightSummaryTableOnPage(RhinoDoc doc, RhinoPageView page, IReadOnlyList<SummaryRow> rows, Point3d anchor, bool anchorToTopRight = false)
    {
        DrawWeightSummaryTable(doc, rows, anchor, Guid.NewGuid(), ReportTablePlacement.PageSpace(page.MainViewport.Id), anchorToTopRight ? ReportTableAnchor.TopRight : ReportTableAnchor.TopLeft, null, null);
        doc.Views.Redraw();
    }

    /// <summary>
    /// These sums use the minimum column widths, so a table drawn with long cell text can be wider.
    /// Quantity survey: 54+24+32+24+30 = 164. Weight summary: 48+4×28+3×32 = 256.
    /// </summary>
    public static double QuantitySurveyTableWidth() => QuantitySurveyColumns().Sum(column => column.Width);
    public static double WeightSummaryTableWidth() => WeightSummaryColumns().Sum(column => column.Width);

    /// <summary>
    /// The query is materialised with ToList before anything is deleted. An unparsable instance id
    /// is replaced with a new Guid. The anchor is taken from the translation part of the old
    /// instance transform, which matches how ConvertObjectsToBlock placed it.
    /// </summary>
    public void UpdateLinkedReportTables(RhinoDoc doc, IReadOnlyList<QuantitySurveyRow> surveyRows, IReadOnlyList<SummaryRow> summaryRows)
    {
        var instances = doc.Objects.GetObjectList(ObjectType.InstanceReference)
            .OfType<InstanceObject>()
            .Where(IsReportTableObject)
            .Select(instance => new
            {
                Object = instance,
                InstanceId = Guid.TryParse(instance.Attributes.GetUserString(InstanceIdKey), out var id) ? id : Guid.NewGuid(),
                ReportType = instance.Attributes.GetUserString(ReportTypeKey) ?? string.Empty,
                Anchor = TransformOrigin(instance.InstanceXform),
                Placement = ReadPlacement(instance) ?? ReportTablePlacement.ModelSpace,
                DefinitionIndex = instance.InstanceDefinition.Index,
                Transform = instance.InstanceXform
            })
            .ToList();

        // Only the instance objects are deleted; their block definitions stay, so DrawTable can
        // rewrite them in place through the stored definition index.
        foreach (var item in instances)
            doc.Objects.Delete(item.Object, true);

        // IsReportTableObject already limits the list to the two known types, so every item
        // matches one of these branches.
        foreach (var item in instances)
        {
            if (string.Equals(item.ReportType, QuantitySurveyReportType, StringComparison.OrdinalIgnoreCase))
                DrawQuantitySurveyTable(doc, surveyRows, item.Anchor, item.InstanceId, item.Placement, ReportTableAnchor.TopLeft, item.DefinitionIndex, item.Transform);
            else if (string.Equals(item.ReportType, WeightSummaryReportType, StringComparison.OrdinalIgnoreCase))
                DrawWeightSummaryTable(doc, summaryRows, item.Anchor, item.InstanceId, item.Placement, ReportTableAnchor.TopRight, item.DefinitionIndex, item.Transform);
        }

        // No redraw when there were no linked tables to refresh.
        if (instances.Count > 0)
            doc.Views.Redraw();
    }

    /// <summary>
    /// The last data row is treated as the total row, and only its cells from column index 4
    /// onwards are shaded. With no data rows totalRowIndex is -1, so nothing is shaded.
    /// </summary>
    private static void DrawQuantitySurveyTable(
        RhinoDoc doc,
        IReadOnlyList<QuantitySurveyRow> rows,
        Point3d anchor,
        Guid instanceId,
        ReportTablePlacement placement,
        ReportTableAnchor anchorMode,
        int? existingDefinitionIndex,
        Transform? instanceTransform)
    {
        var columns = QuantitySurveyColumns();
        // Column text comes from ReportTableDataService; DrawTable pairs each row's strings with
        // columns by position.
        var tableRows = ReportTableDataService.QuantityRows(rows);
        var totalRowIndex = tableRows.Count - 1;
        DrawTable(
            doc,
            QuantitySurveyReportType,
            "LAMINATE QUANTITY SURVEY",
            columns,
            tableRows,
            anchor,
            instanceId,
            placement,
            anchorMode,
            existingDefinitionIndex,
            instanceTransform,
            (rowIndex, columnIndex) => rowIndex == totalRowIndex && columnIndex >= 4);
    }

    /// <summary>
    /// Shades every cell of the last row except the first column, which holds the part name.
    /// </summary>
    private static void DrawWeightSummaryTable(
        RhinoDoc doc,
        IReadOnlyList<SummaryRow> rows,
        Point3d anchor,
        Guid instanceId,
        ReportTablePlacement placement,
        ReportTableAnchor anchorMode,
        int? existingDefinitionIndex,
        Transform? instanceTransform)
    {
        var columns = WeightSummaryColumns();
        var tableRows = ReportTableDataService.WeightRows(rows);
        var totalRowIndex = tableRows.Count - 1;
        DrawTable(
            doc,
            WeightSummaryReportType,
            "LAMINATE WEIGHT SUMMARY",
            columns,
            tableRows,
            anchor,
            instanceId,
            placement,
            anchorMode,
            existingDefinitionIndex,
            instanceTransform,
            (rowIndex, columnIndex) => rowIndex == totalRowIndex && columnIndex >= 1);
    }

    private static IReadOnlyList<TableColumn> QuantitySurveyColumns()
    {
        // Minimum widths matched to QuantityHeaders by position; FitColumns may widen them to fit
        // content.
        double[] widths = new double[] { 54, 24, 32, 24, 30 };
        return ReportTableDataService.QuantityHeaders
            .Select((header, index) => new TableColumn(header, widths[index]))
            .ToArray();
    }

    private static IReadOnlyList<TableColumn> WeightSummaryColumns()
    {
        // Fixed headers with minimum widths; the header text also takes part in width fitting.
        return new TableColumn[]
        {
            new TableColumn("Moulded Part", 48),
            new TableColumn("Weight kg", 28),
            new TableColumn("X COG mm", 28),
            new TableColumn("Y COG mm", 28),
            new TableColumn("Z COG mm", 28),
            new TableColumn("X Moment", 32),
            new TableColumn("Y Moment", 32),
            new TableColumn("Z Moment", 32)
        };
    }

    /// <summary>
    /// Lays the table out downwards from the anchor: a full-width cyan title row, a header row,
    /// then one body row per data row, each of fixed height. Example: anchor (100,50,0), top-right,
    /// fitted width 256 gives left edge x = -156. The title spans y 50 to 44, the headers 44 to 38,
    /// and three body rows end at 21.5, so the frame is 28.5 high.
    /// </summary>
    private static void DrawTable(
        RhinoDoc doc,
        string reportType,
        string title,
        IReadOnlyList<TableColumn> columns,
        IReadOnlyList<string[]> rows,
        Point3d anchor,
        Guid instanceId,
        ReportTablePlacement placement,
        ReportTableAnchor anchorMode,
        int? existingDefinitionIndex,
        Transform? instanceTransform,
        Func<int, int, bool>? shadeBodyCell = null)
    {
        var fittedColumns = FitColumns(columns, rows);
        var totalWidth = fittedColumns.Sum(column => column.Width);
        var x = anchorMode == ReportTableAnchor.TopRight ? anchor.X - totalWidth : anchor.X;
        var y = anchor.Y;
        var z = anchor.Z;
        // All geometry shares these attributes, so each piece carries the instance id that
        // ConvertObjectsToBlock searches for.
        var attrs = NewAttributes(doc, reportType, instanceId, anchor, placement, anchorMode);

        // The fill goes in before the title text; hatches use display order -1 and text uses 1, so
        // the text draws on top.
        AddCyanFill(doc, attrs, x, y, totalWidth, HeadingRowHeight, z);
        DrawCell(doc, attrs, x, y, totalWidth, HeadingRowHeight, title, true, z);
        var cy = y - HeadingRowHeight;
        var cx = x;
        foreach (var column in fittedColumns)
        {
            DrawCell(doc, attrs, cx, cy, column.Width, HeadingRowHeight, column.Header, true, z);
            cx += column.Width;
        }
        cy -= HeadingRowHeight;

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            cx = x;
            for (var columnIndex = 0; columnIndex < fittedColumns.Count; columnIndex++)
            {
                // Rows shorter than the column count still get outlined cells, just with no text.
                var text = columnIndex < row.Length ? row[columnIndex] : string.Empty;
                if (shadeBodyCell is not null && shadeBodyCell(rowIndex, columnIndex))
                    AddLightGreyFill(doc, attrs, cx, cy, fittedColumns[columnIndex].Width, BodyRowHeight, z);
                DrawCell(doc, attrs, cx, cy, fittedColumns[columnIndex].Width, BodyRowHeight, text, false, z);
                cx += fittedColumns[columnIndex].Width;
            }
            cy -= BodyRowHeight;
        }

        // An empty table still gets a single full-width "No rows" body row, so the frame has some
        // height.
        if (rows.Count == 0)
        {
            DrawCell(doc, attrs, x, cy, totalWidth, BodyRowHeight, "No rows", false, z);
            cy -= BodyRowHeight;
        }

        // Frame height is the distance from the top edge to the running cursor after the last row.
        DrawOuterFrame(doc, attrs, x, y, totalWidth, y - cy, z);
        // Must run last, because it collects every tagged object drawn above for this instance id.
        ConvertObjectsToBlock(doc, reportType, instanceId, anchor, placement, anchorMode, existingDefinitionIndex, instanceTransform);
    }

    /// <summary>
    /// Each column keeps its header, and its width becomes the larger of its minimum and the widest
    /// header or body line plus padding. Rows too short to reach a column are ignored for that
    /// column.
    /// </summary>
    private static IReadOnlyList<TableColumn> FitColumns(
        IReadOnlyList<TableColumn> columns,
        IReadOnlyList<string[]> rows)
    {
        return columns
            .Select((column, index) =>
            {
                var bodyValues = rows.Where(row => index < row.Length).Select(row => row[index]);
                return column with
                {
                    Width = WidthForText(new[] { column.Header }, bodyValues, column.Width)
                };
            })
            .ToList();
    }

    /// <summary>
    /// Example: a widest line of 60 gives 1.5×2+60 = 63, which beats a minimum of 54; a widest line
    /// of 40 gives 43, so 54 is kept.
    /// </summary>
    private static double WidthForText(
        IEnumerable<string> headingValues,
        IEnumerable<string> bodyValues,
        double minimum)
    {
        var headingWidth = MaxMeasuredLineWidth(headingValues, HeadingTextHeight);
        var bodyWidth = MaxMeasuredLineWidth(bodyValues, BodyTextHeight);
        return Math.Max(CellPadding * 2 + Math.Max(headingWidth, bodyWidth), minimum);
    }

    /// <summary>
    /// Blank values are skipped, and multi-line values are split on '\n' so each line is measured
    /// separately. An empty set yields 0.
    /// </summary>
    private static double MaxMeasuredLineWidth(IEnumerable<string> values, double textHeight)
    {
        return values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .SelectMany(value => value.Split('\n'))
            .Select(line => MeasureTextWidth(line, textHeight))
            .DefaultIfEmpty(0)
            .Max();
    }

    /// <summary>
    /// Measures by building an unsaved TextEntity and taking its tight bounding-box width; blank
    /// text measures 0.
    /// </summary>
    private static double MeasureTextWidth(string text, double textHeight)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        var measurement = new TextEntity
        {
            Plane = Plane.WorldXY,
            PlainText = text,
            TextHeight = textHeight,
            Justification = TextJustification.MiddleCenter
        };
        var bbox = measurement.GetBoundingBox(true);
        if (!bbox.IsValid)
            return text.Length * textHeight * TextWidthFallbackFactor;

        return bbox.Max.X - bbox.Min.X;
    }

    /// <summary>
    /// Draws the cell as four separate lines, so neighbouring cells lay duplicate lines over their
    /// shared edges. The text is centred in the cell.
    /// </summary>
    private static void DrawCell(
        RhinoDoc doc,
        ObjectAttributes attrs,
        double x,
        double y,
        double width,
        double height,
        string text,
        bool bold,
        double z)
    {
        var y2 = y - height;
        doc.Objects.AddLine(new Line(new Point3d(x, y, z), new Point3d(x + width, y, z)), attrs);
        doc.Objects.AddLine(new Line(new Point3d(x + width, y, z), new Point3d(x + width, y2, z)), attrs);
        doc.Objects.AddLine(new Line(new Point3d(x + width, y2, z), new Point3d(x, y2, z)), attrs);
        doc.Objects.AddLine(new Line(new Point3d(x, y2, z), new Point3d(x, y, z)), attrs);

        if (string.IsNullOrWhiteSpace(text))
            return;

        var textEntity = new TextEntity
        {
            Plane = Plane.WorldXY,
            PlainText = text,
            TextHeight = TextHeightForCell(text, width, height, bold),
            Justification = TextJustification.MiddleCenter
        };
        // Middle-centre justification puts the plane origin at the text centre, so moving the
        // plane to the cell centre centres the text.
        textEntity.Plane = new Plane(new Point3d(x + width / 2, y - height / 2, z), Vector3d.ZAxis);
        var textAttrs = attrs.Duplicate();
        // A copy keeps the shared attributes unchanged for the lines and fills that follow.
        textAttrs.DisplayOrder = 1;
        doc.Objects.AddText(textEntity, textAttrs);
    }

    /// <summary>
    /// Shrinks text to fit the cell, never above the default height and never below 1.15. Example:
    /// body text, cell width 30, measured width 40 at 2.5. widthFit = 2.5×27/40 = 1.6875 and
    /// heightFit = 5.5−3 = 2.5, so the result is 1.6875. Body columns are already widened by
    /// FitColumns, so the shrinking mostly affects the title, which is not included in width
    /// fitting.
    /// </summary>
    private static double TextHeightForCell(string text, double width, double height, bool bold)
    {
        var lines = text.Split('\n');
        var defaultHeight = bold ? HeadingTextHeight : BodyTextHeight;
        var textWidth = lines.Select(line => MeasureTextWidth(line, defaultHeight)).DefaultIfEmpty(0).Max();
        var widthFit = textWidth > 0 ? defaultHeight * Math.Max(1, width - CellPadding * 2) / textWidth : defaultHeight;
        var heightFit = Math.Max(1, height - CellPadding * 2);
        return Math.Clamp(Math.Min(defaultHeight, Math.Min(widthFit, heightFit)), 1.15, defaultHeight);
    }

    private static void DrawOuterFrame(RhinoDoc doc, ObjectAttributes attrs, double x, double y, double width, double height, double z)
    {
        // The rectangle is given by opposite corners, top-left and bottom-right, on a plane at
        // height z.
        var plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
        doc.Objects.AddRectangle(new Rectangle3d(plane, new Point3d(x, y, z), new Point3d(x + width, y - height, z)), attrs);
    }

    private static void AddLightGreyFill(RhinoDoc doc, ObjectAttributes attrs, double x, double y, double width, double height, double z)
    {
        var fillAttrs = attrs.Duplicate();
        // The colour comes from the object rather than the layer, so the fill ignores the layer
        // colour.
        fillAttrs.ColorSource = ObjectColorSource.ColorFromObject;
        fillAttrs.ObjectColor = System.Drawing.Color.Gainsboro;
        AddSolidHatch(doc, fillAttrs, x, y, width, height, z);
    }

    private static void AddCyanFill(RhinoDoc doc, ObjectAttributes attrs, double x, double y, double width, double height, double z)
    {
        var fillAttrs = attrs.Duplicate();
        fillAttrs.ColorSource = ObjectColorSource.ColorFromObject;
        fillAttrs.ObjectColor = System.Drawing.Color.Cyan;
        AddSolidHatch(doc, fillAttrs, x, y, width, height, z);
    }

    /// <summary>
    /// Uses the document's "Solid" hatch pattern, or pattern index 0 if it is absent. Display order
    /// -1 puts the fill behind the lines and text drawn with the shared attributes. Every hatch
    /// that Hatch.Create returns is added.
    /// </summary>
    private static void AddSolidHatch(RhinoDoc doc, ObjectAttributes attrs, double x, double y, double width, double height, double z)
    {
        var plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
        var rectangle = new Rectangle3d(plane, new Point3d(x, y, z), new Point3d(x + width, y - height, z));
        var curve = rectangle.ToNurbsCurve();
        var patternIndex = doc.HatchPatterns.FindName("Solid")?.Index ?? -1;
        if (patternIndex < 0)
            patternIndex = 0;
        var fillAttrs = attrs.Duplicate();
        fillAttrs.DisplayOrder = -1;
        var hatches = Hatch.Create(new[] { curve }, patternIndex, 0, 1.0, doc.ModelAbsoluteTolerance);
        foreach (var hatch in hatches)
            doc.Objects.AddHatch(hatch, fillAttrs);
    }

    /// <summary>
    /// Gathers this table's loose objects by matching the instance id string without regard to
    /// case, skipping block instances. It translates copies so the anchor becomes the block origin,
    /// and names every copy after the block. It then either rewrites the existing definition or
    /// adds a new one. If that step fails, it returns before deleting anything, and the loose
    /// objects stay in the document.
    /// </summary>
    private static void ConvertObjectsToBlock(
        RhinoDoc doc,
        string reportType,
        Guid instanceId,
        Point3d anchor,
        ReportTablePlacement placement,
        ReportTableAnchor anchorMode,
        int? existingDefinitionIndex,
        Transform? instanceTransform)
    {
        var objects = doc.Objects.GetObjectList(ObjectType.AnyObject)
            .Where(IsReportTableObject)
            .Where(obj => string.Equals(obj.Attributes.GetUserString(InstanceIdKey), instanceId.ToString(), StringComparison.OrdinalIgnoreCase))
            .Where(obj => obj.ObjectType != ObjectType.InstanceReference)
            .ToList();
        if (objects.Count == 0)
            return;

        var existingDefinition = existingDefinitionIndex.HasValue ? doc.InstanceDefinitions[existingDefinitionIndex.Value] : null;
        var name = existingDefinition?.Name ?? UniqueBlockName(doc, BlockNameFor(reportType));
        // Geometry is stored relative to the anchor; the instance transform below adds the anchor
        // back.
        var toLocal = Transform.Translation(-anchor.X, -anchor.Y, -anchor.Z);
        var geometry = new List<GeometryBase>();
        var attributes = new List<ObjectAttributes>();
        foreach (var obj in objects)
        {
            var copy = obj.Geometry.Duplicate();
            copy.Transform(toLocal);
            geometry.Add(copy);
            var attrCopy = obj.Attributes.Duplicate();
            attrCopy.Name = name;
            attributes.Add(attrCopy);
        }

        // An existing definition keeps its name and index; a new one gets a unique name and
        // Point3d.Origin as its base point.
        var index = existingDefinition?.Index ?? doc.InstanceDefinitions.Add(name, "BelvaTra linked report table", Point3d.Origin, geometry, attributes);
        if (existingDefinition is not null && !doc.InstanceDefinitions.ModifyGeometry(index, geometry, attributes))
            return;
        if (index < 0)
            return;

        // The loose objects are removed only after the definition holds their geometry.
        foreach (var obj in objects)
            doc.Objects.Delete(obj, true);

        // The instance gets the same tags as the loose objects, which is how
        // UpdateLinkedReportTables finds it again. A stored transform is reused so the redrawn
        // table keeps its old placement.
        var instanceAttrs = NewAttributes(doc, reportType, instanceId, anchor, placement, anchorMode);
        instanceAttrs.Name = name;
        doc.Objects.AddInstanceObject(index, instanceTransform ?? Transform.Translation(anchor.X, anchor.Y, anchor.Z), instanceAttrs);
    }

    /// <summary>
    /// Reads the translation column of the 4×4 matrix; for example, Translation(10,20,0) gives
    /// (10,20,0).
    /// </summary>
    private static Point3d TransformOrigin(Transform transform) => new(transform.M03, transform.M13, transform.M23);

    /// <summary>
    /// Any report type other than weight summary gets the quantity survey name. Characters that are
    /// invalid in file names are replaced with '_'.
    /// </summary>
    private static string BlockNameFor(string reportType)
    {
        var baseName = string.Equals(reportType, WeightSummaryReportType, StringComparison.OrdinalIgnoreCase)
            ? "Laminate Weight Summary"
            : "Laminate Quantity Survey";
        foreach (var invalid in Path.GetInvalidFileNameChars())
            baseName = baseName.Replace(invalid, '_');
        return baseName;
    }

    /// <summary>
    /// Tries the base name, then "base 2" up to "base 999", then falls back to the base name
    /// followed by a 32-digit hex Guid.
    /// </summary>
    private static string UniqueBlockName(RhinoDoc doc, string baseName)
    {
        if (doc.InstanceDefinitions.Find(baseName) is null)
            return baseName;

        for (var i = 2; i < 1000; i++)
        {
            var candidate = $"{baseName} {i}";
            if (doc.InstanceDefinitions.Find(candidate) is null)
                return candidate;
        }

        return $"{baseName} {Guid.NewGuid():N}";
    }

    /// <summary>
    /// Viewport id is set only for page placements, since model placements carry Guid.Empty. The
    /// anchor is stored as "x,y,z" in the same form ReadAnchor splits.
    /// </summary>
    private static ObjectAttributes NewAttributes(RhinoDoc doc, string reportType, Guid instanceId, Point3d anchor, ReportTablePlacement placement, ReportTableAnchor anchorMode)
    {
        var attrs = new ObjectAttributes
        {
            Name = BlockNameFor(reportType),
            Space = placement.Space,
            LayerIndex = GeneratedGeometryLayer.GetOrCreateDefault(doc)
        };
        if (placement.ViewportId != Guid.Empty)
            attrs.ViewportId = placement.ViewportId;
        attrs.SetUserString(ReportTypeKey, reportType);
        attrs.SetUserString(InstanceIdKey, instanceId.ToString());
        attrs.SetUserString(AnchorKey, $"{anchor.X},{anchor.Y},{anchor.Z}");
        attrs.SetUserString(AnchorModeKey, anchorMode.ToString());
        if (placement.ViewportId != Guid.Empty)
            attrs.SetUserString(ViewportIdKey, placement.ViewportId.ToString());
        return attrs;
    }

    /// <summary>
    /// A missing report type string compares unequal to both types, so objects without tags are
    /// rejected.
    /// </summary>
    private static bool IsReportTableObject(RhinoObject obj)
    {
        var type = obj.Attributes.GetUserString(ReportTypeKey);
        return string.Equals(type, QuantitySurveyReportType, StringComparison.OrdinalIgnoreCase)
            || string.Equals(type, WeightSummaryReportType, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for missing text, anything other than three comma-separated parts, or any part
    /// that does not parse as a double.
    /// </summary>
    private static Point3d? ReadAnchor(RhinoObject obj)
    {
        var text = obj.Attributes.GetUserString(AnchorKey);
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var parts = text.Split(',');
        if (parts.Length != 3 ||
            !double.TryParse(parts[0], out var x) ||
            !double.TryParse(parts[1], out var y) ||
            !double.TryParse(parts[2], out var z))
        {
            return null;
        }

        return new Point3d(x, y, z);
    }

    /// <summary>
    /// Defaults to top-left when the stored text is missing or not an enum name.
    /// </summary>
    private static ReportTableAnchor ReadAnchorMode(RhinoObject obj)
    {
        return Enum.TryParse<ReportTableAnchor>(obj.Attributes.GetUserString(AnchorModeKey), out var mode)
            ? mode
            : ReportTableAnchor.TopLeft;
    }

    /// <summary>
    /// Page-space objects prefer the viewport id stored as a user string and otherwise use the
    /// object's own viewport id.
    /// </summary>
    private static ReportTablePlacement? ReadPlacement(RhinoObject obj)
    {
        if (obj.Attributes.Space != ActiveSpace.PageSpace)
            return ReportTablePlacement.ModelSpace;

        if (Guid.TryParse(obj.Attributes.GetUserString(ViewportIdKey), out var viewportId))
            return ReportTablePlacement.PageSpace(viewportId);

        return ReportTablePlacement.PageSpace(obj.Attributes.ViewportId);
    }

    /// <summary>
    /// Width holds the minimum before FitColumns and the fitted width afterwards.
    /// </summary>
    private sealed record TableColumn(string Header, double Width);

    /// <summary>
    /// Which corner of the table the anchor point marks; the table always extends downwards from
    /// it.
    /// </summary>
    private enum ReportTableAnchor
    {
        TopLeft,
        TopRight
    }

    private sealed record ReportTablePlacement(ActiveSpace Space, Guid ViewportId)
    {
        /// <summary>
        /// Guid.Empty here is the value NewAttributes checks to skip setting a viewport.
        /// </summary>
        public static ReportTablePlacement ModelSpace { get; } = new(ActiveSpace.ModelSpace, Guid.Empty);

        public static ReportTablePlacement PageSpace(Guid viewportId) => new(ActiveSpace.PageSpace, viewportId);
    }
}
