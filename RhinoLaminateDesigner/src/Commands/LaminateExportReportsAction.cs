/*
 * Once the licence check passes, exports the weight summary and quantity survey to the document's
 * default export folder as CSV files, an Excel-compatible XML workbook and two report images. It
 * then prints those locations to the command line.
 */
using Rhino;
using Rhino.Commands;
using RhinoLaminateDesigner.Services;

namespace RhinoLaminateDesigner.Commands;

public static class LaminateExportReportsAction
{
    public static Result Run(Rhino.RhinoDoc doc)
    {
        // A failed licence check cancels before any report is built or any folder created.
        if (!LicensingGate.EnsureCommandFeatureAvailable())
            return Result.Cancel;
        var (summary, quantitySurvey) = CommandHelpers.BuildReports(doc);
        var folder = CommandHelpers.DefaultExportFolder(doc);

        var exportService = new ExportService();
        exportService.ExportCsvReports(folder, summary, quantitySurvey);
        var workbookPath = exportService.ExportExcelXml(folder, summary, quantitySurvey);

        var imageService = new ReportImageService();
        var quantitySurveyImagePath = imageService.SaveQuantitySurveyImage(folder, quantitySurvey);
        var weightSummaryImagePath = imageService.SaveWeightSummaryImage(folder, summary);

        RhinoApp.WriteLine($"Laminate reports exported to {folder}");
        RhinoApp.WriteLine($"Excel-compatible workbook: {workbookPath}");
        RhinoApp.WriteLine($"Report images: {quantitySurveyImagePath}, {weightSummaryImagePath}");
        return Result.Success;
    }
}
