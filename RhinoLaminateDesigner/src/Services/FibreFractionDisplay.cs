using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

public static class FibreFractionDisplay
{
    /// <summary>
    /// Fibre weight and volume fraction in percent for the layer's process, as short cell text.
    /// Wf is 100 less the process's resin fraction; Vf follows from Wf and the fibre and resin
    /// densities, e.g. Wf 50 with 2560 and 1100 kg/m3 gives 30.1. No material, a non-fibre
    /// material or a missing value gives "-".
    /// </summary>
    public static (string FibreWeight, string FibreVolume) Values(MaterialDefinition? material, string process)
    {
        var resinPercent = LaminateProcess.IsVacuum(process)
            ? material?.VacuumResinFractionPercent
            : material?.HandResinFractionPercent;
        if (material is null || !MaterialTypeCatalog.IsFibreFamily(material.Type) || resinPercent is null)
            return ("-", "-");

        var fibrePercent = 100 - resinPercent.Value;
        var fibreVolume = material.FibreDensityKgPerM3 is { } fibreDensity && material.ResinDensityKgPerM3 is { } resinDensity
            ? (100 * fibrePercent / fibreDensity / (fibrePercent / fibreDensity + resinPercent.Value / resinDensity)).ToString("0.#")
            : "-";
        return (fibrePercent.ToString("0.#"), fibreVolume);
    }
}
