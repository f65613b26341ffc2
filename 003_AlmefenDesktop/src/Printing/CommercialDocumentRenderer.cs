/*
 * Lays out a sales or purchase document as a list of page visuals sized by the template's paper,
 * and can then turn those pages into JPEG raster pages. Build drives one top-down cursor, y,
 * through NewPage, Paragraph, TableHeader, Row and Logo, all drawing into the shared
 * DrawingContext of the page in progress. Whenever content does not fit above bottom, NewPage
 * closes the page through FinishPage and starts another with the title block repeated. The table
 * flag tells NewPage to redraw the column headers on continued pages. Raster consumes the pages
 * that Build produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Almefen.Application.DTO;
using Almefen.Domain.Enums;
using Almefen.Infrastructure.Reports;

namespace Almefen.Desktop.Printing
{
    public sealed class CommercialDocumentRenderer
    {
        /// <summary>
        /// Converts millimetres to WPF device-independent units at 96 per inch, about 3.78 per mm.
        /// </summary>
        public const double DipPerMm = 96.0 / 25.4;
        private readonly List<CommercialPrintPage> pages = new List<CommercialPrintPage>();
        private readonly PrintDocumentData data;
        private readonly PrintTemplate template;
        private readonly string workspace;
        private readonly Brush ink = Brushes.Black;
        private DrawingVisual visual;
        private DrawingContext drawing;
        /// <summary>
        /// Vertical cursor on the current page in DIP; each drawing step places content at y and
        /// then advances it.
        /// </summary>
        private double y;
        /// <summary>
        /// Page size, margin and the lowest y usable for content; bottom keeps 25 DIP above the
        /// bottom margin for the page number.
        /// </summary>
        private double width, height, margin, bottom;
        private bool table;
        private Brush accent;

        /// <summary>
        /// Paper values of 2 or higher are laid out as a narrow receipt, with no table header, rows
        /// as paragraphs and a shortened last page.
        /// </summary>
        private bool Ticket => (int)template.Paper >= 2;
        private double BodyWidth => width - margin * 2;

        public CommercialDocumentRenderer(PrintDocumentData data, PrintTemplate template, string workspace)
        {
            this.data = data; this.template = template; this.workspace = workspace;
            // For A4 the page is 210 × 3.78 ≈ 793.7 DIP wide and 297 × 3.78 ≈ 1122.5 DIP tall; any
            // paper that is not A4, A5 or Ticket80 gets 58 mm, and both receipt widths use 300 mm
            // as their height.
            width = (template.Paper == PrintPaper.A4 ? 210 : template.Paper == PrintPaper.A5 ? 148 : template.Paper == PrintPaper.Ticket80 ? 80 : 58) * DipPerMm;
            height = (template.Paper == PrintPaper.A4 ? 297 : template.Paper == PrintPaper.A5 ? 210 : 300) * DipPerMm;
            margin = template.MarginMm * DipPerMm; bottom = height - margin - 25;
            // The accent text is parsed by WPF's BrushConverter, so it accepts any colour text
            // that converter understands and throws on text it cannot parse.
            accent = (Brush)new BrushConverter().ConvertFromString(template.Accent);
        }

        /// <summary>
        /// Uses the document's decimal count as a fixed-point format; e.g. CurrencyDecimals 2 turns
        /// 12.5 into "12.50" with the current culture's separator.
        /// </summary>
        private string Money(decimal value) => value.ToString("F" + data.Document.CurrencyDecimals.ToString(), CultureInfo.CurrentCulture);
        /// <summary>
        /// Wraps the value in Unicode left-to-right embedding and pop-directional marks, so
        /// numbers, dates and references keep their order inside right-to-left text.
        /// </summary>
        private static string Identifier(string value) => "\u202A" + value + "\u202C";
        private FormattedText Format(string value, double available, bool bold = false, double? font = null)
        {
            // MaxTextWidth stays at 1 or more because a column width minus its padding can fall to
            // zero or below; alignment follows the UI culture's reading direction.
            return new FormattedText(value ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), font ?? template.FontSize, ink, 1)
            { MaxTextWidth = Math.Max(1, available), TextAlignment = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? TextAlignment.Right : TextAlignment.Left };
        }

        private void NewPage()
        {
            // Closes the previous page first; on the first call there is no open context, so
            // FinishPage does nothing.
            FinishPage(false);
            // Stops with an exception once 2000 pages are finished, so an oversized document
            // cannot keep producing pages.
            if (pages.Count >= 2000) throw new InvalidDataException("PrintDocumentTooLong");
            visual = new DrawingVisual(); drawing = visual.RenderOpen(); y = margin;
            string title = Almefen.Desktop.Resources.Text.Get("SalesKind_" + data.Document.Kind) + " · " + (data.Document.State == DocumentState.Draft ? Almefen.Desktop.Resources.Text.Get("SalesDraft") + " #" + data.Document.Id : Identifier(data.Document.Number));
            var titleText = Format(title, BodyWidth, true, Ticket ? template.FontSize + 1 : 18);
            drawing.DrawText(titleText, new Point(margin, y)); y += titleText.Height + 6;
            // Only validated documents that are not discarded print without a status line; the
            // discarded label takes precedence over draft, and other states use a numbered
            // resource key.
            if (data.Document.State != DocumentState.Validated || data.Document.IsDiscarded)
            {
                var status = Format(Almefen.Desktop.Resources.Text.Get(data.Document.IsDiscarded ? "SalesDiscarded" : data.Document.State == DocumentState.Draft ? "SalesDraft" : "PartnerState_" + (int)data.Document.State), BodyWidth, true);
                drawing.DrawText(status, new Point(margin, y)); y += status.Height + 6;
            }
            drawing.DrawLine(new Pen(accent, 2), new Point(margin, y), new Point(width - margin, y)); y += 10;
            // Pages started while rows are being laid out repeat the column header; receipts have
            // no header row.
            if (table && !Ticket) TableHeader();
        }
        private void FinishPage(bool last)
        {
            if (drawing == null) return;
            // A receipt's last page shrinks to its content: e.g. y = 500 with a 10 mm margin
            // (≈37.8) gives 567.8, which is kept between 80 mm (≈302.4) and the 300 mm height; all
            // other pages use the full height.
            double pageHeight = Ticket && last ? Math.Max(80 * DipPerMm, Math.Min(height, y + margin + 30)) : height;
            // The page is not in the list yet, so pages.Count + 1 is its own number.
            var number = Format(Almefen.Desktop.Resources.Text.Get("ReportPage") + " " + (pages.Count + 1), BodyWidth, font: 9);
            drawing.DrawText(number, new Point(margin, pageHeight - margin - 15));
            drawing.Close(); drawing = null;
            var page = new DrawingVisual();
            using (var context = page.RenderOpen())
            { context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, pageHeight)); context.DrawDrawing(visual.Drawing); }
            pages.Add(new CommercialPrintPage { Visual = page, Size = new Size(width, pageHeight) });
        }
        private void Paragraph(string value, bool bold = false, double? size = null)
        {
            if (string.IsNullOrEmpty(value)) return;
            string remaining = value;
            while (remaining.Length > 0)
            {
                double available = bottom - y;
                // With less than two font sizes of room left, a new page is started before any
                // measuring.
                if (available < template.FontSize * 2) { NewPage(); continue; }
                var formatted = Format(remaining, BodyWidth, bold, size);
                int count = remaining.Length;
                // When the text is taller than the space left, a binary search finds the longest
                // prefix that still fits.
                if (formatted.Height > available)
                {
                    int low = 1, high = remaining.Length;
                    while (low < high)
                    {
                        // Rounding the midpoint up makes low advance on each pass so the loop
                        // ends; e.g. 100 characters of which 40 fit converges to low = 40.
                        int middle = (low + high + 1) / 2;
                        if (Format(remaining.Substring(0, middle), BodyWidth, bold, size).Height <= available) low = middle;
                        else high = middle - 1;
                    }
                    count = low;
                    // Steps back one character rather than split a surrogate pair across pages; if
                    // that leaves nothing, the whole text moves to a new page.
                    if (count < remaining.Length && char.IsHighSurrogate(remaining[count - 1])) count--;
                    if (count < 1) { NewPage(); continue; }
                    formatted = Format(remaining.Substring(0, count), BodyWidth, bold, size);
                }
                drawing.DrawText(formatted, new Point(margin, y)); y += formatted.Height + 6;
                remaining = remaining.Substring(count);
                // Any remainder continues at the top of a fresh page on the next pass.
                if (remaining.Length > 0) NewPage();
            }
        }
        /// <summary>
        /// Column shares of BodyWidth; each set adds up to 1, and the reference column takes its 12
        /// % from the designation column.
        /// </summary>
        private double[] Weights => template.ShowReference ? new[] { .12, .35, .10, .15, .10, .18 } : new[] { .47, .10, .15, .10, .18 };
        private void TableHeader()
        {
            string[] headers = template.ShowReference ? new[] { Almefen.Desktop.Resources.Text.Get("Product_Reference"), Almefen.Desktop.Resources.Text.Get("Product_Designation"), Almefen.Desktop.Resources.Text.Get("StockQuantity"), Almefen.Desktop.Resources.Text.Get("SalesPriceShort"), Almefen.Desktop.Resources.Text.Get("PrintTaxRate"), Almefen.Desktop.Resources.Text.Get("PrintLineTotal") } : new[] { Almefen.Desktop.Resources.Text.Get("Product_Designation"), Almefen.Desktop.Resources.Text.Get("StockQuantity"), Almefen.Desktop.Resources.Text.Get("SalesPriceShort"), Almefen.Desktop.Resources.Text.Get("PrintTaxRate"), Almefen.Desktop.Resources.Text.Get("PrintLineTotal") };
            double x = margin;
            // The header row is as tall as its tallest wrapped label plus 12 DIP of padding;
            // labels lose trailing spaces and asterisks before they are measured and drawn.
            double rowHeight = headers.Select((h, i) => Format(h.TrimEnd(' ', '*'), BodyWidth * Weights[i] - 8, true, 10).Height).Max() + 12;
            drawing.DrawRectangle(new SolidColorBrush(Color.FromRgb(235, 238, 244)), null, new Rect(margin, y, BodyWidth, rowHeight));
            for (int i = 0; i < headers.Length; i++)
            {
                drawing.DrawText(Format(headers[i].TrimEnd(' ', '*'), BodyWidth * Weights[i] - 8, true, 10), new Point(x + 4, y + 6)); x += BodyWidth * Weights[i];
            }
            y += rowHeight + 4;
        }
        private void Row(SalesLine line)
        {
            string quantity = line.Quantity.ToString("0.######", CultureInfo.CurrentCulture), price = Money(line.UnitPrice), tax = line.TaxRate.ToString("0.######", CultureInfo.CurrentCulture) + " %", total = Money(line.Total);
            // Discount and allocated freight are appended on extra lines only when non-zero, so
            // they wrap inside the designation cell.
            string designation = line.DesignationSnapshot + (line.Discount != 0 ? "\n" + Almefen.Desktop.Resources.Text.Get("PrintDiscount") + " : " + Money(line.Discount) : "") + (line.AllocatedFreight != 0 ? "\n" + Almefen.Desktop.Resources.Text.Get("PrintAllocatedFreight") + " : " + Money(line.AllocatedFreight) : "");
            // Receipts print each line as three paragraphs instead of columns, and each paragraph
            // can break across pages on its own.
            if (Ticket)
            {
                Paragraph((template.ShowReference ? Identifier(line.ReferenceSnapshot) + " · " : "") + designation, true);
                Paragraph(quantity + " × " + price + " · " + Almefen.Desktop.Resources.Text.Get("PrintTaxRate") + " " + tax);
                Paragraph(Almefen.Desktop.Resources.Text.Get("PrintLineTotal") + " : " + total + " " + data.Document.Currency, true);
                y += 4; return;
            }
            var values = template.ShowReference ? new[] { Identifier(line.ReferenceSnapshot), designation, quantity, price, tax, total } : new[] { designation, quantity, price, tax, total };
            while (values.Any(value => value.Length > 0))
            {
                // Needs three font sizes of room before placing any cell; otherwise it starts a
                // new page, which redraws the header.
                if (bottom - y < template.FontSize * 3) { NewPage(); continue; }
                double available = bottom - y;
                string[] chunk = new string[values.Length]; double height = 0;
                for (int i = 0; i < values.Length; i++)
                {
                    // Unlike Paragraph, this search starts at zero, so a cell that cannot fit even
                    // one character contributes an empty chunk and carries its whole text forward.
                    int low = 0, high = values[i].Length;
                    while (low < high)
                    {
                        int middle = (low + high + 1) / 2;
                        if (Format(values[i].Substring(0, middle), BodyWidth * Weights[i] - 8).Height <= available - 8) low = middle;
                        else high = middle - 1;
                    }
                    if (low > 0 && low < values[i].Length && char.IsHighSurrogate(values[i][low - 1])) low--;
                    chunk[i] = values[i].Substring(0, low); values[i] = values[i].Substring(0, 0) + values[i].Substring(low);
                    // The row is as tall as its tallest chunk plus 8 DIP, so all cells share one
                    // separator line.
                    height = Math.Max(height, Format(chunk[i], BodyWidth * Weights[i] - 8).Height + 8);
                }
                double x = margin;
                for (int i = 0; i < chunk.Length; i++)
                {
                    drawing.DrawText(Format(chunk[i], BodyWidth * Weights[i] - 8), new Point(x + 4, y + 4)); x += BodyWidth * Weights[i];
                }
                drawing.DrawLine(new Pen(Brushes.LightGray, .5), new Point(margin, y + height), new Point(width - margin, y + height));
                y += height + 2;
                // While any cell still has text, the row continues on a new page until every cell
                // is emptied.
                if (values.Any(value => value.Length > 0)) NewPage();
            }
        }
        private void Logo()
        {
            if (!template.ShowLogo || string.IsNullOrEmpty(data.LogoPath)) return;
            try
            {
                var logos = Path.GetFullPath(Path.Combine(workspace, "Assets", "logos")); var path = Path.GetFullPath(Path.Combine(workspace, data.LogoPath.Replace('/', Path.DirectorySeparatorChar)));
                // The resolved path must lie inside the workspace's Assets/logos folder, and
                // appending the separator stops a sibling folder whose name only starts with
                // "logos" from passing; missing files and files over 5 MiB are skipped.
                if (!path.StartsWith(logos + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(path) || new FileInfo(path).Length > 5L * 1024 * 1024) return;
                using (var stream = File.OpenRead(path))
                {
                    // OnLoad reads the whole image before the stream is disposed, decoding is
                    // limited to 256 pixels wide, and Freeze makes the bitmap read-only.
                    var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 256; image.StreamSource = stream; image.EndInit(); image.Freeze();
                    // Scales the logo to fit inside min(120, half the body width) by 60 DIP while
                    // keeping its aspect ratio; e.g. a 256 × 128 pixel logo gets scale 0.469 and
                    // is drawn 120 × 60.
                    double maxWidth = Math.Min(120, BodyWidth / 2), maxHeight = 60, scale = Math.Min(maxWidth / image.PixelWidth, maxHeight / image.PixelHeight);
                    double drawWidth = image.PixelWidth * scale, drawHeight = image.PixelHeight * scale;
                    drawing.DrawImage(image, new Rect(margin, y, drawWidth, drawHeight)); y += drawHeight + 8;
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is NotSupportedException || ex is System.IO.FileFormatException || ex is UnauthorizedAccessException) { System.Diagnostics.Trace.WriteLine(ex); }
        }
        public IReadOnlyList<CommercialPrintPage> Build()
        {
            // Results are cached, so a second call returns the same pages without drawing again.
            if (pages.Count > 0) return pages;
            NewPage(); Logo();
            Paragraph(data.CompanyName, true, Ticket ? template.FontSize + 1 : 16);
            Paragraph(data.CompanyDetails);
            Paragraph(template.Header);
            Paragraph(Identifier(data.Document.DocumentDate.ToString("yyyy-MM-dd")) + " · " + data.Document.Currency);
            Paragraph(Almefen.Desktop.Resources.Text.Get(DocumentKinds.IsPurchase(data.Document.Kind) ? "PurchaseSupplier" : "SalesCustomer") + " : " + data.PartyName, true);
            Paragraph(data.PartyDetails);
            if (data.Document.DueDate.HasValue) Paragraph(Almefen.Desktop.Resources.Text.Get("PrintDue") + " : " + Identifier(data.Document.DueDate.Value.ToString("yyyy-MM-dd")));
            if (!string.IsNullOrEmpty(data.Document.SupplierReference)) Paragraph(Almefen.Desktop.Resources.Text.Get("PrintSupplierReference") + " : " + Identifier(data.Document.SupplierReference));
            // Sets table before the rows so page breaks inside them repeat the header; with less
            // than 70 DIP of room, the header goes straight to a new page, where NewPage draws it.
            y += 8; table = true; if (!Ticket) { if (bottom - y < 70) NewPage(); else TableHeader(); }
            // Lines print in Position order, not list order.
            foreach (var line in data.Document.Lines.OrderBy(l => l.Position)) Row(line);
            // Clears table so totals and notes that spill onto another page get no column header.
            table = false; y += 16;
            var document = data.Document;
            Paragraph(Almefen.Desktop.Resources.Text.Get("PrintSubtotal") + " : " + Money(document.Subtotal) + " " + document.Currency);
            if (document.Discount != 0) Paragraph(Almefen.Desktop.Resources.Text.Get("PrintDiscount") + " : " + Money(document.Discount) + " " + document.Currency);
            if (document.FreightSubtotal != 0) Paragraph(Almefen.Desktop.Resources.Text.Get("PrintFreight") + " : " + Money(document.FreightSubtotal) + " " + document.Currency);
            foreach (var tax in data.Taxes) Paragraph(Almefen.Desktop.Resources.Text.Get("PrintTaxRate") + " " + tax.Rate.ToString("0.######", CultureInfo.CurrentCulture) + " % : " + Money(tax.Tax) + " " + document.Currency);
            Paragraph(Almefen.Desktop.Resources.Text.Get("PrintTaxTotal") + " : " + Money(document.Tax) + " " + document.Currency);
            Paragraph(Almefen.Desktop.Resources.Text.Get("PrintGrandTotal") + " : " + Money(document.Total) + " " + document.Currency, true, Ticket ? template.FontSize + 2 : 16);
            Paragraph(document.Notes);
            Paragraph(template.Footer);
            // Passes true so only the final page of a receipt is shortened.
            FinishPage(true);
            return pages;
        }
        public static IEnumerable<ReportRasterPage> Raster(IEnumerable<CommercialPrintPage> pages)
        {
            foreach (var page in pages)
            {
                // Renders at 192 DPI, twice the 96 DIP scale, so an A4 page of 793.7 DIP becomes
                // 1588 pixels wide.
                var bitmap = new RenderTargetBitmap((int)Math.Ceiling(page.Size.Width * 2), (int)Math.Ceiling(page.Size.Height * 2), 192, 192, PixelFormats.Pbgra32);
                bitmap.Render(page.Visual);
                var encoder = new JpegBitmapEncoder { QualityLevel = 96 };
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                byte[] bytes;
                using (var stream = new MemoryStream()) { encoder.Save(stream); bytes = stream.ToArray(); }
                // Sizes in points are DIP × 0.75 (72/96), e.g. 793.7 DIP gives about 595.3 points;
                // pages are encoded lazily, one per enumeration step.
                yield return new ReportRasterPage { Jpeg = bytes, PixelWidth = bitmap.PixelWidth, PixelHeight = bitmap.PixelHeight, WidthPoints = page.Size.Width * 0.75, HeightPoints = page.Size.Height * 0.75 };
            }
        }
    }
}
