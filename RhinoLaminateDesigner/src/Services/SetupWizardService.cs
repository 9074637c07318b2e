/*
 * Turns each child layer of a chosen top layer into a moulded part with coverage zones read from
 * its sublayers, saves the parts to the project, and lays out drawing pages in Rhino. Run
 * validates every part layer first, then asks about parts already in the project and replaces or
 * adds them. It draws one sheet per part, with a border, four detail views at one shared scale, a
 * laminate table and a title block. If the run is not cancelled, it then saves the project and
 * adds a report sheet with quantity and weight tables. Zone ids are matched to the previous part's
 * zones so that overrides, order and parent links carry over between runs.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.Commands;
using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

public sealed class SetupWizardService
{
    /// <summary>
    /// Reference page size in millimetres. AddDetailViews scales its panel layout by how the real
    /// page compares with this, so an A2 page gives a factor of 1.
    /// </summary>
    private const double A2LandscapeWidthMm = 594.0;
    private const double A2LandscapeHeightMm = 420.0;
    /// <summary>
    /// Page-space margins in millimetres. The top and side margins place the tables and the bottom
    /// margin places the lowest row of detail views; for A2 the top-right table corner lands at
    /// (580, 406).
    /// </summary>
    private const double SheetTopMarginMm = 14.0;
    private const double SheetSideMarginMm = 14.0;
    private const double SheetBottomMarginMm = 20.0;

    /// <summary>
    /// Returns counts of created, updated and skipped parts and whether the user cancelled.
    /// promptExistingPart is called once for each part layer that already has a part, in layer
    /// order. reportProgress gets a message, a step and a total of layer count plus one; with three
    /// layers it reports steps 0, 1 and 2 of 4, then 3 of 4 for the report sheet, then 4 of 4 on
    /// completion.
    /// </summary>
    public SetupWizardResult Run(
        RhinoDoc doc,
        Layer topLayer,
        TitleBlockDefinition titleBlock,
        Func<string, ExistingPartDecision> promptExistingPart,
        Action<string, int, int>? reportProgress = null,
        WizardPageSize pageSize = WizardPageSize.A2)
    {
        var projectStore = new ProjectStore();
        var project = projectStore.Load(doc);
        var materialStore = new MaterialLibraryStore();
        var materials = materialStore.Load();
        var optionsStore = new PluginOptionsStore();
        var titleBlockService = new TitleBlockService();
        var result = new SetupWizardResult();

        var partLayers = ChildLayers(doc, topLayer).ToList();
        // A part belongs to a layer by layer id, so a renamed part layer finds its part, or by name.
        MouldedPart? Existing(Layer layer) => project.Parts.FirstOrDefault(part => part.RhinoLayerId == layer.Id || part.Name.Equals(layer.Name, StringComparison.OrdinalIgnoreCase));
        // Builds every part once and discards the result, so a layer that is acting as a group but
        // still holds geometry or zone data throws InvalidOperationException before any prompt,
        // page or project change.
        foreach (var candidate in partLayers)
        {
            BuildPart(doc, candidate, Existing(candidate), false, false);
        }

        for (var index = 0; index < partLayers.Count; index++)
        {
            var partLayer = partLayers[index];
            reportProgress?.Invoke($"Processing {partLayer.Name}...", index, partLayers.Count + 1);
            var existing = Existing(partLayer);

            if (existing is not null)
            {
                var decision = promptExistingPart(partLayer.Name);
                // On Cancel the loop stops. Sheets already drawn for earlier layers stay in the
                // document, but the project is not saved and no report sheet is made.
                if (decision == ExistingPartDecision.Cancel)
                {
                    result.Cancelled = true;
                    break;
                }

                if (decision == ExistingPartDecision.Skip)
                {
                    result.SkippedParts++;
                    continue;
                }
            }

            // Run keeps no manual overrides and leaves retained unlinked zones' values as they
            // were, since both flags are false here.
            var part = BuildPart(doc, partLayer, existing, false, false);

            if (existing is null)
            {
                project.Parts.Add(part);
                result.CreatedParts++;
            }
            else
            {
                // The rebuilt part keeps the existing Id, so it replaces the old entry in the same
                // list position.
                var existingIndex = project.Parts.FindIndex(item => item.Id == existing.Id);
                project.Parts[existingIndex] = part;
                result.UpdatedParts++;
            }

            // A new sheet is added on every run. If a page with the part's name already exists,
            // UniquePageName gives the new one a suffix such as "Hull 2".
            CreateDrawingSheet(doc, partLayer, part, materials, titleBlock, optionsStore, titleBlockService, pageSize);
        }

        if (!result.Cancelled)
        {
            reportProgress?.Invoke("Creating laminate report sheet...", partLayers.Count, partLayers.Count + 1);
            // The project is saved before the report sheet is built, and the report is computed
            // from the updated part list.
            projectStore.Save(doc, project);
            CreateReportSheet(doc, topLayer, project, materials, titleBlock, optionsStore, titleBlockService, pageSize);
            doc.Views.Redraw();
            reportProgress?.Invoke("Setup complete.", partLayers.Count + 1, partLayers.Count + 1);
        }

        return result;
    }

    /// <summary>
    /// Public entry for rebuilding a single part. Unlike Run, it resets the values of retained
    /// unlinked legacy zones exactly when overrides are not kept.
    /// </summary>
    public MouldedPart BuildPartFromLayer(RhinoDoc doc, Layer partLayer, MouldedPart? existing, bool keepOverrides = false, bool allowPendingGroups = false)
    {
        return BuildPart(doc, partLayer, existing, keepOverrides, !keepOverrides, allowPendingGroups);
    }

    /// <summary>
    /// Looks for the part's sheet by exact name first, then for the first page named with the part
    /// name plus a space, which matches suffixed names from UniquePageName. If neither is found it
    /// does nothing. Each detail view on that page gets the visibility of the part layer and its
    /// zone layers, then has its projection locked again.
    /// </summary>
    public void UpdateExistingPartDetailLayerVisibility(RhinoDoc doc, MouldedPart part, Layer partLayer)
    {
        var pageView = doc.Views.GetPageViews()
            .FirstOrDefault(view => view.PageName.Equals(part.Name, StringComparison.OrdinalIgnoreCase))
            ?? doc.Views.GetPageViews().FirstOrDefault(view => view.PageName.StartsWith(part.Name + " ", StringComparison.OrdinalIgnoreCase));
        if (pageView is null) return;

        var displayLayers = PartDisplayLayers(doc, partLayer);
        foreach (var detail in pageView.GetDetailViews())
        {
            SetDetailLayerVisibility(doc, detail, displayLayers);
            detail.DetailGeometry.IsProjectionLocked = true;
            detail.CommitChanges();
        }
    }

    /// <summary>
    /// Maps every zone sublayer to a zone. A layer becomes a group when it has child zone layers or
    /// its matched zone was already a group. Other layers become measured zones through BuildZone.
    /// When allowPendingGroups is false, a would-be group that still holds geometry, area or
    /// laminate layer assignments throws instead.
    /// </summary>
    private static MouldedPart BuildPart(RhinoDoc doc, Layer partLayer, MouldedPart? existing, bool keepOverrides = false, bool resetUnlinkedValues = false, bool allowPendingGroups = false)
    {
        var zones = new List<CoverageZone>();
        var zoneLayers = CoverageZoneHierarchy.DescendantLayers(doc, partLayer);
        // Ids are resolved for all zone layers before the loop, so ParentZoneId can be looked up
        // whatever order the layers come in. A matched previous zone keeps its Id; an unmatched
        // one gets a fresh Guid.
        var idMap = zoneLayers.ToDictionary(
            layer => layer.Id,
            layer => CoverageZoneSyncService.MatchZone(existing?.Zones ?? new List<CoverageZone>(), layer.Id, layer.Name)?.Id ?? Guid.NewGuid());

        foreach (var zoneLayer in zoneLayers)
        {
            var previous = CoverageZoneSyncService.MatchZone(existing?.Zones ?? new List<CoverageZone>(), zoneLayer.Id, zoneLayer.Name);
            var intendsToBeGroup = zoneLayers.Any(layer => layer.ParentLayerId == zoneLayer.Id) || previous?.IsGroup == true;
            var hasExtractedGeometry = intendsToBeGroup && CoverageZoneHierarchy.HasGeometry(doc, zoneLayer);
            // Legacy data means the matched zone was an ordinary zone with a non-zero area or with
            // laminate layers assigned to it, but its layer now has children.
            var hasLegacyZoneData = intendsToBeGroup
                && previous is not null
                && !previous.IsGroup
                && (previous.AreaM2 != 0 || existing!.Layers.Any(layer => layer.CoverageZoneIds.Contains(previous.Id)));
            var hasPendingContents = intendsToBeGroup && (hasExtractedGeometry || hasLegacyZoneData);

            if (hasPendingContents && !allowPendingGroups)
            {
                throw new InvalidOperationException($"Layer '{zoneLayer.FullPath}' contains geometry or zone assignments. Move its contents into subzones before treating it as a group.");
            }

            // With pending contents allowed, a layer that was already a group stays a group, while
            // a former ordinary zone with data stays an ordinary zone until its contents are
            // moved.
            var group = intendsToBeGroup && (!hasPendingContents || previous?.IsGroup == true);
            var zone = group
                ? new CoverageZone { Id = idMap[zoneLayer.Id], Name = zoneLayer.Name, RhinoLayerId = zoneLayer.Id, ColorArgb = zoneLayer.Color.ToArgb(), IsGroup = true }
                : BuildZone(doc, zoneLayer, idMap[zoneLayer.Id]);
            zone.ExcludeFromMouldedSurfaceArea = previous?.ExcludeFromMouldedSurfaceArea ?? false;
            // Zone layers whose parent is the part layer itself are not in idMap, so they get a
            // null parent.
            zone.ParentZoneId = idMap.TryGetValue(zoneLayer.ParentLayerId, out var parentId) ? parentId : null;
            if (!group)
            {
                zone.MirrorGeometry = previous?.MirrorGeometry ?? false;
                // Measured area and centre-of-gravity values come fresh from geometry unless
                // overrides are kept, in which case PreserveOverrides applies the previous zone's
                // values.
                if (keepOverrides && previous is not null) CoverageZoneSyncService.PreserveOverrides(zone, previous);
            }
            zones.Add(zone);
        }

        // Legacy zones from the existing part that no layer matched are kept, and their values are
        // kept only when resetUnlinkedValues is false.
        if (existing is not null) CoverageZoneSyncService.RetainUnlinkedLegacyZones(zones, existing.Zones, !resetUnlinkedValues);

        return new MouldedPart
        {
            Id = existing?.Id ?? Guid.NewGuid(),
            RhinoLayerId = partLayer.Id,
            Name = partLayer.Name,
            ResinSystem = existing?.ResinSystem ?? "RESIN - EPOXY, AMBIENT CURE, VACUUM CONSOLIDATED",
            Zones = CoverageZoneHierarchy.Ordered(zones
                .OrderBy(zone =>
                {
                    // Zones keep their position from the existing part. New zones sort after them
                    // at int.MaxValue, and OrderBy is stable, so new zones keep the layer order
                    // among themselves.
                    var currentIndex = existing?.Zones.FindIndex(item => item.Id == zone.Id) ?? -1;
                    return currentIndex >= 0 ? currentIndex : int.MaxValue;
                })),
            Layers = existing?.Layers ?? new List<LaminateLayer>(),
            ShowFibreWeightFraction = existing?.ShowFibreWeightFraction ?? false,
            ShowFibreVolumeFraction = existing?.ShowFibreVolumeFraction ?? false,
            CustomColumns = existing?.CustomColumns ?? new List<CustomLaminateColumn>(),
            ManualAdditions = existing?.ManualAdditions ?? new List<ManualAddition>()
        };
    }

    /// <summary>
    /// Measures the surfaces, breps and meshes lying directly on the zone layer. A layer with none
    /// gives a zone with zero area and a zero centre of gravity.
    /// </summary>
    private static CoverageZone BuildZone(RhinoDoc doc, Layer zoneLayer, Guid zoneId)
    {
        var geometry = GeometryOnLayer(doc, zoneLayer).ToList();
        if (geometry.Count == 0)
        {
            return new CoverageZone
            {
                Id = zoneId,
                RhinoLayerId = zoneLayer.Id,
                ColorArgb = zoneLayer.Color.ToArgb(),
                IsManualCgXOverride = false,
                IsManualCgYOverride = false,
                IsManualCgZOverride = false,
                Name = zoneLayer.Name,
                AreaM2 = 0,
                CgXmm = 0,
                CgYmm = 0,
                CgZmm = 0
            };
        }

        // Computes area and first moments only, which is enough for area and centroid. If the
        // result is null, area is 0 and the centroid falls back to the origin.
        using var massProperties = AreaMassProperties.Compute(geometry, true, true, false, false);
        // The area factor is the square of the length factor. In a millimetre model, 2,000,000 mm²
        // times 0.001² gives 2 m², while a centroid coordinate of 1.5 m in a metre model becomes
        // 1500 mm.
        var unitScale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        var lengthScale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
        var centroid = massProperties?.Centroid ?? Point3d.Origin;

        return new CoverageZone
        {
            Id = zoneId,
            RhinoLayerId = zoneLayer.Id,
            ColorArgb = zoneLayer.Color.ToArgb(),
            IsManualCgXOverride = false,
            IsManualCgYOverride = false,
            IsManualCgZOverride = false,
            Name = zoneLayer.Name,
            AreaM2 = (massProperties?.Area ?? 0) * Math.Pow(unitScale, 2),
            CgXmm = centroid.X * lengthScale,
            CgYmm = centroid.Y * lengthScale,
            CgZmm = centroid.Z * lengthScale
        };
    }

    /// <summary>
    /// Returns only direct, non-deleted children. The query is lazy and re-reads the layer table
    /// each time it is enumerated.
    /// </summary>
    private static IEnumerable<Layer> ChildLayers(RhinoDoc doc, Layer parent)
    {
        return doc.Layers.Where(layer => !layer.IsDeleted && layer.ParentLayerId == parent.Id);
    }

    /// <summary>
    /// Matches objects by layer index, so objects on sublayers are not included. Extrusions are
    /// converted to breps before they are returned, and an extrusion that cannot be converted is
    /// skipped.
    /// </summary>
    private static IEnumerable<GeometryBase> GeometryOnLayer(RhinoDoc doc, Layer layer)
    {
        foreach (var obj in doc.Objects.GetObjectList(ObjectType.AnyObject))
        {
            if (obj.Attributes.LayerIndex != layer.Index
                || obj.ObjectType is not (ObjectType.Surface or ObjectType.Brep or ObjectType.Mesh or ObjectType.Extrusion))
            {
                continue;
            }

            if (obj.Geometry is Extrusion extrusion)
            {
                var brep = extrusion.ToBrep();
                if (brep is not null)
                {
                    yield return brep;
                }

                continue;
            }

            if (obj.Geometry is not null)
            {
                yield return obj.Geometry;
            }
        }
    }

    /// <summary>
    /// Draws the border first, then the detail views in the lower left, the laminate table anchored
    /// at the top-right inside the margins, and finally the title block. If Rhino refuses the page,
    /// only a message is written.
    /// </summary>
    private static void CreateDrawingSheet(RhinoDoc doc, Layer partLayer, MouldedPart part, IEnumerable<MaterialDefinition> materials, TitleBlockDefinition titleBlock, PluginOptionsStore optionsStore, TitleBlockService titleBlockService, WizardPageSize pageSize)
    {
        var name = UniquePageName(doc, part.Name);
        var (pageWidth, pageHeight) = WizardPageLayout.Dimensions(pageSize);
        var page = doc.Views.AddPageView(name, pageWidth, pageHeight);
        if (page is null)
        {
            RhinoApp.WriteLine($"Unable to create drawing sheet for {part.Name}.");
            return;
        }

        AddPageBorder(doc, page);
        var partBounds = BoundingBoxForPart(doc, partLayer);
        AddPartDetailViews(doc, page, partLayer, partBounds);

        // Maps each zone's id to its layer colour and index for the table. A layer is matched to a
        // zone through the zone's RhinoLayerId.
        var partDisplay = CoverageZoneHierarchy.DescendantLayers(doc, partLayer)
            .ToDictionary(layer => part.Zones.FirstOrDefault(zone => zone.RhinoLayerId == layer.Id)?.Id ?? Guid.Empty,
                layer => new ZoneLayerDisplay(layer.Color, layer.Index));
        var tableCorner = new Point3d(
            page.PageWidth - SheetSideMarginMm,
            page.PageHeight - SheetTopMarginMm,
            0);
        new PartLaminateTableGeometryService().PlacePartTableOnPage(
            doc,
            page,
            part,
            materials,
            tableCorner,
            partDisplay);
        titleBlockService.PlaceTitleBlockOnPage(doc, page, titleBlock, optionsStore);
    }

    /// <summary>
    /// Adds the report page with the quantity-survey table anchored top-left and the weight summary
    /// anchored top-right, both at the top margin, then detail views of everything under the top
    /// layer, then the title block.
    /// </summary>
    private static void CreateReportSheet(RhinoDoc doc, Layer topLayer, LaminateProject project, IEnumerable<MaterialDefinition> materials, TitleBlockDefinition titleBlock, PluginOptionsStore optionsStore, TitleBlockService titleBlockService, WizardPageSize pageSize)
    {
        const string pageName = "Laminate Reports";
        var (pageWidth, pageHeight) = WizardPageLayout.Dimensions(pageSize);
        var page = doc.Views.AddPageView(UniquePageName(doc, pageName), pageWidth, pageHeight);
        if (page is null)
        {
            RhinoApp.WriteLine("Unable to create laminate reports sheet.");
            return;
        }

        var materialList = materials.ToList();
        var calculations = new CalculationService();
        // Rows come from the project as just saved, using the material list materialised once so
        // both builds see the same materials.
        var qsRows = calculations.BuildQuantitySurvey(project, materialList, null, true);
        var summaryRows = calculations.BuildWeightSummary(project, materialList, null, true);
        var tableService = new ReportTableGeometryService();

        AddPageBorder(doc, page);
        var tableTop = page.PageHeight - SheetTopMarginMm;
        tableService.PlaceQuantitySurveyTableOnPage(doc, page, qsRows, new Point3d(SheetSideMarginMm, tableTop, 0));
        tableService.PlaceWeightSummaryTableOnPage(doc, page, summaryRows, new Point3d(page.PageWidth - SheetSideMarginMm, tableTop, 0), anchorToTopRight: true);

        var reportBounds = BoundingBoxForLayers(doc, DescendantLayers(doc, topLayer));
        AddReportDetailViews(doc, page, topLayer, reportBounds);
        titleBlockService.PlaceTitleBlockOnPage(doc, page, titleBlock, optionsStore);
    }

    /// <summary>
    /// Draws two nested frames inset 10 mm and 12 mm from the page edge; on A2 they span 10–584 ×
    /// 10–410 and 12–582 × 12–408. Both are named objects on the generated-geometry layer in the
    /// page's own space.
    /// </summary>
    private static void AddPageBorder(RhinoDoc doc, RhinoPageView page)
    {
        var attrs = new ObjectAttributes
        {
            Name = "LaminateDesignerPageBorder",
            Space = ActiveSpace.PageSpace,
            ViewportId = page.MainViewport.Id,
            LayerIndex = GeneratedGeometryLayer.GetOrCreateDefault(doc)
        };

        AddPageRectangle(doc, page, attrs, 10);
        AddPageRectangle(doc, page, attrs, 12);
    }

    private static void AddPageRectangle(RhinoDoc doc, RhinoPageView page, ObjectAttributes attrs, double offset)
    {
        var plane = new Plane(Point3d.Origin, Vector3d.ZAxis);
        var rect = new Rectangle3d(plane, new Point3d(offset, offset, 0), new Point3d(page.PageWidth - offset, page.PageHeight - offset, 0));
        doc.Objects.AddRectangle(rect, attrs);
    }

    /// <summary>
    /// Lays out a two-by-two grid sized for A2. Each cell is (380 − 8) / 2 = 186 mm wide and (220 −
    /// 8) / 2 = 106 mm high. Row 1 is the upper row, so Top and the isometric view sit above Front
    /// and Left.
    /// </summary>
    private static void AddPartDetailViews(RhinoDoc doc, RhinoPageView page, Layer partLayer, BoundingBox partBounds)
    {
        const double left = SheetSideMarginMm;
        const double bottom = SheetBottomMarginMm;
        const double gap = 8.0;
        const double a2PanelWidth = 380.0;
        const double a2PanelHeight = 220.0;
        var cellWidth = (a2PanelWidth - gap) / 2.0;
        var cellHeight = (a2PanelHeight - gap) / 2.0;

        var views = new[]
        {
            new DetailViewSpec("Top", "TOP VIEW", DefinedViewportProjection.Top, 0, 1),
            new DetailViewSpec("Left Isometric", "LEFT ISO VIEW", DefinedViewportProjection.Top, 1, 1),
            new DetailViewSpec("Front", "FRONT VIEW", DefinedViewportProjection.Front, 0, 0),
            new DetailViewSpec("Left", "LEFT VIEW", DefinedViewportProjection.Left, 1, 0)
        };

        AddDetailViews(doc, page, PartDisplayLayers(doc, partLayer), partBounds, left, bottom, cellWidth, cellHeight, gap, views);
    }

    private static void AddReportDetailViews(RhinoDoc doc, RhinoPageView page, Layer topLayer, BoundingBox reportBounds)
    {
        const double left = SheetSideMarginMm;
        const double bottom = SheetBottomMarginMm;
        const double gap = 8.0;
        const double a2PanelWidth = 380.0;
        const double a2PanelHeight = 220.0;
        var cellWidth = (a2PanelWidth - gap) / 2.0;
        var cellHeight = (a2PanelHeight - gap) / 2.0;

        var views = new[]
        {
            new DetailViewSpec("Top", "TOP VIEW", DefinedViewportProjection.Top, 0, 1),
            new DetailViewSpec("Left Isometric", "LEFT ISO VIEW", DefinedViewportProjection.Top, 1, 1),
            new DetailViewSpec("Front", "FRONT VIEW", DefinedViewportProjection.Front, 0, 0),
            new DetailViewSpec("Left", "LEFT VIEW", DefinedViewportProjection.Left, 1, 0)
        };
        // The top layer itself is included, so objects lying directly on it are shown too. The
        // bounds passed in come only from its descendants.
        var reportLayers = new[] { topLayer }.Concat(DescendantLayers(doc, topLayer)).ToList();

        AddDetailViews(doc, page, reportLayers, reportBounds, left, bottom, cellWidth, cellHeight, gap, views);
    }

    /// <summary>
    /// Scales the A2 layout to the page by the smaller of the width and height ratios, but never
    /// lets the left margin drop below 16, the bottom below 20 or the gap below 8. On A2 the factor
    /// is 1, giving left 16, so the second column starts at 16 + 186 + 8 = 210 and the upper row at
    /// 20 + 106 + 8 = 134.
    /// </summary>
    private static void AddDetailViews(RhinoDoc doc, RhinoPageView page, IReadOnlyCollection<Layer> displayLayers, BoundingBox bounds, double left, double bottom, double cellWidth, double cellHeight, double gap, IReadOnlyList<DetailViewSpec> views)
    {
        var scaleFactor = Math.Min(page.PageWidth / A2LandscapeWidthMm, page.PageHeight / A2LandscapeHeightMm);
        left = Math.Max(left * scaleFactor, 16.0);
        bottom = Math.Max(bottom * scaleFactor, SheetBottomMarginMm);
        cellWidth *= scaleFactor;
        cellHeight *= scaleFactor;
        gap = Math.Max(gap * scaleFactor, 8.0);

        var createdDetails = new List<DetailViewObject>();
        var generatedLayerIndex = GeneratedGeometryLayer.GetOrCreateDefault(doc);
        foreach (var spec in views)
        {
            var x = left + spec.Column * (cellWidth + gap);
            var y = bottom + spec.Row * (cellHeight + gap);
            var detail = page.AddDetailView(spec.ViewName, new Point2d(x, y), new Point2d(x + cellWidth, y + cellHeight), spec.Projection);
            if (detail is not null)
            {
                // Each detail is put on the generated layer and committed before its viewport is
                // set up. Details that Rhino fails to create are left out of the scaling and
                // locking steps.
                detail.Attributes.LayerIndex = generatedLayerIndex;
                detail.CommitChanges();
                ConfigureDetailViewport(doc, detail, displayLayers, bounds, spec.ViewName);
                AddDetailLabel(doc, page, x, y, cellWidth, spec.Label);
                createdDetails.Add(detail);
            }
        }
        // Scaling waits until all details exist, so one scale can be chosen across all of them;
        // locking comes last so it fixes the final projection.
        ApplyCommonDetailScale(doc, createdDetails, bounds, cellWidth, cellHeight);
        LockDetailViews(createdDetails);
    }

    private static void LockDetailViews(IEnumerable<DetailViewObject> details)
    {
        foreach (var detail in details)
        {
            detail.DetailGeometry.IsProjectionLocked = true;
            detail.CommitChanges();
        }
    }

    /// <summary>
    /// Gives every detail the same scale, taken from the view whose projected bounds need the most
    /// model per page millimetre, times 1.08 for padding. With ratios of 20 and 12, the common
    /// value is 21.6 model units per page millimetre. Invalid bounds or an empty cell size leave
    /// the zoom from ConfigureDetailViewport unchanged.
    /// </summary>
    private static void ApplyCommonDetailScale(RhinoDoc doc, IReadOnlyList<DetailViewObject> details, BoundingBox partBounds, double cellWidth, double cellHeight)
    {
        if (!partBounds.IsValid || cellWidth <= 0 || cellHeight <= 0) return;

        var fits = details.Select(detail => ProjectedFit(detail, partBounds, cellWidth, cellHeight)).Where(fit => fit.ModelPerPageMm > 0).ToList();
        if (fits.Count == 0) return;

        const double scalePadding = 1.08;
        var commonModelPerPage = fits.Max(fit => fit.ModelPerPageMm) * scalePadding;
        var fitByDetail = fits.ToDictionary(fit => fit.Detail.Id);
        foreach (var detail in details)
        {
            if (!fitByDetail.TryGetValue(detail.Id, out var fit)) continue;
            var viewport = detail.Viewport;
            // The camera is re-centred on the projected middle and zoomed before SetScale, so the
            // fixed scale is applied around that centre.
            viewport.SetCameraTarget(fit.Center, true);
            viewport.ZoomBoundingBox(partBounds);
            detail.CommitViewportChanges();
            detail.DetailGeometry.SetScale(commonModelPerPage, doc.ModelUnitSystem, 1, UnitSystem.Millimeters);
            detail.CommitChanges();
        }
    }

    /// <summary>
    /// Places the label 3 mm below the detail cell, centred on the cell width, in 3 mm text on the
    /// generated layer.
    /// </summary>
    private static void AddDetailLabel(RhinoDoc doc, RhinoPageView page, double x, double y, double width, string label)
    {
        var attrs = new ObjectAttributes
        {
            Name = "LaminateDesignerDetailLabel",
            Space = ActiveSpace.PageSpace,
            ViewportId = page.MainViewport.Id,
            LayerIndex = GeneratedGeometryLayer.GetOrCreateDefault(doc)
        };
        var text = new Rhino.Geometry.TextEntity
        {
            Plane = new Plane(new Point3d(x + width / 2.0, y - 3.0, 0), Vector3d.ZAxis),
            PlainText = label,
            TextHeight = 3.0,
            Justification = TextJustification.MiddleCenter
        };
        doc.Objects.AddText(text, attrs);
    }

    /// <summary>
    /// Projects the eight box corners onto the camera's screen axes to get the extent the view
    /// actually sees. For a 3720 × 1060 extent in cells of 186 × 106, the ratios are 20 and 10, so
    /// it returns 20. The centre is the box centre moved within the screen plane to the middle of
    /// the projected extent, with its depth unchanged.
    /// </summary>
    private static DetailFit ProjectedFit(DetailViewObject detail, BoundingBox partBounds, double cellWidth, double cellHeight)
    {
        var viewport = detail.Viewport;
        var xAxis = viewport.CameraX;
        var yAxis = viewport.CameraY;
        var corners = partBounds.GetCorners();
        var minX = corners.Min(point => Dot(point, xAxis));
        var maxX = corners.Max(point => Dot(point, xAxis));
        var minY = corners.Min(point => Dot(point, yAxis));
        var maxY = corners.Max(point => Dot(point, yAxis));
        var boundsCenter = partBounds.Center;
        var targetScreenX = (minX + maxX) / 2.0;
        var targetScreenY = (minY + maxY) / 2.0;
        var center = boundsCenter + xAxis * (targetScreenX - Dot(boundsCenter, xAxis)) + yAxis * (targetScreenY - Dot(boundsCenter, yAxis));
        // Extents are floored at 1e-6, so a flat box still gives a positive ratio and is not
        // filtered out by ApplyCommonDetailScale.
        var projectedWidth = Math.Max(1e-6, maxX - minX);
        var projectedHeight = Math.Max(1e-6, maxY - minY);
        return new DetailFit(detail, center, Math.Max(projectedWidth / cellWidth, projectedHeight / cellHeight));
    }

    /// <summary>
    /// Treats the point as a vector from the origin. Only differences of these values are used, so
    /// the choice of origin does not matter.
    /// </summary>
    private static double Dot(Point3d point, Vector3d vector)
    {
        return point.X * vector.X + point.Y * vector.Y + point.Z * vector.Z;
    }

    /// <summary>
    /// Switches to the Shaded mode when Rhino has one and forces a parallel projection. For the
    /// isometric names it points the camera down toward negative z, with the x sign depending on
    /// the side. It zooms only to valid bounds, then commits the viewport before setting layer
    /// visibility.
    /// </summary>
    private static void ConfigureDetailViewport(RhinoDoc doc, DetailViewObject detail, IReadOnlyCollection<Layer> displayLayers, BoundingBox partBounds, string viewName)
    {
        var shaded = DisplayModeDescription.FindByName("Shaded");
        if (shaded is not null) detail.Viewport.DisplayMode = shaded;
        if (!detail.Viewport.IsParallelProjection) detail.Viewport.ChangeToParallelProjection(true);
        if (viewName.Equals("Left Isometric", StringComparison.OrdinalIgnoreCase))
        {
            detail.Viewport.SetCameraDirection(new Vector3d(-1, -1, -0.65), true);
        }
        else if (viewName.Equals("Right Isometric", StringComparison.OrdinalIgnoreCase))
        {
            detail.Viewport.SetCameraDirection(new Vector3d(1, -1, -0.65), true);
        }
        if (partBounds.IsValid) detail.Viewport.ZoomBoundingBox(partBounds);
        detail.CommitViewportChanges();
        SetDetailLayerVisibility(doc, detail, displayLayers);
    }

    private static IReadOnlyCollection<Layer> PartDisplayLayers(RhinoDoc doc, Layer partLayer)
    {
        return new[] { partLayer }.Concat(CoverageZoneHierarchy.DescendantLayers(doc, partLayer)).ToList();
    }

    /// <summary>
    /// Shows exactly the given layers plus all their ancestors in this detail and hides every other
    /// non-deleted layer there. For a zone at Hull::Deck::Core, Hull and Deck stay visible as well.
    /// </summary>
    private static void SetDetailLayerVisibility(RhinoDoc doc, DetailViewObject detail, IReadOnlyCollection<Layer> displayLayers)
    {
        var visibleLayerIds = new HashSet<Guid>(displayLayers.Select(layer => layer.Id));
        foreach (var layer in displayLayers)
        {
            foreach (var ancestor in AncestorLayers(doc, layer)) visibleLayerIds.Add(ancestor.Id);
        }
        var detailId = detail.Viewport.Id;
        foreach (var layer in doc.Layers.Where(layer => !layer.IsDeleted))
        {
            layer.SetPerViewportVisible(detailId, visibleLayerIds.Contains(layer.Id));
        }
    }

    /// <summary>
    /// Walks the layer tree depth first, yielding each child before its own children.
    /// </summary>
    private static IEnumerable<Layer> DescendantLayers(RhinoDoc doc, Layer parent)
    {
        foreach (var child in ChildLayers(doc, parent))
        {
            yield return child;
            foreach (var grandChild in DescendantLayers(doc, child))
            {
                yield return grandChild;
            }
        }
    }

    /// <summary>
    /// Climbs parent links until it reaches a root layer, whose parent id is empty, or a parent
    /// that is missing or deleted.
    /// </summary>
    private static IEnumerable<Layer> AncestorLayers(RhinoDoc doc, Layer layer)
    {
        var parentId = layer.ParentLayerId;
        while (parentId != Guid.Empty)
        {
            var parent = doc.Layers.FindId(parentId);
            if (parent is null || parent.IsDeleted) yield break;
            yield return parent;
            parentId = parent.ParentLayerId;
        }
    }

    /// <summary>
    /// Covers only the zone sublayers and not objects lying directly on the part layer, although
    /// PartDisplayLayers shows that layer.
    /// </summary>
    private static BoundingBox BoundingBoxForPart(RhinoDoc doc, Layer partLayer)
    {
        return BoundingBoxForLayers(doc, CoverageZoneHierarchy.DescendantLayers(doc, partLayer));
    }

    /// <summary>
    /// Unions the accurate boxes of objects of any type on the given layers, skipping objects with
    /// no geometry or an invalid box. With no objects it returns BoundingBox.Empty, which is
    /// invalid, so zooming and common scaling are skipped.
    /// </summary>
    private static BoundingBox BoundingBoxForLayers(RhinoDoc doc, IEnumerable<Layer> layers)
    {
        var layerIndexes = layers.Select(layer => layer.Index).ToHashSet();
        var boxes = doc.Objects
            .GetObjectList(ObjectType.AnyObject)
            .Where(obj => layerIndexes.Contains(obj.Attributes.LayerIndex))
            .Select(obj => obj.Geometry?.GetBoundingBox(accurate: true) ?? BoundingBox.Empty)
            .Where(box => box.IsValid)
            .ToList();

        if (boxes.Count == 0)
        {
            return BoundingBox.Empty;
        }

        var result = boxes[0];
        foreach (var box in boxes.Skip(1))
        {
            // Union grows the local copy in place, so result accumulates every box.
            result.Union(box);
        }

        return result;
    }

    /// <summary>
    /// Compares names without regard to case. A blank name becomes "Moulded Part". A taken name
    /// gets the first free suffix from 2 to 999, such as "Hull 2", and after that a hyphen-free
    /// Guid.
    /// </summary>
    private static string UniquePageName(RhinoDoc doc, string baseName)
    {
        var cleanName = string.IsNullOrWhiteSpace(baseName) ? "Moulded Part" : baseName.Trim();
        var existingNames = doc.Views.GetPageViews()
            .Select(view => view.PageName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!existingNames.Contains(cleanName))
        {
            return cleanName;
        }

        for (var suffix = 2; suffix < 1000; suffix++)
        {
            var candidate = $"{cleanName} {suffix}";
            if (!existingNames.Contains(candidate))
            {
                return candidate;
            }
        }

        return $"{cleanName} {Guid.NewGuid():N}";
    }
}
