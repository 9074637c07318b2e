using System.Globalization;
using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

/// <summary>
/// The text rows of the quantity survey and weight summary. Drawn tables, exported files and report
/// images all use these rows, so they agree. Numbers use the invariant culture.
/// </summary>
public static class ReportTableDataService
{
    /// <summary>
    /// Matched by position to the widths 54, 24, 32, 24 and 30; the total is column 4.
    /// </summary>
    public static IReadOnlyList<string> QuantityHeaders { get; } = new[] { "Material", "Type", "Area m²", "Waste %", "Total kg" };

    /// <summary>
    /// The eight columns of the weight summary table.
    /// </summary>
    public static IReadOnlyList<string> WeightHeaders { get; } = new[]
    {
        "Moulded Part", "Weight kg", "X COG mm", "Y COG mm", "Z COG mm", "X Moment", "Y Moment", "Z Moment"
    };

    /// <summary>
    /// One row per quantity survey row, then a totals row; no rows for no input. Resin rows have no
    /// area of their own, so theirs shows "-".
    /// </summary>
    public static IReadOnlyList<string[]> QuantityRows(IReadOnlyList<QuantitySurveyRow> rows)
    {
        if (rows.Count == 0)
            return Array.Empty<string[]>();

        var table = rows
            .Select(row => new[]
            {
                row.Name,
                row.MaterialType,
                row.IsResin ? "-" : Format(row.AreaM2, "0.00"),
                Format(row.WasteMarginPercent, "0.#"),
                Format(row.TotalKg, "0.00")
            })
            .ToList();
        table.Add(new[] { "TOTAL", string.Empty, string.Empty, string.Empty, Format(rows.Sum(row => row.TotalKg), "0.00") });
        return table;
    }

    /// <summary>
    /// One row per moulded part, in the order the parts first appear: its mass, mass-weighted
    /// centre of gravity and moments (mass x COG). A totals row over all rows comes last; no rows
    /// for no input.
    /// </summary>
    public static IReadOnlyList<string[]> WeightRows(IReadOnlyList<SummaryRow> rows)
    {
        if (rows.Count == 0)
            return Array.Empty<string[]>();

        var calculation = new CalculationService();
        return rows
            .GroupBy(row => row.PartName)
            .Select(part => WeightRow(part.Key, calculation.BuildTotals(part)))
            .Append(WeightRow("TOTAL", calculation.BuildTotals(rows)))
            .ToList();
    }

    private static string[] WeightRow(string name, (double TotalMass, double CgX, double CgY, double CgZ) totals) => new[]
    {
        name,
        Format(totals.TotalMass, "0.00"),
        Format(totals.CgX, "0"),
        Format(totals.CgY, "0"),
        Format(totals.CgZ, "0"),
        Format(totals.TotalMass * totals.CgX, "0"),
        Format(totals.TotalMass * totals.CgY, "0"),
        Format(totals.TotalMass * totals.CgZ, "0")
    };

    private static string Format(double value, string format) => value.ToString(format, CultureInfo.InvariantCulture);
}
