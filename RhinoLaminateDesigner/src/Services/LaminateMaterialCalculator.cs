/*
 * Works out resin mass and cured thickness per square metre from the dry fibre areal weight, a
 * resin mass fraction, constituent densities and an optional void content. The resin mass from
 * ResinMassKgPerM2 is the input that TheoreticalThicknessMm expects.
 */
using Rhino;

namespace RhinoLaminateDesigner.Services;

/// <summary>Theoretical composite properties from constituent masses and densities.</summary>
public static class LaminateMaterialCalculator
{
    /// <summary>
    /// Resin is fraction f of the total mass, so resin = fibre·f/(1−f). For example, 600 gsm at 40%
    /// gives 0.6·0.4/0.6 = 0.4 kg/m².
    /// </summary>
    public static double ResinMassKgPerM2(double dryFibreGsm, double resinMassFractionPercent)
    {
        if (dryFibreGsm < 0)
            throw new ArgumentOutOfRangeException(nameof(dryFibreGsm));
        if (resinMassFractionPercent <= 0 || resinMassFractionPercent >= 100)
            throw new ArgumentOutOfRangeException(nameof(resinMassFractionPercent));

        var fibreMassKg = dryFibreGsm / 1000.0;
        var fraction = resinMassFractionPercent / 100.0;
        return fibreMassKg * fraction / (1.0 - fraction);
    }

    public static double TheoreticalThicknessMm(
        double dryFibreGsm,
        double resinMassKgPerM2,
        double fibreDensityKgPerM3,
        double curedResinDensityKgPerM3,
        double voidVolumePercent = 0)
    {
        if (dryFibreGsm < 0 || resinMassKgPerM2 < 0)
            throw new ArgumentOutOfRangeException("Constituent masses cannot be negative.");
        if (fibreDensityKgPerM3 <= 0 || curedResinDensityKgPerM3 <= 0)
            throw new ArgumentOutOfRangeException("Constituent densities must be positive.");
        if (voidVolumePercent < 0 || voidVolumePercent >= 100)
            throw new ArgumentOutOfRangeException(nameof(voidVolumePercent));

        // g/m² over kg/m³ is already mm, while kg/m² over kg/m³ is metres, hence the ×1000. For
        // example, 600 gsm at 1800 plus 0.4 kg/m² at 1200 gives 0.333 + 0.333 mm, and dividing by
        // 0.98 for 2% voids gives about 0.680 mm.
        var fibre = dryFibreGsm / fibreDensityKgPerM3;
        var resin = resinMassKgPerM2 / curedResinDensityKgPerM3 * 1000;
        return (fibre + resin) / (1.0 - voidVolumePercent / 100.0);
    }
}
