/*
 * Builds and runs the laminate layer grid. Each row is one layer, with fixed columns for type,
 * layup, material, angle, overlap and notes, plus zone columns whose cells hold a per-zone ply
 * count. Handlers validate typed values and commit combo choices at once. A type change refills
 * the row's material list, a material change applies its default angle, and each change refreshes
 * the stack summary. Coverage cells are custom-painted and toggled by click or Space; only a click
 * inside the count box opens the editor. Moving and duplicating layers go through
 * CaptureLayerState and RestoreLayerState, with sync flags holding back the change handlers while
 * rows are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.UI
{

    public sealed partial class PartDesignDialog : Form
    {
        /// <summary>
        /// Adds the columns and attaches every handler, so it is meant to run once per grid. Column
        /// Names, not headers, are the keys the rest of the code uses.
        /// </summary>
        private void BuildLayerGrid()
        {
            _layers.Dock = DockStyle.None;
            _layers.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _layers.AllowUserToAddRows = false;
            _layers.AllowUserToDeleteRows = true;
            _layers.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _layers.BackgroundColor = SystemColors.Window;
            _layers.RowHeadersVisible = false;
            _layers.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _layers.ScrollBars = ScrollBars.None;
            _layers.BorderStyle = BorderStyle.FixedSingle;
            _layers.ColumnHeadersHeight = GridHeaderHeight;
            _layers.RowTemplate.Height = GridRowHeight;

            // Read-only; RestoreLayerState and RenumberLayers write the row's 1-based position
            // here.
            _layers.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Layer",
                Name = "Sequence",
                ReadOnly = true,
                Width = 54
            });
            // The column named "Order" holds the material type, and the one named "Direction"
            // below holds the ply angle.
            _layers.Columns.Add(ComboColumn("Type", "Order", MaterialTypeCatalog.Values, 130));
            _layers.Columns.Add(ComboColumn("Layup Type", "Layup", LayupTypeOptions, 120));
            // Created with no items: RefreshMaterialCell fills each row's cell with the materials
            // for that row's type.
            _layers.Columns.Add(new DataGridViewComboBoxColumn
            {
                HeaderText = "Ply Material",
                Name = "Material",
                Width = 170,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox
            });
            // "User defined..." is appended as the last angle choice; picking it makes
            // CellValueChanged call EditCustomAngle.
            _layers.Columns.Add(ComboColumn("Angle", "Direction",
                DirectionOptions.Concat(new[] { "User defined..." }).ToArray(), 126));
            _layers.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Overlap %",
                Name = "Overlap",
                Width = 95
            });
            _layers.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Location Notes",
                Name = "Notes",
                Width = 150
            });
            // Overlap must parse to a finite, non-negative number: "12.5" passes, while "-1",
            // "NaN" or "abc" cancel validation, so the cell stays in edit and shows the error
            // text.
            _layers.CellValidating += (_, args) =>
            {
                if (_layers.Columns[args.ColumnIndex].Name != "Overlap") return;
                var valid = double.TryParse(
                    Convert.ToString(args.FormattedValue),
                    out var overlap) && double.IsFinite(overlap) && overlap >= 0;
                args.Cancel = !valid;
                _layers.Rows[args.RowIndex].Cells[args.ColumnIndex].ErrorText =
                    valid ? "" : "Enter a non-negative overlap percentage.";
            };

            GridContentSizing.SizeDropDowns(_layers);

            _layers.FontChanged += (_, _) => ResizeLaminateGrids();
            _layers.CellPainting += PaintCoverageMaterial;
            // Coverage cells need a whole count of zero or more: "2" passes, while "1.5" or "-1"
            // are refused. The two CellValidating handlers check different columns, so at most one
            // acts on a given cell.
            _layers.CellValidating += (_, args) =>
            {
                if (!IsCoverageCell(args.RowIndex, args.ColumnIndex)) return;
                args.Cancel = !int.TryParse(Convert.ToString(args.FormattedValue), out var count) || count < 0;
                _layers.Rows[args.RowIndex].Cells[args.ColumnIndex].ErrorText =
                    args.Cancel ? "Enter a non-negative whole ply count (0 removes coverage)." : "";
            };
            // Coverage cells refuse edit mode, whether from typing or F2, unless ClickCoverageCell
            // has set _editingCoverageCount around its BeginEdit call. For the angle column, the
            // value before the edit is kept in the cell's Tag.
            _layers.CellBeginEdit += (_, args) =>
            {
                if (IsCoverageCell(args.RowIndex, args.ColumnIndex) && !_editingCoverageCount)
                    args.Cancel = true;
                if (args.RowIndex >= 0 && _layers.Columns[args.ColumnIndex].Name == "Direction")
                    _layers.Rows[args.RowIndex].Cells[args.ColumnIndex].Tag =
                        _layers.Rows[args.RowIndex].Cells[args.ColumnIndex].Value;
            };
            // Positioning is posted with BeginInvoke so it runs after this event has returned and
            // the editor is already shown.
            _layers.EditingControlShowing += (_, _) =>
            {
                if (_layers.CurrentCell is not null && IsCoverageCell(
                        _layers.CurrentCell.RowIndex, _layers.CurrentCell.ColumnIndex))
                    BeginInvoke(new Action(PositionCoverageEditor));
            };
            // For cell mouse events X and Y are relative to the cell, which is what
            // ClickCoverageCell's hit test expects.
            _layers.CellMouseClick += (_, args) =>
            {
                if (args.Button == MouseButtons.Left)
                    ClickCoverageCell(args.RowIndex, args.ColumnIndex, args.X, args.Y);
            };
            // A bare Space on a coverage cell toggles it between 0 and 1. Marking the key handled
            // and suppressed stops the grid from also acting on it.
            _layers.KeyDown += (_, args) =>
            {
                if (args.KeyCode != Keys.Space || args.Modifiers != Keys.None) return;
                if (_layers.CurrentCell is { } cell && IsCoverageCell(cell.RowIndex, cell.ColumnIndex))
                {
                    ToggleCoverage(cell.RowIndex, cell.ColumnIndex);
                    args.Handled = true;
                    args.SuppressKeyPress = true;
                }
            };
            _layers.CellToolTipTextNeeded += (_, args) =>
            {
                if (!IsCoverageCell(args.RowIndex, args.ColumnIndex)) return;
                var row = _layers.Rows[args.RowIndex];
                args.ToolTipText = CoverageCount(row.Cells[args.ColumnIndex].Value) > 0
                    ? CoverageMaterialText(row) + " — Click to remove from this coverage zone."
                    : "Click to include this layer in this coverage zone.";
            };
            // Commits every cell except coverage cells as soon as it turns dirty, so a combo pick
            // raises CellValueChanged at once. Coverage counts are left to commit through normal
            // validation.
            _layers.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (_layers.IsCurrentCellDirty && _layers.CurrentCell is not null
                    && !IsCoverageCell(_layers.CurrentCell.RowIndex, _layers.CurrentCell.ColumnIndex))
                    _layers.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Returns early while rows are being rebuilt (_syncingZoneColumns in
            // MoveSelectedLayer, _syncingLayerCells in RestoreLayerState) and for header indices.
            // Otherwise: a type change refills the material list, a material change applies its
            // default angle, and choosing "User defined..." opens the custom-angle editor.
            _layers.CellValueChanged += (_, args) =>
            {
                if (_syncingZoneColumns || _syncingLayerCells || args.RowIndex < 0 || args.ColumnIndex < 0) return;
                if (_layers.Columns[args.ColumnIndex].Name == "Order")
                    RefreshMaterialCell(_layers.Rows[args.RowIndex]);
                if (_layers.Columns[args.ColumnIndex].Name == "Material")
                    ApplyDefaultAngleFromMaterial(_layers.Rows[args.RowIndex]);
                if (_layers.Columns[args.ColumnIndex].Name == "Direction"
                    && Convert.ToString(_layers.Rows[args.RowIndex].Cells["Direction"].Value) == "User defined...")
                    EditCustomAngle(_layers.Rows[args.RowIndex]);
                _layers.InvalidateRow(args.RowIndex);
                RefreshStackSummary();
            };
            // Removing rows, by the user or in code, renumbers the remaining layers and refreshes
            // the summary.
            _layers.RowsRemoved += (_, _) => { RenumberLayers(); RefreshStackSummary(); };
            // Width changes made while the grids are being sized or zone columns synced do not
            // refresh the summary.
            _layers.ColumnWidthChanged += (_, args) =>
            {
                if (!_sizingLaminateGrids && !_syncingZoneColumns) RefreshStackSummary();
            };
            // Swallows grid data errors, such as a combo value missing from its item list, instead
            // of throwing.
            _layers.DataError += (_, args) => { args.ThrowException = false; };
        }

        /// <summary>
        /// A coverage cell is one in a column whose name starts with ZoneColumnPrefix; negative
        /// header indices never qualify.
        /// </summary>
        private bool IsCoverageCell(int rowIndex, int columnIndex)
        {
            return rowIndex >= 0 && columnIndex >= 0
                && _layers.Columns[columnIndex].Name.StartsWith(ZoneColumnPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the count box: 4 px in from the left, 36 px wide, vertically centred, with a
        /// height of the smaller of cell height minus 6 and font height plus 6. Example: a 30 px
        /// cell with a 15 px font gives a height of min(24, 21) = 21 and a top at Y + 4. Painting,
        /// click hit-testing and editor placement all share this box.
        /// </summary>
        private static Rectangle CoverageCountBounds(Rectangle cellBounds, Font font)
        {
            var height = Math.Min(cellBounds.Height - 6, font.Height + 6);
            return new(cellBounds.X + 4, cellBounds.Y + (cellBounds.Height - height) / 2,
                36, height);
        }

        /// <summary>
        /// Any pending edit must first end; if it fails validation, EndEdit returns false and the
        /// click is ignored. An empty cell becomes 1. On a covered cell, a click outside the count
        /// box clears it to 0, and a click inside opens the count editor.
        /// </summary>
        private void ClickCoverageCell(int rowIndex, int columnIndex, int x, int y)
        {
            if (!IsCoverageCell(rowIndex, columnIndex) || !_layers.EndEdit()) return;
            var cell = _layers.Rows[rowIndex].Cells[columnIndex];
            if (cell.ReadOnly) return;
            _layers.CurrentCell = cell;

            var count = CoverageCount(cell.Value);
            if (count == 0)
            {
                cell.Value = 1;
                return;
            }

            // The box is computed at origin 0,0 because x and y are relative to the cell.
            var countBounds = CoverageCountBounds(new(0, 0, cell.Size.Width, cell.Size.Height), cell.InheritedStyle!.Font!);
            if (!countBounds.Contains(x, y))
            {
                cell.Value = 0;
                return;
            }

            // The flag is set only for this BeginEdit call, which lets CellBeginEdit allow the
            // edit. The finally block clears the flag even if BeginEdit throws.
            _editingCoverageCount = true;
            try { _layers.BeginEdit(true); }
            finally { _editingCoverageCount = false; }
        }

        /// <summary>
        /// This runs later through BeginInvoke, so it checks again that the grid still exists and
        /// the same kind of cell is still being edited. It shrinks the editing panel to the count
        /// box and fills that panel with the text box, placed at 0,0 because the editor's bounds
        /// are relative to the panel.
        /// </summary>
        private void PositionCoverageEditor()
        {
            if (_layers.IsDisposed || !_layers.IsCurrentCellInEditMode
                || _layers.CurrentCell is not { } cell || !IsCoverageCell(cell.RowIndex, cell.ColumnIndex)
                || _layers.EditingControl is not TextBox editor) return;

            var cellBounds = _layers.GetCellDisplayRectangle(cell.ColumnIndex, cell.RowIndex, false);
            var countBounds = CoverageCountBounds(cellBounds, cell.InheritedStyle!.Font!);

            _layers.EditingPanel!.Bounds = countBounds;
            editor.AutoSize = false;
            editor.TextAlign = HorizontalAlignment.Center;
            editor.Bounds = new(0, 0, countBounds.Width, countBounds.Height);
        }

        /// <summary>
        /// Any positive count goes straight to 0 (3 becomes 0, not 2), and 0 becomes 1. Read-only
        /// cells are left unchanged.
        /// </summary>
        private void ToggleCoverage(int rowIndex, int columnIndex)
        {
            if (!IsCoverageCell(rowIndex, columnIndex)) return;
            var cell = _layers.Rows[rowIndex].Cells[columnIndex];
            if (!cell.ReadOnly)
                cell.Value = CoverageCount(cell.Value) > 0 ? 0 : 1;
        }

        /// <summary>
        /// Falls back to "Select material" when the row's material is blank.
        /// </summary>
        private static string CoverageMaterialText(DataGridViewRow row)
        {
            var selected = Convert.ToString(row.Cells["Material"].Value)?.Trim();
            return string.IsNullOrWhiteSpace(selected) ? "Select material" : selected;
        }

        /// <summary>
        /// Turns a cell value into a count: "3" gives 3, "-2" is clamped to 0, and "1.5", text or
        /// null give 0.
        /// </summary>
        private static int CoverageCount(object? value)
        {
            return int.TryParse(Convert.ToString(value), out var count) ? Math.Max(0, count) : 0;
        }

        /// <summary>
        /// Paints the cell's background, border and selection through args.Paint, leaving out the
        /// default text and error icon. It then draws its own content and marks the event handled
        /// so the grid does not paint over it. A zero count leaves the cell blank.
        /// </summary>
        private void PaintCoverageMaterial(object? sender, DataGridViewCellPaintingEventArgs args)
        {
            if (!IsCoverageCell(args.RowIndex, args.ColumnIndex)) return;
            args.Paint(args.ClipBounds,
                args.PaintParts & ~(DataGridViewPaintParts.ContentForeground | DataGridViewPaintParts.ErrorIcon));

            var count = CoverageCount(args.Value);
            var contentBounds = Rectangle.Inflate(args.CellBounds, -4, -2);
            var color = (args.State & DataGridViewElementStates.Selected) != 0
                ? args.CellStyle.SelectionForeColor
                : args.CellStyle.ForeColor;

            if (count > 0)
            {
                var countBounds = CoverageCountBounds(args.CellBounds, args.CellStyle.Font);
                args.Graphics.DrawRectangle(Pens.Gray, countBounds);
                TextRenderer.DrawText(args.Graphics, count.ToString(), args.CellStyle.Font, countBounds, color,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // contentBounds already starts 4 px in, so its text now begins 46 px into the
                // cell, 6 px past the count box's right edge at 40.
                contentBounds.X += 42;
                contentBounds.Width -= 42;
                TextRenderer.DrawText(args.Graphics, "x " + CoverageMaterialText(_layers.Rows[args.RowIndex]),
                    args.CellStyle.Font, contentBounds, color,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
            args.Handled = true;
        }

        /// <summary>
        /// Copies the values into the column's shared item list; ComboBox display style always
        /// shows the drop-down button.
        /// </summary>
        private static DataGridViewComboBoxColumn ComboColumn(
            string header, string name, IEnumerable<string> values, int width)
        {
            var column = new DataGridViewComboBoxColumn
            {
                HeaderText = header,
                Name = name,
                Width = width,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox
            };
            column.Items.AddRange(values.Cast<object>().ToArray());
            return column;
        }

        /// <summary>
        /// Normalises the type and writes it back before filtering materials by it.
        /// RestoreLayerState passes applyDefaultAngle false so the angle it restores is not
        /// replaced by the material's default.
        /// </summary>
        private void RefreshMaterialCell(DataGridViewRow row, bool applyDefaultAngle = true)
        {
            var selectedType = MaterialTypeCatalog.Normalize(
                Convert.ToString(row.Cells["Order"].Value));
            row.Cells["Order"].Value = selectedType;
            var current = Convert.ToString(row.Cells["Material"].Value);
            // Each row's combo cell gets its own choices, because they depend on that row's type;
            // the column itself has no items. The cell is refilled, not replaced: Mono inserts a
            // cell assigned to Cells[name] instead of replacing it, which shifts the row's cells.
            var combo = (DataGridViewComboBoxCell)row.Cells["Material"];
            combo.Items.Clear(); combo.Value = null;
            // Materials are filtered by the row's type, de-duplicated ignoring case, and sorted by
            // name with the default string comparer.
            var layerMaterials = _materials
                .Where(material => MaterialTypeCatalog.MatchesLayerType(material, selectedType))
                .Select(material => material.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name)
                .Cast<object>()
                .ToArray();
            combo.Items.AddRange(layerMaterials);
            // With no matching materials the cell stays empty, and BuildLayer then skips the row.
            // Otherwise the current material, matched ignoring case as the list is, takes its
            // catalogue spelling, and an unmatched one is replaced by the first alphabetical one.
            if (layerMaterials.Length > 0)
                combo.Value = !string.IsNullOrWhiteSpace(current) &&
                    layerMaterials.Cast<string>().FirstOrDefault(name => name.Equals(current, StringComparison.OrdinalIgnoreCase)) is { } match
                    ? match
                    : layerMaterials[0];
            if (applyDefaultAngle) ApplyDefaultAngleFromMaterial(row);
        }

        /// <summary>
        /// A blank material leaves the angle alone. A name not found in _materials passes a null
        /// angle to SetAngle.
        /// </summary>
        private void ApplyDefaultAngleFromMaterial(DataGridViewRow row)
        {
            var materialName = Convert.ToString(row.Cells["Material"].Value);
            if (string.IsNullOrWhiteSpace(materialName)) return;
            var material = _materials.FirstOrDefault(material =>
                material.Name.Equals(materialName, StringComparison.OrdinalIgnoreCase));
            SetAngle(row, material?.DefaultAngle);
        }

        /// <summary>
        /// Uses the same test as overlap validation, but reads any failing value, such as "abc" or
        /// "-5", as 0.
        /// </summary>
        private static double ReadOverlap(DataGridViewRow row)
        {
            return double.TryParse(Convert.ToString(row.Cells["Overlap"].Value), out var overlap)
                && double.IsFinite(overlap) && overlap >= 0
                ? overlap
                : 0;
        }

        /// <summary>
        /// Returns null for a row with no material, so such rows drop out of the laminate. Zone ply
        /// counts keep only zone columns with a positive count whose Tag names a zone in
        /// zoneByName, keyed by that zone's Id. Example: a column tagged with a zone's name and
        /// holding 2 gives that zone's Id mapped to 2. PlyCount is fixed at 1.
        /// </summary>
        private LaminateLayer? BuildLayer(DataGridViewRow row, int sequence,
            IReadOnlyDictionary<string, CoverageZone> zoneByName)
        {
            var materialName = Convert.ToString(row.Cells["Material"].Value)?.Trim();
            if (string.IsNullOrWhiteSpace(materialName)) return null;
            var coverageIds = ResolveCoverageIds(row, zoneByName);
            var zonePlyCounts = ZoneColumns()
                .Where(column => CoverageCount(row.Cells[column.Name].Value) > 0
                    && zoneByName.ContainsKey((string)column.Tag!))
                .ToDictionary(
                    column => zoneByName[(string)column.Tag!].Id,
                    column => CoverageCount(row.Cells[column.Name].Value));
            return new()
            {
                Sequence = sequence,
                Order = MaterialTypeCatalog.Normalize(Convert.ToString(row.Cells["Order"].Value)),
                Process = StorageLayup(Convert.ToString(row.Cells["Layup"].Value)),
                PlyCount = 1,
                ZonePlyCounts = zonePlyCounts,
                OverlapPercent = ReadOverlap(row),
                MaterialName = materialName,
                Angle = MaterialAngleCatalog.Normalize(Convert.ToString(row.Cells["Direction"].Value)),
                ResinSystem = SelectedResinSystem(),
                LocationNotes = Convert.ToString(row.Cells["Notes"].Value)?.Trim() ?? string.Empty,
                CustomValues = ReadCustomValues(row),
                CoverageZoneIds = coverageIds
            };
        }

        private string SelectedResinSystem() => Convert.ToString(_resinSystem.SelectedItem) ?? ResinOptions[0];

        /// <summary>
        /// Maps a stored process to its grid label: "Sprayed" stays as it is, blank or vacuum
        /// processes show as "Vacuum", and anything else shows as "Hand Laminated".
        /// </summary>
        private static string DisplayLayup(string process) =>
            string.Equals(process, "Sprayed", StringComparison.OrdinalIgnoreCase) ? "Sprayed"
            : string.IsNullOrWhiteSpace(process) || LaminateProcess.IsVacuum(process) ? "Vacuum"
            : "Hand Laminated";

        /// <summary>
        /// Maps a grid label to the stored process: "Sprayed" stays as it is, vacuum labels store
        /// "Vacuum", and blank or any other label stores "Hand Laminated".
        /// </summary>
        private static string StorageLayup(string process) =>
            string.Equals(process, "Sprayed", StringComparison.OrdinalIgnoreCase) ? "Sprayed"
            : string.IsNullOrWhiteSpace(process) || !LaminateProcess.IsVacuum(process) ? "Hand Laminated"
            : "Vacuum";

        /// <summary>
        /// Moves the current row by offset, where -1 is up and +1 is down, and ignores moves past
        /// either end. Rows are not moved in place: every row is captured, two states are swapped,
        /// and the grid is rebuilt while _syncingZoneColumns holds back CellValueChanged. The
        /// current column is then put back on the moved row, limited to the last column.
        /// </summary>
        private void MoveSelectedLayer(int offset)
        {
            if (_layers.CurrentRow is null) return;
            var index = _layers.CurrentRow.Index;
            var target = index + offset;
            if (target < 0 || target >= _layers.Rows.Count) return;

            var column = _layers.CurrentCell?.ColumnIndex ?? 0;
            var states = _layers.Rows.Cast<DataGridViewRow>().Select(CaptureLayerState).ToList();
            (states[index], states[target]) = (states[target], states[index]);
            _syncingZoneColumns = true;
            _layers.Rows.Clear();
            foreach (var state in states) RestoreLayerState(state);
            _syncingZoneColumns = false;
            RenumberLayers();
            RefreshStackSummary();
            _layers.CurrentCell = _layers.Rows[target].Cells[Math.Min(column, _layers.Columns.Count - 1)];
        }

        /// <summary>
        /// Deletes the rows of all selected cells, or the current row if none are selected.
        /// Removing in descending order keeps the other indices valid: for {1, 3}, row 3 goes
        /// first. Focus then moves to the lowest removed index, limited to the new last row;
        /// deleting rows 3 and 4 of five selects row 2.
        /// </summary>
        private void DeleteSelectedLayers()
        {
            var targets = _layers.SelectedCells.Cast<DataGridViewCell>().Select(cell => cell.RowIndex).Where(index => index >= 0).ToHashSet();
            if (targets.Count == 0 && _layers.CurrentRow is not null) targets.Add(_layers.CurrentRow.Index);
            if (targets.Count == 0) return;
            foreach (var index in targets.OrderByDescending(index => index))
                if (index >= 0 && index < _layers.Rows.Count) _layers.Rows.RemoveAt(index);
            RenumberLayers();
            RefreshStackSummary();
            if (_layers.Rows.Count > 0)
            {
                var restored = Math.Min(targets.Min(), _layers.Rows.Count - 1);
                _layers.CurrentCell = _layers.Rows[restored].Cells[0];
            }
        }

        /// <summary>
        /// The copy is appended at the end of the grid, not after its source, and is then selected.
        /// </summary>
        private void DuplicateSelectedLayer()
        {
            if (_layers.CurrentRow is null)
            {
                MessageBox.Show(this, "Select a laminate layer to duplicate.", "BelvaTra", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            RestoreLayerState(CaptureLayerState(_layers.CurrentRow));
            RenumberLayers();
            RefreshStackSummary();
            _layers.CurrentCell = _layers.Rows[^1].Cells[0];
        }

        /// <summary>
        /// Snapshots a row with its type and angle normalised and its overlap read as ReadOverlap
        /// does. The coverage map is keyed by zone column name, ignoring case, and keeps zero
        /// counts too.
        /// </summary>
        private LayerGridState CaptureLayerState(DataGridViewRow row)
        {
            var coverage = ZoneColumns()
                .Select(column => new { ColumnName = column.Name, Count = CoverageCount(row.Cells[column.Name].Value) })
                .Where(item => !string.IsNullOrWhiteSpace(item.ColumnName))
                .ToDictionary(item => item.ColumnName, item => item.Count, StringComparer.OrdinalIgnoreCase);
            return new LayerGridState(
                MaterialTypeCatalog.Normalize(Convert.ToString(row.Cells["Order"].Value)),
                Convert.ToString(row.Cells["Layup"].Value) ?? "Vacuum",
                MaterialAngleCatalog.Normalize(Convert.ToString(row.Cells["Direction"].Value)),
                Convert.ToString(row.Cells["Material"].Value) ?? string.Empty,
                Convert.ToString(row.Cells["Notes"].Value) ?? "AS SHOWN",
                ReadOverlap(row),
                coverage,
                ReadCustomValues(row));
        }

        /// <summary>
        /// Appends a row and fills it from a snapshot. Type, layup, angle, notes and overlap are
        /// written under _syncingLayerCells so no change handlers cascade. RefreshMaterialCell then
        /// builds the list for the restored type, and the saved material wins only if it is in that
        /// list. Otherwise RefreshMaterialCell's choice stays.
        /// </summary>
        private void RestoreLayerState(LayerGridState state)
        {
            var index = _layers.Rows.Add();
            var row = _layers.Rows[index];
            _syncingLayerCells = true;
            try
            {
                row.Cells["Sequence"].Value = index + 1;
                row.Cells["Order"].Value = state.Order;
                row.Cells["Layup"].Value = state.Layup;
                row.Cells["Direction"].Value = state.Direction;
                row.Cells["Notes"].Value = state.Notes;
                row.Cells["Overlap"].Value = state.OverlapPercent;
                RefreshMaterialCell(row, false);
                if (!string.IsNullOrWhiteSpace(state.MaterialName)
                    && row.Cells["Material"] is DataGridViewComboBoxCell combo && combo.Items.Contains(state.MaterialName))
                    row.Cells["Material"].Value = state.MaterialName;
            }
            finally { _syncingLayerCells = false; }
            // Applied after the flag is cleared, with the saved angle, so a material's default
            // angle does not replace it.
            SetAngle(row, state.Direction);
            foreach (var column in _customColumns)
                row.Cells[CustomColumnName(column.Id)].Value = state.CustomValues.GetValueOrDefault(column.Id, string.Empty);
            // Zone columns not present in the snapshot, such as zones added since the capture,
            // start at 0.
            foreach (var column in ZoneColumns())
            {
                row.Cells[column.Name].Value = state.Coverage.TryGetValue(column.Name, out var count) ? count : 0;
            }
        }
    }
}
