/*
 * Places the quantity survey as a Rhino table at a picked point after the licence check. The
 * weight summary built alongside it is discarded.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoLaminateDesigner.Services;

namespace RhinoLaminateDesigner.Commands;

public static class LaminatePlaceQuantitySurveyAction
{
    public static Result Run(Rhino.RhinoDoc doc)
    {
        if (!LicensingGate.EnsureCommandFeatureAvailable())
            return Result.Cancel;
        var (_, quantitySurvey) = CommandHelpers.BuildReports(doc);

        var picker = new GetPoint();
        picker.SetCommandPrompt("Quantity survey table insertion point");
        picker.Get();
        // Escape or any other non-success result is returned unchanged and nothing is placed.
        if (picker.CommandResult() != Result.Success)
            return picker.CommandResult();

        new ReportTableGeometryService().PlaceQuantitySurveyTable(doc, quantitySurvey, picker.Point());
        RhinoApp.WriteLine("Placed quantity survey Rhino table.");
        return Result.Success;
    }
}
