using System.Globalization;
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;

namespace RhinoLaminateDesigner.UI;

/// <summary>
/// Previews the weight summary table, or shows the quantity survey with each row's waste margin
/// editable. OK on the quantity survey returns the margins in WasteMargins, keyed by
/// QuantitySurveyRow.WasteMarginKey.
/// </summary>
public sealed class ReportOptionsDialog : Form
{
    /// <summary>The "Waste %" column of ReportTableDataService.QuantityHeaders.</summary>
    private const int WasteColumn = 3;
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells
    };

    public ReportOptionsDialog(LaminateProject project, IReadOnlyList<MaterialDefinition> materials, bool quantitySurvey)
    {
        Text = quantitySurvey ? "Quantity Survey Table" : "Weight Table Preview";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        ClientSize = new Size(760, 420);
        Padding = new Padding(12);
        // Margins of materials not in the table are kept; the table's rows overwrite their own.
        WasteMargins = new Dictionary<string, double>(project.MaterialWasteMarginsPercent, StringComparer.OrdinalIgnoreCase);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var close = new Button { Text = quantitySurvey ? "Cancel" : "Close", AutoSize = true };
        close.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        buttons.Controls.Add(close);
        if (quantitySurvey)
        {
            var ok = new Button { Text = "OK", AutoSize = true };
            ok.Click += (_, _) => Accept();
            buttons.Controls.Add(ok);
            FillQuantitySurvey(new CalculationService().BuildQuantitySurvey(project, materials));
        }
        else
        {
            FillWeightSummary(new CalculationService().BuildWeightSummary(project, materials));
        }
        Controls.Add(_grid);
        Controls.Add(buttons);
    }

    public Dictionary<string, double> WasteMargins { get; }

    private void FillWeightSummary(IReadOnlyList<SummaryRow> rows)
    {
        _grid.ReadOnly = true;
        foreach (var header in ReportTableDataService.WeightHeaders)
            _grid.Columns.Add(header, header);
        foreach (var row in ReportTableDataService.WeightRows(rows))
            _grid.Rows.Add(row);
    }

    /// <summary>
    /// The rows are those of the drawn table, whose totals row comes last; only the waste margins
    /// of the rows above it can be edited.
    /// </summary>
    private void FillQuantitySurvey(IReadOnlyList<QuantitySurveyRow> rows)
    {
        foreach (var header in ReportTableDataService.QuantityHeaders)
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, ReadOnly = true });
        _grid.Columns[WasteColumn].ReadOnly = false;
        var tableRows = ReportTableDataService.QuantityRows(rows);
        for (var index = 0; index < tableRows.Count; index++)
        {
            _grid.Rows.Add(tableRows[index]);
            if (index == rows.Count)
            {
                _grid.Rows[index].ReadOnly = true;
                continue;
            }
            _grid.Rows[index].Cells[WasteColumn].Value = rows[index].WasteMarginPercent.ToString(CultureInfo.InvariantCulture);
            _grid.Rows[index].Tag = rows[index].WasteMarginKey;
        }
        // A waste margin must be a number of zero or more; anything else keeps the cell in edit.
        _grid.CellValidating += (_, args) =>
        {
            if (args.ColumnIndex != WasteColumn || _grid.Rows[args.RowIndex].Tag is null) return;
            var valid = ParseWaste(args.FormattedValue, out double _);
            _grid.Rows[args.RowIndex].Cells[args.ColumnIndex].ErrorText = valid ? string.Empty : "Enter a waste margin of 0 or more.";
            args.Cancel = !valid;
        };
    }

    private void Accept()
    {
        if (!_grid.EndEdit()) return;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.Tag is not string key) continue;
            ParseWaste(row.Cells[WasteColumn].Value, out var waste);
            WasteMargins[key] = waste;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    private static bool ParseWaste(object? value, out double waste) =>
        double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out waste) && waste >= 0;
}
