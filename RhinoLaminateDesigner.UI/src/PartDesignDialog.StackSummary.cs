/*
 * Computes and lays out the summary grids that sit under the laminate layer grid and the zones
 * grid. RefreshStackSummary first refreshes the zone totals, then rebuilds the stack summary with
 * one column per zone, summing the weight, thickness and fibre weight of the layers that cover
 * each zone. RefreshZoneTotals builds a one-part model from the grids and runs it through
 * CalculationService to get part mass, mass per area and centre of gravity; PositionZoneTotals
 * then sizes and places the totals and metrics grids beneath the zones grid. ResizeLaminateGrids
 * keeps each zone column of the layer grid and the matching stack summary column the same width,
 * so the two grids line up.
 */
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;

namespace RhinoLaminateDesigner.UI;

public sealed partial class PartDesignDialog : Form
{
    private void RefreshStackSummary()
    {
        RefreshZoneTotals();
        RefreshGroupHeaders();
        // The summary is rebuilt only when it already has columns; an empty grid stays empty, and
        // the resizing at the end is skipped as well.
        if (_stackSummary.Columns.Count == 0) return;
        _stackSummary.Columns.Clear();
        _stackSummary.Rows.Clear();
        _stackSummary.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Stack", Name = "Metric", Width = LayerDesignWidth() });
        foreach (var zoneName in GetZoneNames())
        {
            // The header shows only the last segment of the zone path, so "Hull / Bottom" becomes
            // "Bottom". The name uses the current column count, so the first zone column is
            // Summary_1.
            _stackSummary.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = zoneName.Split(" / ", StringSplitOptions.None).Last(),
                Name = $"Summary_{_stackSummary.Columns.Count}",
                Width = LayerZoneWidth(zoneName)
            });
        }
        var weightRow = _stackSummary.Rows.Add();
        var thicknessRow = _stackSummary.Rows.Add();
        var fibreRow = _stackSummary.Rows.Add();
        _stackSummary.Rows[weightRow].Cells[0].Value = "Weight kg/m2";
        _stackSummary.Rows[thicknessRow].Cells[0].Value = "Thickness mm";
        _stackSummary.Rows[fibreRow].Cells[0].Value = "Fibre gsm";
        // Materials are looked up by name without regard to case; blank names are dropped, and
        // when a name appears more than once the first entry wins.
        var materialCatalog = _materials
            .Where(material => !string.IsNullOrWhiteSpace(material.Name))
            .GroupBy(material => material.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var zoneNames = GetZoneNames();
        for (var zoneIndex = 0; zoneIndex < zoneNames.Count; zoneIndex++)
        {
            var zoneName = zoneNames[zoneIndex];
            var weight = 0.0;
            var thickness = 0.0;
            var fibreGsm = 0.0;
            foreach (DataGridViewRow row in _layers.Rows)
            {
                // The layer-grid column is matched to the zone by its Tag. A zone with no matching
                // column adds nothing to any of its totals.
                var column = ZoneColumns().FirstOrDefault(value => string.Equals(Convert.ToString(value.Tag), zoneName, StringComparison.OrdinalIgnoreCase));
                if (column is null || CoverageCount(row.Cells[column.Name].Value) == 0) continue;
                var materialName = Convert.ToString(row.Cells["Material"].Value);
                // Rows with no material, or with a material not found in the catalog, are skipped.
                if (string.IsNullOrWhiteSpace(materialName) || !materialCatalog.TryGetValue(materialName, out var material)) continue;
                var count = CoverageCount(row.Cells[column.Name].Value);
                var layup = StorageLayup(Convert.ToString(row.Cells["Layup"].Value));
                // Overlap raises only the weight. For example, 2 plies with 10% overlap give 2 ×
                // 1.1 × the wetted mass per m²; thickness has no overlap factor.
                weight += count * (1.0 + ReadOverlap(row) / 100.0) * material.WettedMassKgPerM2(layup);
                thickness += count * material.ThicknessMm(layup);
                // Fibre weight counts only fibre-family materials that have a dry weight set; any
                // other material adds to weight and thickness only.
                if (MaterialTypeCatalog.IsFibreFamily(material.Type) && material.DryWeightGsm is { } dryWeightGsm)
                {
                    fibreGsm += count * dryWeightGsm;
                }
            }
            // Column 0 holds the metric labels, so zone n is written to column n + 1. This relies
            // on GetZoneNames returning the zones in the same order used when the columns were
            // added.
            var summaryColumn = zoneIndex + 1;
            _stackSummary.Rows[weightRow].Cells[summaryColumn].Value = $"{weight:0.###} kg/m2";
            _stackSummary.Rows[thicknessRow].Cells[summaryColumn].Value = $"{thickness:0.###} mm";
            _stackSummary.Rows[fibreRow].Cells[summaryColumn].Value = $"{fibreGsm:0} (g/m2)";
        }
        StyleStackSummaryGrid();
        ResizeLaminateGrids();
    }

    private void PositionZoneTotals()
    {
        // The totals grid must mirror the zones grid column for column and have its row; otherwise
        // nothing is laid out.
        if (_zoneTotals.Columns.Count != _zones.Columns.Count || _zoneTotals.Rows.Count == 0) return;
        var headerFont = _zones.ColumnHeadersDefaultCellStyle.Font ?? _zones.Font;
        foreach (var header in new[] { "Mirror", "ExcludeArea" })
        {
            var column = _zones.Columns[header];
            // Each of these headers may span several lines, so the width is the widest line plus
            // 22 pixels of padding.
            column.Width = column.HeaderText.Split('\n').Max(line => TextRenderer.MeasureText(line, headerFont).Width) + 22;
        }
        // Header height is at least 64 pixels, or enough for three lines of text plus 18.
        _zones.ColumnHeadersHeight = Math.Max(64, headerFont.Height * 3 + 18);
        foreach (DataGridViewColumn column in _zones.Columns)
            _zoneTotals.Columns[column.Name].Width = column.Width;
        var totalWidth = _zones.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Sum(c => c.Width) + 2;
        // The 2 extra pixels leave room for the border, so both grids end up exactly as wide as
        // their visible columns.
        _zoneTotals.Width = _zones.Width = totalWidth;
        _zones.Height = _zones.ColumnHeadersHeight + _zones.Rows.Cast<DataGridViewRow>().Sum(r => r.Height) + 2;
        _zoneTotals.Height = _zones.RowTemplate.Height + 2;
        _zoneTotals.Rows[0].Height = _zones.RowTemplate.Height;
        _zoneTotals.Location = new Point(_zones.Left, _zones.Bottom);
        // The metrics grid sits one row height below the totals row.
        _partMetrics.Location = new Point(_zones.Left, _zoneTotals.Bottom + _zones.RowTemplate.Height);
        _partMetrics.Columns[0].Width = _zones.Columns["Name"].Width + _zones.Columns["Area"].Width;
        // The value column is at least as wide as the X column, and widens to the longest value
        // text plus 24 pixels.
        _partMetrics.Columns[1].Width = Math.Max(_zones.Columns["X"].Width, _partMetrics.Rows.Cast<DataGridViewRow>().Max(row =>
            TextRenderer.MeasureText(Convert.ToString(row.Cells[1].Value), _partMetrics.Font).Width) + 24);
        _partMetrics.Width = _partMetrics.Columns.Cast<DataGridViewColumn>().Sum(column => column.Width) + 2;
        _partMetrics.Height = _zones.RowTemplate.Height * 2 + 2;
        foreach (DataGridViewRow row in _partMetrics.Rows) row.Height = _zones.RowTemplate.Height;
    }

    private void RefreshZoneTotals()
    {
        // Totals are skipped while zones are being reordered, and until the totals row and the
        // layer columns exist.
        if (_reorderingZones || _zoneTotals.Rows.Count == 0 || _layers.Columns.Count == 0) return;
        var zones = BuildZones();
        // Zones are keyed by their hierarchical path so BuildLayer can resolve coverage by path.
        // Each path must be unique, because ToDictionary throws on a duplicate key.
        var byName = zones.ToDictionary(z => CoverageZoneHierarchy.Path(zones, z), StringComparer.OrdinalIgnoreCase);
        // Layer numbers start at 1 from the row position; rows that BuildLayer returns as null are
        // left out.
        var layers = _layers.Rows.Cast<DataGridViewRow>().Select((row, i) => BuildLayer(row, i + 1, byName)).Where(l => l != null).Cast<LaminateLayer>().ToList();
        var part = new MouldedPart { Zones = zones, Layers = layers };
        var totals = new CalculationService().BuildTotals(new CalculationService().BuildWeightSummary(new() { Parts = { part } }, _materials));
        var area = zones.Where(z => !z.IsGroup && !z.ExcludeFromMouldedSurfaceArea).Sum(z => z.EffectiveAreaM2);
        // Manual additions on an existing part add to the displayed mass but not to the centre of
        // gravity.
        var mass = totals.Item1 + (_existingPart?.ManualAdditions.Sum(addition => addition.MassKg) ?? 0.0);
        _partMetrics.Rows[0].Cells[1].Value = $"{mass:0.0} kg";
        // With no counted area a dash is shown instead of dividing by zero. For example, 12 kg
        // over 4 m² shows "3.0 kg/m²".
        _partMetrics.Rows[1].Cells[1].Value = area > 0 ? $"{mass / area:0.0} kg/m²" : "—";

        var row = _zoneTotals.Rows[0];
        row.Cells["Area"].Value = zones.Where(z => !z.IsGroup && !z.ExcludeFromMouldedSurfaceArea).Sum(z => z.EffectiveAreaM2).ToString("0.###");
        // The centre of gravity is shown only when the laminate mass is positive; with no mass a
        // dash is displayed.
        row.Cells["X"].Value = totals.Item1 > 0 ? totals.Item2.ToString("0") : "-";
        row.Cells["Y"].Value = totals.Item1 > 0 ? totals.Item3.ToString("0") : "-";
        row.Cells["Z"].Value = totals.Item1 > 0 ? totals.Item4.ToString("0") : "-";
        foreach (var column in new[] { "X", "Y", "Z" })
        {
            row.Cells[column].ToolTipText = "Combined centre of gravity weighted by installed laminate mass, including mirrored zones.";
        }
        // Positioning comes after the values are written, because the metrics column width depends
        // on the text it holds.
        PositionZoneTotals();
    }

    private void StyleStackSummaryGrid()
    {
        foreach (DataGridViewRow row in _stackSummary.Rows)
        {
            foreach (DataGridViewCell cell in row.Cells)
            {
                // The label column keeps normal colours. Zone cells use the same grey when
                // selected and unselected, so selecting them shows no highlight.
                cell.Style.BackColor = cell.ColumnIndex == 0 ? SystemColors.Window : Color.Gainsboro;
                cell.Style.SelectionBackColor = cell.ColumnIndex == 0 ? SystemColors.Highlight : Color.Gainsboro;
                cell.Style.ForeColor = SystemColors.ControlText;
            }
        }
    }

    private void ResizeLaminateGrids()
    {
        // The flag stops nested calls from sizing again while sizing is in progress, and the
        // finally block clears it even if sizing throws.
        if (_sizingLaminateGrids || _syncingZoneColumns) return;
        _sizingLaminateGrids = true;
        try
        {
            foreach (DataGridViewColumn column in _layers.Columns)
            {
                if (!column.Name.StartsWith(ZoneColumnPrefix, StringComparison.Ordinal))
                    column.Width = GridContentSizing.PreferredWidth(column);
            }
            var zoneColumns = ZoneColumns().ToList();
            for (var index = 0; index < zoneColumns.Count; index++)
            {
                var zoneColumn = zoneColumns[index];
                zoneColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                var width = GridContentSizing.PreferredWidth(zoneColumn);
                foreach (DataGridViewRow row in _layers.Rows)
                {
                    // A covered cell needs room for text such as "3x " followed by the material
                    // name, plus 52 pixels of padding.
                    if (CoverageCount(row.Cells[zoneColumn.Index].Value) > 0)
                        width = Math.Max(width, TextRenderer.MeasureText(StackLayerText(row, CoverageCount(row.Cells[zoneColumn.Index].Value)), row.Cells[zoneColumn.Index].InheritedStyle.Font).Width + 52);
                }
                foreach (var grid in new[] { _stackSummary })
                {
                    // Summary column index + 1 belongs to this zone, so the wider of the two
                    // widths is applied to both columns to keep them aligned.
                    if (index + 1 < grid.Columns.Count)
                        width = Math.Max(width, GridContentSizing.PreferredWidth(grid.Columns[index + 1]));
                }
                zoneColumn.Width = width;
                foreach (var grid in new[] { _stackSummary })
                {
                    if (index + 1 < grid.Columns.Count)
                        grid.Columns[index + 1].Width = width;
                }
            }
            foreach (var grid in new[] { _stackSummary })
            {
                // The label column spans all non-zone layer columns, so the zone columns in both
                // grids start at the same horizontal position.
                if (grid.Columns.Count > 0) grid.Columns[0].Width = LayerDesignWidth();
            }
            foreach (var grid in new[] { _layers, _stackSummary })
            {
                grid.AutoResizeColumnHeadersHeight();
                GridContentSizing.FixRows(grid);
                ResizeGridToContent(grid);
            }
            if (_layers.Parent is TableLayoutPanel layout)
            {
                // The layout's minimum width follows the wider grid, and the scroll panel picks up
                // that width so it can scroll horizontally.
                layout.MinimumSize = new Size(Math.Max(_layers.Width, _stackSummary.Width) + _layers.Margin.Horizontal, 0);
                if (layout.Parent is Panel layoutPanel)
                    layoutPanel.AutoScrollMinSize = new Size(layout.MinimumSize.Width, 0);
            }
        }
        finally
        {
            _sizingLaminateGrids = false;
        }
    }

    private static void ResizeGridToContent(DataGridView grid)
    {
        var columns = grid.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible).ToList();
        if (columns.Count == 0) return;
        var rowHeight = grid.Rows.Cast<DataGridViewRow>().Where(row => row.Visible).Sum(row => row.Height);
        // Hidden columns and rows are ignored; the extra 4 pixels leave room for the border.
        grid.Width = columns.Sum(column => column.Width) + 4;
        grid.Height = grid.ColumnHeadersHeight + rowHeight + 4;
    }

    private static string StackLayerText(DataGridViewRow row, int plies)
    {
        var material = Convert.ToString(row.Cells["Material"].Value)?.Trim();
        // For example, 3 plies of a material named "Glass" give "3x Glass"; a blank material gives
        // "-".
        if (!string.IsNullOrWhiteSpace(material)) return $"{plies}x {material}";
        return "-";
    }

    /// <summary>
    /// Falls back to 160 pixels when the layer grid has no columns yet.
    /// </summary>
    private int LayerDesignWidth() => _layers.Columns.Count == 0
        ? 160
        : _layers.Columns.Cast<DataGridViewColumn>()
            .Where(column => !column.Name.StartsWith(ZoneColumnPrefix, StringComparison.Ordinal))
            .Sum(column => column.Width);

    /// <summary>
    /// Falls back to 120 pixels when no zone column carries this zone name as its Tag.
    /// </summary>
    private int LayerZoneWidth(string zoneName) => ZoneColumns()
        .Where(column => string.Equals(Convert.ToString(column.Tag), zoneName, StringComparison.OrdinalIgnoreCase))
        .Select(column => column.Width)
        .FirstOrDefault(120);
}
