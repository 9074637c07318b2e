/*
 * Places the weight summary as a Rhino table at a picked point once the licence check passes. The
 * quantity survey built with it goes unused.
 */
using Rhino;
using Rhino.Commands;
using RhinoLaminateDesigner.Services;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RhinoLaminateDesigner.Commands;

public static class LaminatePlaceWeightSummaryAction
{
    public static Result Run(Rhino.RhinoDoc doc)
    {
        if (!LicensingGate.EnsureCommandFeatureAvailable())
            return Result.Cancel;
        var (summary, _) = CommandHelpers.BuildReports(doc);

        var picker = new GetPoint();
        picker.SetCommandPrompt("Weight summary table insertion point");
        picker.Get();
        // If picking does not succeed, that result is returned and no table is added.
        if (picker.CommandResult() != Result.Success)
            return picker.CommandResult();

        new ReportTableGeometryService().PlaceWeightSummaryTable(doc, summary, picker.Point());
        RhinoApp.WriteLine("Placed weight summary Rhino table.");
        return Result.Success;
    }
}
