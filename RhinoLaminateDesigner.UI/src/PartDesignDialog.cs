/*
 * Drives the part editor's save and load paths between two grids, one of coverage zones and one of
 * laminate layers whose per-zone ply counts sit in columns generated from the zones. Loading fills
 * the zone rows first, then rebuilds the zone columns, then adds layer rows, so each layer row can
 * be filled per zone. Saving commits pending edits, turns zone rows into CoverageZone objects and
 * layer rows into LaminateLayer objects keyed by zone path, and validates them. It then hands the
 * part to an optional save handler. Capturing Rhino geometry writes area and centroid into the
 * current zone row and clears its manual overrides.
 */
namespace RhinoLaminateDesigner.UI;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Models;
using Services;

public sealed partial class PartDesignDialog : Form
{
    private void CreatePart()
    {
        // The layer grid's EndEdit result is checked so a cell value that cannot be committed
        // stops the save before anything is built.
        _zones.EndEdit();
        if (!_layers.EndEdit())
        {
            return;
        }
        var name = _partName.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(this, "Enter a part name.", "BelvaTra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var zones = BuildZones();
        // BuildZones skips rows with blank names and rows whose name repeats under the same
        // parent, so a count below the row count means one of those rows was dropped.
        if (zones.Count != _zones.Rows.Count)
        {
            MessageBox.Show(this, "Coverage zone names must be non-empty and unique within their group.");
            return;
        }
        if (!zones.Any(zone => !zone.IsGroup))
        {
            MessageBox.Show(this, "Add at least one leaf coverage zone.", "BelvaTra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Layers reference zones by hierarchy path, compared ignoring case, so BuildLayer can
        // resolve a coverage column to its zone.
        var zonesByPath = zones.ToDictionary(zone => CoverageZoneHierarchy.Path(zones, zone), StringComparer.OrdinalIgnoreCase);
        var layers = new List<LaminateLayer>();
        for (var i = 0; i < _layers.Rows.Count; i++)
        {
            var layer = BuildLayer(_layers.Rows[i], i + 1, zonesByPath);
            if (layer is not null) layers.Add(layer);
        }
        if (layers.Count == 0)
        {
            MessageBox.Show(this, "Add at least one laminate layer with a material.", "BelvaTra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // This throwaway part carries only zones and layers; the hierarchy checks run on it before
        // the real part is assembled, and any exception they raise becomes a message box that
        // keeps the dialog open.
        var candidate = new MouldedPart
        {
            Zones = zones,
            Layers = layers
        };
        try
        {
            CoverageZoneHierarchy.RecognizeEmptyParents(candidate, _document);
            CoverageZoneHierarchy.Validate(candidate, _document);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "BelvaTra");
            return;
        }

        // When editing, the existing Id, Rhino layer link and manual additions carry over so the
        // saved part replaces the original rather than duplicating it.
        CreatedPart = new MouldedPart
        {
            Id = _existingPart?.Id ?? Guid.NewGuid(),
            RhinoLayerId = _existingPart?.RhinoLayerId ?? Guid.Empty,
            Name = name,
            ResinSystem = SelectedResinSystem(),
            Zones = zones,
            Layers = layers,
            ShowFibreWeightFraction = _showWf.Checked,
            ShowFibreVolumeFraction = _showVf.Checked,
            CustomColumns = _customColumns.ToList(),
            ManualAdditions = _existingPart?.ManualAdditions ?? new List<ManualAddition>()
        };
        // _saving is raised only while the handler runs, and the finally block lowers it even if
        // the handler throws. A handler returning false keeps the dialog open with CreatedPart
        // already set.
        _saving = true;
        try
        {
            if (SavePartHandler is not null && !SavePartHandler(CreatedPart))
            {
                return;
            }
        }
        finally
        {
            _saving = false;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    private List<CoverageZone> BuildZones()
    {
        var zones = new List<CoverageZone>();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewRow row in _zones.Rows)
        {
            var name = Convert.ToString(row.Cells["Name"].Value)?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }
            var state = ZoneData(row);
            // The key joins parent Id and name, ignoring case, so two "Hull" rows under one parent
            // keep only the first, while the same name under different parents is allowed.
            if (!keys.Add($"{state.ParentZoneId}:{name}"))
            {
                continue;
            }
            // Group rows are forced to zero area and centroid and never mirror. For mirrored
            // leaves, Y comes from the stored state because the Y cell is read-only and shows the
            // effective value.
            zones.Add(new CoverageZone
            {
                Id = state.Id,
                ParentZoneId = state.ParentZoneId,
                IsGroup = state.IsGroup,
                RhinoLayerId = state.RhinoLayerId,
                ColorArgb = state.ColorArgb,
                IsColorEdited = state.IsColorEdited,
                IsManualCgXOverride = state.IsManualCgXOverride,
                IsManualCgYOverride = state.IsManualCgYOverride,
                IsManualCgZOverride = state.IsManualCgZOverride,
                Name = name,
                ExcludeFromMouldedSurfaceArea = Convert.ToBoolean(row.Cells["ExcludeArea"].Value),
                MirrorGeometry = !state.IsGroup && state.MirrorGeometry,
                AreaM2 = state.IsGroup ? 0 : RawZoneArea(row, state),
                IsManualAreaOverride = IsManualArea(row),
                CgXmm = state.IsGroup ? 0 : ParseDouble(row.Cells["X"].Value),
                CgYmm = state.IsGroup ? 0 : state.MirrorGeometry ? state.CgYmm : ParseDouble(row.Cells["Y"].Value),
                CgZmm = state.IsGroup ? 0 : ParseDouble(row.Cells["Z"].Value)
            });
        }
        return zones;
    }

    private static double RawZoneArea(DataGridViewRow row, CoverageZone state)
    {
        var displayed = Convert.ToString(row.Cells["Area"].Value);
        // If the area text still equals the formatted effective area, the full-precision stored
        // value is kept. For example, a stored 1.23456 shows as "1.235" and returns 1.23456
        // unchanged. An edited value is halved when mirrored, so a typed 3.0 stores 1.5.
        return displayed == state.EffectiveAreaM2.ToString("0.###")
            ? state.AreaM2
            : ParseDouble(row.Cells["Area"].Value) / (state.MirrorGeometry ? 2 : 1);
    }

    private static double ParseDouble(object? value)
    {
        // Blank or unparseable text yields 0, parsed in the current culture.
        return double.TryParse(Convert.ToString(value), out var parsed) ? parsed : 0;
    }

    private void CaptureSelectedGeometryForCurrentZone()
    {
        // Group rows cannot take geometry. With no current row, the first row becomes the target.
        if (_zones.Rows.Count == 0 || _zones.CurrentRow is not null && ZoneData(_zones.CurrentRow).IsGroup)
        {
            return;
        }

        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            MessageBox.Show(this, "No active Rhino document.", "BelvaTra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var targetRow = _zones.CurrentRow ?? _zones.Rows[0];
        var selectedZoneGeometry = GetSelectedZoneGeometry(doc);
        if (selectedZoneGeometry.Count == 0)
        {
            MessageBox.Show(this, "Select one or more surfaces, polysurfaces, or meshes in Rhino first, then click Capture Selected Zone.", "BelvaTra", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Only area and first moments are requested, which is enough for the centroid.
        using var massProperties = AreaMassProperties.Compute(selectedZoneGeometry, true, true, false, false);
        if (massProperties is null)
        {
            MessageBox.Show(this, "Unable to calculate area and centroid for the selected geometry.", "BelvaTra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Area scales by the square of the length factor. In a millimetre model, the factor is
        // 0.001, so 2,000,000 mm² becomes 2 m².
        var scale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        var areaScale = Math.Pow(scale, 2.0);
        var lengthScale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
        var centroid = massProperties.Centroid;

        var state = ZoneData(targetRow);
        state.AreaM2 = massProperties.Area * areaScale;
        // The raw Y is kept on the state while the cell shows EffectiveCgYmm, which is why
        // BuildZones reads state.CgYmm for mirrored zones.
        state.CgYmm = centroid.Y * lengthScale;
        targetRow.Cells["Area"].Value = state.EffectiveAreaM2.ToString("0.###");
        targetRow.Cells["X"].Value = (centroid.X * lengthScale).ToString("0");
        targetRow.Cells["Y"].Value = state.EffectiveCgYmm.ToString("0");
        targetRow.Cells["Z"].Value = (centroid.Z * lengthScale).ToString("0");
        // Captured geometry replaces any manual values. Clearing the overrides and the manual-area
        // flag also restyles the row through ApplyZoneManualStyle.
        ZoneData(targetRow).IsManualCgXOverride = false;
        ZoneData(targetRow).IsManualCgYOverride = false;
        ZoneData(targetRow).IsManualCgZOverride = false;
        SetZoneManualArea(targetRow, false);
    }

    private static List<GeometryBase> GetSelectedZoneGeometry(RhinoDoc doc)
    {
        // Lights and grips are excluded. Extrusions are converted to Breps so the mass-property
        // call receives surface geometry, and null results are dropped.
        return doc.Objects
            .GetSelectedObjects(includeLights: false, includeGrips: false)
            .Where(obj => obj.ObjectType == ObjectType.Surface ||
                          obj.ObjectType == ObjectType.Brep ||
                          obj.ObjectType == ObjectType.Mesh ||
                          obj.ObjectType == ObjectType.Extrusion)
            .Select(obj => obj.Geometry is Extrusion extrusion ? extrusion.ToBrep() : obj.Geometry)
            .Where(geometry => geometry is not null)
            .Cast<GeometryBase>()
            .ToList();
    }

    private void SetZoneManualArea(DataGridViewRow row, bool isManual)
    {
        row.Cells["ManualArea"].Value = isManual;
        ApplyZoneManualStyle(row);
    }

    private static bool IsManualArea(DataGridViewRow row)
    {
        // The cell may hold a bool or text; anything that does not parse as true counts as not
        // manual.
        return bool.TryParse(Convert.ToString(row.Cells["ManualArea"].Value), out var manual) && manual;
    }

    private static void ApplyZoneManualStyle(DataGridViewRow row)
    {
        var state = ZoneData(row);
        foreach (var columnName in new[] { "Area", "X", "Y", "Z", "Mirror", "ExcludeArea" })
        {
            // Group rows lock every numeric and flag column, and mirrored rows also lock Y,
            // matching the stored-Y rule in BuildZones.
            row.Cells[columnName].ReadOnly = state.IsGroup || (columnName == "Y" && state.MirrorGeometry);
        }
        // The overrides are compared with true, so an unset value does not highlight the row.
        var manual = IsManualArea(row) ||
                      state.IsManualCgXOverride == true ||
                      state.IsManualCgYOverride == true ||
                      state.IsManualCgZOverride == true;
        row.DefaultCellStyle.BackColor = manual ? Color.LemonChiffon : SystemColors.Window;
        if (state.ColorArgb.HasValue)
        {
            // The Name cell takes the zone colour, with a text colour chosen from it for contrast.
            var color = Color.FromArgb(state.ColorArgb.Value);
            row.Cells["Name"].Style.BackColor = color;
            row.Cells["Name"].Style.ForeColor = CoverageHeaderTextColour(color);
        }
    }

    private void LoadExistingPart(MouldedPart part)
    {
        foreach (var column in part.CustomColumns)
        {
            AddCustomColumn(new CustomLaminateColumn
            {
                Id = column.Id,
                Name = column.Name
            });
        }
        _showWf.Checked = part.ShowFibreWeightFraction;
        _showVf.Checked = part.ShowFibreVolumeFraction;
        _partName.Text = part.Name;
        if (_resinSystem.Items.Contains(part.ResinSystem))
        {
            _resinSystem.SelectedItem = part.ResinSystem;
        }
        foreach (var zone in CoverageZoneHierarchy.Ordered(part.Zones))
        {
            var zoneRow = _zones.Rows.Add(
                zone.Name,
                zone.EffectiveAreaM2.ToString("0.###"),
                zone.CgXmm.ToString("0"),
                zone.EffectiveCgYmm.ToString("0"),
                zone.CgZmm.ToString("0"),
                zone.IsManualAreaOverride,
                zone.MirrorGeometry,
                zone.ExcludeFromMouldedSurfaceArea);
            // A JSON round trip gives the row its own CoverageZone copy, so grid edits do not
            // change the loaded part's zones until it is saved.
            _zones.Rows[zoneRow].Tag = JsonSerializer.Deserialize<CoverageZone>(JsonSerializer.Serialize(zone));
            _zones.Rows[zoneRow].Cells["Y"].ReadOnly = zone.MirrorGeometry;
            ApplyZoneManualStyle(_zones.Rows[zoneRow]);
        }
        if (_zones.Rows.Count == 0)
        {
            AddCoverageZone("Zone 1");
        }

        // Zone columns must exist before layer rows are added so that each new row can be given
        // per-zone ply counts.
        SyncZoneCoverageColumns();
        foreach (var layer in part.Layers.OrderBy(layer => layer.Sequence))
        {
            AddLayerRow(layer);
        }

        if (_layers.Rows.Count == 0)
        {
            AddLayerRow(null);
        }
    }

    private void SyncZoneCoverageColumns()
    {
        // The rebuild is skipped until the layer grid has columns. The _syncingZoneColumns flag
        // stays set while the columns change.
        if (_layers.Columns.Count == 0) return;
        _syncingZoneColumns = true;
        // Counts are captured by row index and column name before the columns are dropped. Column
        // names come from zone Ids, so a renamed zone keeps its counts.
        var existingSelections = CaptureCoverageSelections();
        foreach (var column in ZoneColumns().ToList())
        {
            _layers.Columns.Remove(column);
        }

        foreach (var zoneName in GetZoneNames())
        {
            // The zone Id is found by matching each path against freshly built zones. Single
            // requires exactly one match.
            var zoneId = BuildZones().Single(zone => CoverageZoneHierarchy.Path(BuildZones(), zone) == zoneName).Id;
            var column = new DataGridViewTextBoxColumn
            {
                ValueType = typeof(int),
                HeaderText = ZoneHeader(zoneName.Split(" / ").Last()),
                Name = $"{ZoneColumnPrefix}{zoneId:N}",
                Tag = zoneName,
                ReadOnly = false,
                Width = 120
            };
            _layers.Columns.Add(column);
        }

        foreach (DataGridViewRow row in _layers.Rows)
        {
            foreach (var column in ZoneColumns())
            {
                // Columns for newly added zones start at zero plies.
                row.Cells[column.Name].Value = existingSelections.TryGetValue((row.Index, column.Name), out var count) ? count : 0;
            }
        }
        _syncingZoneColumns = false;
        RefreshGroupHeaders();
    }

    private Dictionary<(int Row, string Column), int> CaptureCoverageSelections()
    {
        var selections = new Dictionary<(int Row, string Column), int>();
        foreach (DataGridViewRow row in _layers.Rows)
        {
            foreach (var column in ZoneColumns())
            {
                // Columns with no path in Tag are left out of the captured counts.
                if (string.IsNullOrWhiteSpace(Convert.ToString(column.Tag))) continue;
                selections[(row.Index, column.Name)] = CoverageCount(row.Cells[column.Name].Value);
            }
        }
        return selections;
    }

    private void ApplyLayerCoverage(DataGridViewRow row, LaminateLayer? existingLayer)
    {
        foreach (var column in ZoneColumns())
        {
            var defaultCount = 0;
            if (existingLayer is not null && _existingPart is not null)
            {
                // Counts come from the existing part by matching the column name to a zone Id. New
                // layers and zones unknown to that part start at zero.
                var zone = _existingPart.Zones.FirstOrDefault(zone => $"{ZoneColumnPrefix}{zone.Id:N}" == column.Name);
                defaultCount = zone is null ? 0 : existingLayer.PlyCountFor(zone.Id);
            }
            row.Cells[column.Name].Value = defaultCount;
        }
    }

    private static string ZoneHeader(string zoneName)
    {
        return zoneName;
    }

    private IEnumerable<DataGridViewColumn> ZoneColumns()
    {
        return _layers.Columns.Cast<DataGridViewColumn>().Where(column => column.Name.StartsWith(ZoneColumnPrefix, StringComparison.Ordinal));
    }

    private string? MaterialTypeFor(string? materialName)
    {
        if (string.IsNullOrWhiteSpace(materialName))
        {
            return null;
        }

        // The material is matched by name ignoring case. A missing material or a blank type gives
        // null rather than a normalised value.
        var type = _materials.FirstOrDefault(material => material.Name.Equals(materialName, StringComparison.OrdinalIgnoreCase))?.Type;
        return string.IsNullOrWhiteSpace(type) ? null : MaterialTypeCatalog.Normalize(type);
    }

    private string LayerTypeFor(LaminateLayer? existingLayer)
    {
        if (existingLayer is null) return "Fibre - Eglass";
        var normalized = MaterialTypeCatalog.Normalize(existingLayer.Order);
        // The stored Order is used when it normalises to a catalog type and is not one of the
        // position labels. Otherwise the material's type is used, then the default. For example,
        // an Order of "INNER" falls through to the material type.
        return MaterialTypeCatalog.Values.Contains(normalized, StringComparer.OrdinalIgnoreCase) && !IsLegacyOrderLabel(existingLayer.Order)
            ? normalized
            : MaterialTypeFor(existingLayer.MaterialName) ?? "Fibre - Eglass";
    }

    private static bool IsLegacyOrderLabel(string? value)
    {
        // Only these three labels, compared ignoring case, count as legacy order labels.
        return value is not null && (value.Equals("MOULD", StringComparison.OrdinalIgnoreCase) ||
                                     value.Equals("INNER", StringComparison.OrdinalIgnoreCase) ||
                                     value.Equals("OUTER", StringComparison.OrdinalIgnoreCase));
    }

    private void BuildStackSummaryGrid()
    {
        // The summary grid is fixed and read-only, without scrollbars, with header and row heights
        // shared with the other grids. Its single "Metric" column is as wide as the layer design
        // area.
        _stackSummary.Dock = DockStyle.None;
        _stackSummary.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _stackSummary.AllowUserToAddRows = false;
        _stackSummary.AllowUserToDeleteRows = false;
        _stackSummary.ReadOnly = true;
        _stackSummary.RowHeadersVisible = false;
        _stackSummary.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _stackSummary.ScrollBars = ScrollBars.None;
        _stackSummary.BackgroundColor = SystemColors.Window;
        _stackSummary.BorderStyle = BorderStyle.FixedSingle;
        _stackSummary.ColumnHeadersHeight = GridHeaderHeight;
        _stackSummary.RowTemplate.Height = GridRowHeight;
        _stackSummary.EnableHeadersVisualStyles = false;
        _stackSummary.ColumnHeadersDefaultCellStyle.BackColor = Color.Gainsboro;
        _stackSummary.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
        _stackSummary.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Stack",
            Name = "Metric",
            Width = LayerDesignWidth()
        });
    }
}
