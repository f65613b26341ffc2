/*
 * Holds the descriptive data for a report export: title, basis, scope, column headers, and a
 * Format callback that turns a column and a cell value into display text.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using BclEncoding=System.Text.Encoding;
using Almefen.Application.DTO;
namespace Almefen.Infrastructure.Reports {
public sealed class ReportExportInfo { public string Title { get; set; } public string Basis { get; set; } public string Scope { get; set; } public IReadOnlyList<string> Headers { get; set; } public Func<ReportColumn,object,string> Format { get; set; } }
}
