/*
 * Renders the quantity survey and weight summary tables as PNG files. Each public method picks the
 * file name in the given folder and the title, takes the headers and text rows from
 * ReportTableDataService, and passes them to SaveTableImage, which returns the saved path. That
 * method first sizes every column from measured text, then draws a title band, a bold header row
 * and the data rows onto one bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

/// <summary>
/// Saves the report tables as PNG images, drawn from the rows of ReportTableDataService.
/// </summary>
public sealed class ReportImageService
{
    private const int RowHeight = 24;
    private const int CellPadding = 6;

    public string SaveQuantitySurveyImage(string folder, IReadOnlyList<QuantitySurveyRow> rows)
        => SaveTableImage(Path.Combine(folder, "quantity-survey.png"), "LAMINATE QUANTITY SURVEY",
            ReportTableDataService.QuantityHeaders, ReportTableDataService.QuantityRows(rows));

    public string SaveWeightSummaryImage(string folder, IReadOnlyList<SummaryRow> rows)
        => SaveTableImage(Path.Combine(folder, "weight-summary.png"), "LAMINATE WEIGHT SUMMARY",
            ReportTableDataService.WeightHeaders, ReportTableDataService.WeightRows(rows));

    /// <summary>
    /// A title row on cyan, the header row in bold, then one row per table row; each column is
    /// as wide as its widest text.
    /// </summary>
    private static string SaveTableImage(string path, string title, IReadOnlyList<string> headers, IReadOnlyList<string[]> rows)
    {
        using var font = new Font(FontFamily.GenericSansSerif, 10f);
        using var bold = new Font(font, FontStyle.Bold);
        using var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // There is one width per header, and each row is read only up to this count, so every row
        // needs at least as many cells as there are headers.
        var widths = new int[headers.Count];
        using (var measureBitmap = new Bitmap(1, 1))
        using (var measure = Graphics.FromImage(measureBitmap))
        {
            for (var column = 0; column < headers.Count; column++)
            {
                // Header text is measured in bold, as it is drawn. For example, cells 40.2 and
                // 61.7 wide under a 55.0 header give ceil(61.7) + 12 = 74 pixels.
                var textWidth = rows.Select(row => measure.MeasureString(row[column], font).Width)
                    .Append(measure.MeasureString(headers[column], bold).Width)
                    .Max();
                widths[column] = (int)Math.Ceiling(textWidth) + CellPadding * 2;
            }
        }

        var width = widths.Sum();
        // The title and the header take one band each, so three rows give 24 × 5 + 1 = 121 pixels
        // and no rows give 49. The extra pixel keeps the right and bottom border lines inside the
        // bitmap, since they are drawn one pixel past each rectangle's width.
        using var bitmap = new Bitmap(width + 1, RowHeight * (rows.Count + 2) + 1);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            var titleCell = new Rectangle(0, 0, width, RowHeight);
            graphics.FillRectangle(Brushes.Cyan, titleCell);
            graphics.DrawRectangle(Pens.Black, titleCell);
            graphics.DrawString(title, bold, Brushes.Black, titleCell, centred);
            var lines = new[] { headers.ToArray() }.Concat(rows).ToList();
            for (var line = 0; line < lines.Count; line++)
            {
                var x = 0;
                for (var column = 0; column < widths.Length; column++)
                {
                    var cell = new Rectangle(x, RowHeight * (line + 1), widths[column], RowHeight);
                    graphics.DrawRectangle(Pens.Black, cell);
                    graphics.DrawString(lines[line][column], line == 0 ? bold : font, Brushes.Black, cell, centred);
                    x += widths[column];
                }
            }
        }

        bitmap.Save(path, ImageFormat.Png);
        return path;
    }
}
