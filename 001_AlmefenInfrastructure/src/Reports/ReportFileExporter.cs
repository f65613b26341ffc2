/*
 * Writes every row of a report snapshot to a CSV or XLSX stream: title, basis and scope first,
 * then the headers, the rows and the totals line. Pages of 100 rows are read from the one frozen
 * snapshot, so the file matches a single moment. Text comes from info.Format; in XLSX, money and
 * quantity cells are written as numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;

namespace Almefen.Infrastructure.Reports
{
    public static class ReportFileExporter
    {
        /// <summary>Semicolon-separated UTF-8 with a byte order mark, as spreadsheet programs in French locales expect.</summary>
        public static void Csv(IReportSnapshot snapshot, Stream stream, ReportExportInfo info)
        {
            // Passing true for leaveOpen means disposing the writer flushes the lines but leaves
            // the caller's stream open for the caller to close.
            using (var writer = new StreamWriter(stream, new UTF8Encoding(true), 4096, true))
                foreach (var line in Lines(snapshot, info))
                    writer.Write(string.Join(";", line.Select(cell => Quote(cell.Text))) + "\r\n");
        }

        public static void Excel(IReportSnapshot snapshot, Stream stream, ReportExportInfo info)
        {
            // The archive also leaves the caller's stream open. Disposing it at the end of the
            // block is what writes the zip directory, so the stream is not a complete file before
            // then.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                // These four fixed parts link the package to the workbook and the workbook to its
                // single sheet. Their part names must match the entry name used for the sheet
                // below.
                Entry(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                Entry(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Entry(zip, "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Rapport\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Entry(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                // The whole sheet is built in memory and written as the last entry, after every
                // line has been read.
                var sheet = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
                foreach (var line in Lines(snapshot, info))
                {
                    sheet.Append("<row>");
                    // Numbers are written with the invariant culture, so the decimal separator is
                    // always a point. Text goes in as an escaped inline string, and xml:space
                    // keeps leading and trailing spaces.
                    foreach (var cell in line)
                        sheet.Append(cell.Number.HasValue
                            ? "<c><v>" + cell.Number.Value.ToString(CultureInfo.InvariantCulture) + "</v></c>"
                            : "<c t=\"inlineStr\"><is><t xml:space=\"preserve\">" + SecurityElement.Escape(cell.Text) + "</t></is></c>");
                    sheet.Append("</row>");
                }
                Entry(zip, "xl/worksheets/sheet1.xml", sheet.Append("</sheetData></worksheet>").ToString());
            }
        }

        private struct Cell { public string Text; public decimal? Number; }

        /// <summary>
        /// This is a lazy iterator, so the snapshot is read page by page only as a writer consumes
        /// lines. Both formats share the same line layout: three info lines, a blank line, then the
        /// headers.
        /// </summary>
        private static IEnumerable<Cell[]> Lines(IReportSnapshot snapshot, ReportExportInfo info)
        {
            ReportResult result = null;
            yield return new[] { Text(info.Title) };
            yield return new[] { Text(info.Basis) };
            yield return new[] { Text(info.Scope) };
            yield return new[] { Text("") };
            yield return info.Headers.Select(Text).ToArray();
            // Paging stops once page times 100 reaches the total. For example, a total of 250
            // reads pages 1, 2 and 3, and a total of 0 reads page 1 only. The long cast keeps the
            // product from overflowing int.
            for (int page = 1; ; page++)
            {
                result = snapshot.Read(new PageRequest(page, 100));
                foreach (var row in result.Rows.Items)
                    yield return result.Columns.Select((column, i) => Value(column, row.Values[i], info)).ToArray();
                if ((long)page * 100 >= result.Rows.Total) break;
            }
            // The totals line uses the columns and totals of the last page read, and it is added
            // only when at least one total has a value.
            if (result.Totals != null && result.Totals.Any(t => t.HasValue))
                yield return result.Columns.Select((column, i) => result.Totals[i].HasValue ? Value(column, result.Totals[i], info) : Text("")).ToArray();
        }

        private static Cell Text(string value) => new Cell { Text = value ?? "" };

        /// <summary>
        /// Number is set only for non-null Money or Quantity values. Text always comes from
        /// info.Format, with null becoming empty.
        /// </summary>
        private static Cell Value(ReportColumn column, object value, ReportExportInfo info) => new Cell
        {
            Text = info.Format(column, value) ?? "",
            Number = value != null && (column.Kind == ReportValueKind.Money || column.Kind == ReportValueKind.Quantity) ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : (decimal?)null
        };

        /// <summary>
        /// A cell containing a semicolon, a quote, CR or LF is wrapped in quotes with its inner
        /// quotes doubled. For example, a"b becomes "a""b".
        /// </summary>
        private static string Quote(string value) =>
            value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

        private static void Entry(ZipArchive zip, string name, string xml)
        {
            // Each entry is UTF-8 without a byte order mark and starts with the XML declaration.
            // Disposing the writer closes the entry stream.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }
    }
}
