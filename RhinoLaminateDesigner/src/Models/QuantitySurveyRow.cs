/*
 * Quantity-survey row in which WeightKg mirrors TotalKg. A "Resin:" prefix keeps resin waste keys
 * apart from material rows of the same Name.
 */
namespace RhinoLaminateDesigner.Models;

public sealed record QuantitySurveyRow(
    string Name,
    string MaterialType,
    double AreaM2,
    double MaterialKg,
    double ResinKg,
    double TotalKg,
    double WasteMarginPercent = 0.0,
    bool IsResin = false)
{
    public double WeightKg => TotalKg;
    public string WasteMarginKey => IsResin ? $"Resin:{Name}" : Name;
}
