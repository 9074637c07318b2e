/*
 * Checks two rules of the material library store. Under default formula settings, formula drivers
 * fill in a material's derived masses from its inputs. A backup file is read back only when its
 * format marker and version match exactly. Derived changes the material in place and returns that
 * same instance, so each assertion reads the fields it filled.
 */
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;

namespace BelvaTra.Tests;

/// <summary>The material library rules the Materials tab rests on.</summary>
public sealed class MaterialStoreRuleTests
{
    /// <summary>
    /// Runs ApplyFormulaDrivers on the given instance with a fresh default settings object, then
    /// hands the same instance back so a test can build and inspect it in one expression.
    /// </summary>
    private static MaterialDefinition Derived(MaterialDefinition material)
    {
        MaterialLibraryStore.ApplyFormulaDrivers(material, new MaterialFormulaSettings());
        return material;
    }

    [Fact]
    public void FormulaDriversDeriveFibreCoreAndCoatingMasses()
    {
        // 600 gsm is 0.6 kg/m2 dry, so the expected wetted masses are twice the dry mass for
        // vacuum (1.2) and two and a half times it for hand (1.5).
        var fibre = Derived(new MaterialDefinition { Type = MaterialTypeCatalog.FibreEglass, DryWeightGsm = 600 });
        Assert.Equal(1.2, fibre.VacuumWettedMassKgPerM2!.Value, 6);
        Assert.Equal(1.5, fibre.HandWettedMassKgPerM2!.Value, 6);

        // Core mass comes from density times thickness: 80 kg/m3 × 0.015 m = 1.2 kg/m2, which is
        // the 1200 gsm dry weight and also the expected vacuum-wetted mass.
        var core = Derived(new MaterialDefinition { Type = MaterialTypeCatalog.Core, CoreDensityKgPerM3 = 80, HandThicknessMm = 15 });
        Assert.Equal(1200, core.DryWeightGsm);
        Assert.Equal(1.2, core.VacuumWettedMassKgPerM2!.Value, 6);

        // A 0.5 mm coat expected at 0.6 kg/m2 implies 1200 kg/m3. The 300 gsm dry weight given
        // here must come back null, so a coating keeps no dry weight.
        var gelcoat = Derived(new MaterialDefinition { Type = MaterialTypeCatalog.Gelcoat, HandThicknessMm = 0.5, DryWeightGsm = 300 });
        Assert.Equal(0.6, gelcoat.HandWettedMassKgPerM2!.Value, 6);
        Assert.Null(gelcoat.DryWeightGsm);
    }

    [Fact]
    public void OnlyABackupOfTheSameFormatAndVersionIsRead()
    {
        var store = new MaterialLibraryStore();
        // A random name keeps runs apart in the shared test storage folder.
        var path = Path.Combine(TestStorage.Home, Guid.NewGuid().ToString("N") + "." + MaterialLibraryStore.BackupFileExtension);
        store.ExportBackup(path, new[] { new MaterialDefinition { Name = "DB-600", Type = MaterialTypeCatalog.FibreEglass, DryWeightGsm = 600 } }, new MaterialFormulaSettings());
        Assert.Equal("DB-600", Assert.Single(store.ReadBackup(path).Materials).Name);

        var json = File.ReadAllText(path);
        // The replacement only works if the exported JSON writes the version exactly as "version":
        // 1 with one space. Otherwise nothing changes, the read succeeds, and the Throws assertion
        // fails.
        File.WriteAllText(path, json.Replace("\"version\": 1", "\"version\": 2"));
        Assert.Contains("not a supported", Assert.Throws<InvalidDataException>(() => store.ReadBackup(path)).Message);

        // This starts again from the untouched export, so only the marker's letter case differs;
        // the format check is therefore case-sensitive.
        File.WriteAllText(path, json.Replace("BelvaTra.MaterialLibrary", "belvatra.materiallibrary"));
        Assert.Throws<InvalidDataException>(() => store.ReadBackup(path));
    }
}
