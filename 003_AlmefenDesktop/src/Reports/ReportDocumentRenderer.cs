/*
 * Draws paged tabular reports onto fixed landscape pages as WPF visuals, for JPEG export or for
 * printing through a document paginator. Draw lays out one page: title and header lines, a header
 * row with weighted column widths, the rows it is given, the totals and a "page x / y" footer.
 * RasterPages reads the snapshot one page of RowsPerPage rows at a time, draws each page, renders
 * it to a bitmap and yields the JPEG bytes lazily. ReportPaginator fixes its page count when it is
 * built and reads only the requested page in each GetPage call. It owns the snapshot and disposes
 * it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Infrastructure.Reports;

namespace Almefen.Desktop.Reports;

public static class ReportDocumentRenderer
{
    /// <summary>
    /// Width 1122.52 is greater than height 793.70, so pages are landscape. Every coordinate in
    /// Draw assumes this size and a 1042-unit content width starting at x = 40.
    /// </summary>
    public static readonly Size Paper = new(1122.52, 793.70);
    /// <summary>
    /// Page counts round up: 33 rows give (33 + 15) / 16 = 3 pages, and 0 rows give Math.Max(1, 0)
    /// = 1 page.
    /// </summary>
    public const int RowsPerPage = 16;

    /// <summary>
    /// The report must already hold only this page's rows, and page is 1-based. Rows start at y =
    /// 245 and step by 28, so 16 rows end at 693, just above the totals line at 705.
    /// </summary>
    public static DrawingVisual Draw(
        ReportResult report, ReportExportInfo info, int page)
    {
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            // The white fill comes first so the raster output has an opaque background and the
            // later drawing sits on top of it.
            drawing.DrawRectangle(Brushes.White, null, new Rect(new Point(), Paper));
            var ink = new SolidColorBrush(Color.FromRgb(28, 43, 66));
            var muted = new SolidColorBrush(Color.FromRgb(87, 102, 124));
            Write(drawing, info.Title, 40, 30, 1042, 36, 25, ink, true);
            Write(drawing, report.Company, 40, 73, 1042, 25, 14, ink, true);
            // Report kinds that use a period show the From → Until dates. Other kinds show the
            // localized "current" text. Both forms end with the currency.
            Write(drawing, (ReportKinds.UsesPeriod(report.Kind)
                               ? report.Filter.From.ToString("yyyy-MM-dd") + " → " +
                                 report.Filter.Until.ToString("yyyy-MM-dd")
                               : Resources.Text.Get("ReportCurrent")) + " · " + report.Currency,
                40, 98, 1042, 25, 12, muted);
            Write(drawing, Resources.Text.Get("ReportSearch") + ": " + report.Filter.Query, 40, 120, 1042, 25, 11, muted);
            Write(drawing, info.Basis, 40, 145, 1042, 45, 11, muted);
            // Column widths are proportional to weight. For Date (1.8), Name (2.3) and one numeric
            // column (1.1), the total is 5.2, so Date gets 1042 * 1.8 / 5.2 ≈ 360.7 units.
            var fullWeight = report.Columns.Sum(c => Weight(c));
            var x = 40.0;
            var y = 200.0;
            drawing.DrawRectangle(new SolidColorBrush(Color.FromRgb(231, 237, 247)), null, new Rect(40, y, 1042, 45));
            for (var i = 0; i < report.Columns.Count; i++)
            {
                var width = 1042 * Weight(report.Columns[i]) / fullWeight;
                // info.Headers is indexed in parallel with report.Columns, so it needs at least as
                // many entries.
                Write(drawing, info.Headers[i], x + 6, y + 6, width - 12, 36, 11, ink, true);
                x += width;
            }
            y += 45;
            foreach (var row in report.Rows.Items)
            {
                // (y - 245) / 28 is the row's index on this page, so rows 0, 2, 4 … get the light
                // band.
                if ((int)((y - 245) / 28) % 2 == 0)
                    drawing.DrawRectangle(new SolidColorBrush(Color.FromRgb(246, 248, 252)), null, new Rect(40, y, 1042, 28));
                x = 40;
                for (var i = 0; i < report.Columns.Count; i++)
                {
                    var column = report.Columns[i];
                    var width = 1042 * Weight(column) / fullWeight;
                    // row.Values is parallel to Columns. For a Date value of at least 19
                    // characters with 'T' at index 10, only characters 0–9 and 11–18 are kept, so
                    // any fractional seconds or offset are dropped before " UTC" is appended.
                    var value = info.Format(column, row.Values[i]);
                    // Date columns in ISO form are shown with a space instead of the "T" separator.
                    if (column.Key == "Date" && value.Length >= 19 && value[10] == 'T')
                        value = value.Substring(0, 10) + " " + value.Substring(11, 8) + " UTC";
                    Write(drawing, value, x + 6, y + 6, width - 12, 22, 10.5, ink);
                    x += width;
                }
                y += 28;
            }

            // This tests the total across all pages, not the rows on this page. The message sits
            // where the first data row would be.
            if (report.Rows.Total == 0)
                Write(drawing, Resources.Text.Get("ReportEmpty"), 46, 260, 1000, 35, 12, muted);
            // Each column with a non-null total gives "label value currency", formatted with
            // CurrencyDecimals digits in the current culture. Columns without a total give null,
            // which is filtered out before joining with " · ".
            var totals = string.Join(" · ",
                report.Columns.Select((c, index) => report.Totals[index] is not { } value
                    ? null
                    : Resources.Text.Get(c.LabelKey) + " " +
                      value.ToString("F" + report.CurrencyDecimals,
                          System.Globalization.CultureInfo.CurrentCulture) + " " + report.Currency).Where(s => s is not null));
            Write(drawing, totals, 40, 705, 1042, 42, 11, ink, true);
            var pageCount = (int)Math.Max(1, (report.Rows.Total + RowsPerPage - 1) / RowsPerPage);
            Write(drawing, "Almefen · " + report.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss") +
                           " UTC · " + Resources.Text.Get("ReportPage") + " " + page + " / " + pageCount,
                40, 757, 1042, 24, 10, muted);
        }
        return visual;
    }

    /// <summary>
    /// Date weighs 1.8 and any non-text column 1.1. A text column weighs 2.3 when keyed "Name" and
    /// 1.5 otherwise.
    /// </summary>
    private static double Weight(ReportColumn c)
    {
        if (c.Key == "Date") return 1.8;
        return c.Kind != ReportValueKind.Text ? 1.1 : c.Key == "Name" ? 2.3 : 1.5;
    }

    /// <summary>
    /// Null or empty text draws nothing. Text wraps inside width, and lines beyond height are cut
    /// with an ellipsis. Math.Max keeps MaxTextWidth positive even when a narrow column makes width
    /// - 12 zero or negative.
    /// </summary>
    private static void Write(DrawingContext drawing, string value, double x, double y,
        double width, double height, double size, Brush color, bool bold = false)
    {
        if (string.IsNullOrEmpty(value)) return;
        var text = new FormattedText(value, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, color, 1) { MaxTextWidth = Math.Max(1, width), MaxTextHeight = height, Trimming = TextTrimming.CharacterEllipsis };
        drawing.DrawText(text, new Point(x, y));
    }

    /// <summary>
    /// As an iterator, this reads and renders a page only when the caller advances, so abandoning
    /// the enumeration stops further snapshot reads.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<ReportRasterPage> RasterPages(
        IReportSnapshot snapshot, ReportExportInfo info)
    {
        var number = 1;
        ReportResult result;
        // The do/while form always yields at least one page, even when Total is 0. With Total 33,
        // the loop stops after page 3, because 3 * 16 = 48 is not less than 33.
        do
        {
            result = snapshot.Read(new PageRequest(number, RowsPerPage));
            var visual = Draw(result, info, number);
            // At 144 DPI the 96-unit drawing scales by 1.5, and the pixel size matches:
            // ceil(1122.52 * 1.5) = 1684 by ceil(793.70 * 1.5) = 1191.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(Paper.Width * 1.5),
                (int)Math.Ceiling(Paper.Height * 1.5), 144, 144, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new System.IO.MemoryStream();
            encoder.Save(stream);
            // ToArray copies the bytes, so the yielded array stays valid after the stream is
            // disposed.
            yield return new ReportRasterPage
            {
                Jpeg = stream.ToArray(), PixelWidth = bitmap.PixelWidth, PixelHeight = bitmap.PixelHeight
            };
            number++;
        } while ((number - 1) * RowsPerPage < result.Rows.Total);
    }
}

/// <summary>
/// Exposes the same page drawing to WPF printing and document viewers. It serves as its own
/// paginator source.
/// </summary>
public sealed class ReportPaginator : DocumentPaginator, IDocumentPaginatorSource, IDisposable
{
    private readonly IReportSnapshot snapshot;
    private readonly ReportExportInfo info;
    /// <summary>
    /// This value is set only in the constructor. Because IsPageCountValid is always true, WPF
    /// treats it as final.
    /// </summary>
    private readonly int count;
    public ReportPaginator(IReportSnapshot snapshot, ReportExportInfo info)
    {
        this.snapshot = snapshot;
        this.info = info;
        // The page count is fixed once here from a one-row read of the total.
        count = (int)Math.Max(1, (snapshot.Read(new PageRequest(1, 1)).Rows.Total + Reports.ReportDocumentRenderer.RowsPerPage - 1) / Reports.ReportDocumentRenderer.RowsPerPage);
    }
    public DocumentPaginator DocumentPaginator => this;
    public override bool IsPageCountValid => true;
    public override int PageCount => count;
    public override Size PageSize
    {
        get => Reports.ReportDocumentRenderer.Paper;
        // Assignments are ignored, so every page keeps the Paper size.
        set { }
    }
    public override IDocumentPaginatorSource Source => this;
    /// <summary>
    /// pageNumber is zero-based here while PageRequest and the footer are 1-based, hence the + 1.
    /// Numbers outside 0..count-1 return DocumentPage.Missing without reading the snapshot.
    /// </summary>
    public override DocumentPage GetPage(int pageNumber)
    {
        if (pageNumber < 0 || pageNumber >= count) return DocumentPage.Missing;
        var result = snapshot.Read(new PageRequest(pageNumber + 1, Reports.ReportDocumentRenderer.RowsPerPage));
        return new DocumentPage(Reports.ReportDocumentRenderer.Draw(result, info, pageNumber + 1),
                PageSize, new Rect(new Point(), PageSize), new Rect(new Point(), PageSize));
    }

    /// <summary>
    /// Disposing the paginator disposes the snapshot it was given, so the snapshot must not be used
    /// after this.
    /// </summary>
    public void Dispose() => snapshot.Dispose();
}
