using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;
using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

/// <summary>
/// Writes the reports with the rows of ReportTableDataService, so files and drawn tables agree.
/// </summary>
public sealed class ExportService
{
    private static readonly XNamespace Ss = "urn:schemas-microsoft-com:office:spreadsheet";

    public void ExportCsvReports(string folder, IReadOnlyList<SummaryRow> summary, IReadOnlyList<QuantitySurveyRow> quantitySurvey)
    {
        WriteCsv(Path.Combine(folder, "weight-summary.csv"), ReportTableDataService.WeightHeaders, ReportTableDataService.WeightRows(summary));
        WriteCsv(Path.Combine(folder, "quantity-survey.csv"), ReportTableDataService.QuantityHeaders, ReportTableDataService.QuantityRows(quantitySurvey));
    }

    /// <summary>
    /// One Excel-compatible workbook (SpreadsheetML) with a sheet per report. Returns its path.
    /// </summary>
    public string ExportExcelXml(string folder, IReadOnlyList<SummaryRow> summary, IReadOnlyList<QuantitySurveyRow> quantitySurvey)
    {
        var path = Path.Combine(folder, "laminate-reports.xml");
        new XDocument(
            new XProcessingInstruction("mso-application", "progid=\"Excel.Sheet\""),
            new XElement(Ss + "Workbook",
                // Elements in the default namespace and attributes with "ss:", as Excel writes it.
                new XAttribute(XNamespace.Xmlns + "ss", Ss),
                new XAttribute("xmlns", Ss),
                Worksheet("Weight Summary", ReportTableDataService.WeightHeaders, ReportTableDataService.WeightRows(summary)),
                Worksheet("Quantity Survey", ReportTableDataService.QuantityHeaders, ReportTableDataService.QuantityRows(quantitySurvey))))
            .Save(path);
        return path;
    }

    private static void WriteCsv(string path, IReadOnlyList<string> headers, IReadOnlyList<string[]> rows)
    {
        // Every field is quoted, with quotes doubled, so commas and quotes in names stay in place.
        var lines = new[] { headers.ToArray() }.Concat(rows)
            .Select(row => string.Join(",", row.Select(field => "\"" + field.Replace("\"", "\"\"") + "\"")));
        // UTF-8 with a byte order mark, so spreadsheet programs read "m²" as written.
        File.WriteAllLines(path, lines, Encoding.UTF8);
    }

    private static XElement Worksheet(string name, IReadOnlyList<string> headers, IReadOnlyList<string[]> rows)
    {
        return new XElement(Ss + "Worksheet",
            new XAttribute(Ss + "Name", name),
            new XElement(Ss + "Table",
                new[] { headers.ToArray() }.Concat(rows).Select(row =>
                    new XElement(Ss + "Row", row.Select(Cell)))));
    }

    /// <summary>
    /// Rows hold invariant-culture numbers, so a value that parses that way is written as a number.
    /// </summary>
    private static XElement Cell(string value)
    {
        var isNumber = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        return new XElement(Ss + "Cell",
            new XElement(Ss + "Data", new XAttribute(Ss + "Type", isNumber ? "Number" : "String"), value));
    }
}
