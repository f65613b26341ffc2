/*
 * Opens a stock report snapshot over the last thirty days after seven pieces are adjusted in, then
 * exports it to CSV and to an XLSX package. The CSV must start with a UTF-8 byte order mark, then
 * the title, basis and scope lines. The first worksheet of the workbook must hold the reference
 * and the quantity 7 as a number cell.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Infrastructure.Reports;
using Almefen.Infrastructure.Repositories;
using Xunit;

namespace Almefen.Tests;

public class ReportTests
{
    [Fact]
    public void StockReportIsExportedWholeToCsvAndXlsxFromOneSnapshot()
    {
        using var s = new StockTests.Stocked();
        s.Stock.Adjust(s.Request(s.Main, 7m));
        var reports = s.Workspace.Secured<IReportRepository>(new ReportRepository(s.Workspace.Sqlite));
        var today = reports.Today();
        using var snapshot = reports.Open(ReportKind.Stock, new ReportFilter { From = today.AddDays(-30), Until = today });
        // Only the columns are needed, and reading one row of the first page is enough to get
        // them.
        var columns = snapshot.Read(new PageRequest(1, 1)).Columns;
        var info = new ReportExportInfo { Title = "Stock", Basis = "Base", Scope = "Période", Headers = columns.Select(c => c.Key).ToArray(),
            Format = (c, v) => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) };

        var csv = new MemoryStream();
        ReportFileExporter.Csv(snapshot, csv, info);
        string text = new UTF8Encoding(true).GetString(csv.ToArray());
        Assert.StartsWith("\uFEFFStock\r\nBase\r\nPériode\r\n", text);
        Assert.Contains("S-001", text);

        var xlsx = new MemoryStream();
        ReportFileExporter.Excel(snapshot, xlsx, info);
        using var zip = new ZipArchive(new MemoryStream(xlsx.ToArray()));
        using var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open());
        string xml = sheet.ReadToEnd();
        Assert.Contains("S-001", xml);
        // The quantity must be a plain numeric cell, with or without trailing zero decimals.
        Assert.Matches("<c><v>7(\\.0+)?</v></c>", xml);
    }
}
