/*
 * Shared helpers for commands: prompt for a required text or number, find or add parts and zones
 * by case-insensitive name, pick a per-document export folder, and compute both reports.
 * BuildReports loads the project and material library afresh on every call, validates each part's
 * zone hierarchy against the document, then feeds the same data to both report builders.
 */
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using IOPath = System.IO.Path;

namespace RhinoLaminateDesigner.Commands;

internal static class CommandHelpers
{
    /// <summary>
    /// A blank or whitespace-only entry returns Cancel, with value left as the empty trimmed text.
    /// Any non-string result, such as Escape, passes the getter's own result through.
    /// </summary>
    public static Result GetRequiredString(string prompt, out string value)
    {
        value = string.Empty;
        var getter = new GetString();
        getter.SetCommandPrompt(prompt);
        if (getter.Get() != GetResult.String)
            return getter.CommandResult();

        value = getter.StringResult().Trim();
        return string.IsNullOrWhiteSpace(value) ? Result.Cancel : Result.Success;
    }

    public static Result GetRequiredDouble(string prompt, out double value)
    {
        value = 0.0;
        var getter = new GetNumber();
        getter.SetCommandPrompt(prompt);
        if (getter.Get() != GetResult.Number)
            return getter.CommandResult();

        value = getter.Number();
        return Result.Success;
    }

    /// <summary>
    /// Matching ignores case, so "Hull" finds "HULL". A new part is only added to the in-memory
    /// project, and nothing here saves it.
    /// </summary>
    public static MouldedPart GetOrCreatePart(LaminateProject project, string partName)
    {
        var part = project.Parts.FirstOrDefault(item => item.Name.Equals(partName, StringComparison.OrdinalIgnoreCase));
        if (part is not null)
            return part;

        part = new MouldedPart { Name = partName };
        project.Parts.Add(part);
        return part;
    }

    public static CoverageZone GetOrCreateZone(MouldedPart part, string zoneName)
    {
        var zone = part.Zones.FirstOrDefault(item => item.Name.Equals(zoneName, StringComparison.OrdinalIgnoreCase));
        if (zone is not null)
            return zone;

        zone = new CoverageZone { Name = zoneName };
        part.Zones.Add(zone);
        return zone;
    }

    public static string DefaultExportFolder(Rhino.RhinoDoc doc)
    {
        var documentName = string.IsNullOrWhiteSpace(doc.Name)
            ? "Untitled"
            : IOPath.GetFileNameWithoutExtension(doc.Name);

        var folder = IOPath.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "BelvaTra",
            documentName);

        Directory.CreateDirectory(folder);
        return folder;
    }

    public static (List<SummaryRow> Summary, List<QuantitySurveyRow> QuantitySurvey) BuildReports(Rhino.RhinoDoc doc)
    {
        var project = new ProjectStore().Load(doc);
        foreach (var part in project.Parts)
            CoverageZoneHierarchy.Validate(part, doc);

        var materials = new MaterialLibraryStore().Load();
        var calculation = new CalculationService();
        return (
            calculation.BuildWeightSummary(project, materials),
            calculation.BuildQuantitySurvey(project, materials));
    }
}
