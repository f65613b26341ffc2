/*
 * Builds a yearly employee salary declaration as two fixed-width text files from a
 * CnasDeclaration. Generate validates the declaration, then writes one 194-byte row per employee
 * and one 216-byte employer summary. The private helpers each format one field and throw an
 * ArgumentException on bad input, so a declaration either yields both files or none. Both files
 * use a single-byte encoding that throws instead of substituting characters, and the byte counts
 * are checked after assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Almefen.Application.DTO;

public sealed class CnasDeclaration
{
    public int Year { get; set; } = DateTime.Today.Year;
    public string EmployerNumber { get; set; } = ""; public string Centre { get; set; } = "";
    public string Designation { get; set; } = ""; public string LegalName { get; set; } = ""; public string Address { get; set; } = "";
    public string Type { get; set; } = "N"; public List<CnasEmployee> Employees { get; set; } = new();
}
public sealed class CnasEmployee
{
    public string SocialNumber { get; set; } = ""; public string LastName { get; set; } = ""; public string FirstName { get; set; } = ""; public DateTime BirthDate { get; set; }
    public string Unit1 { get; set; } = "M"; public int? Duration1 { get; set; } public decimal Salary1 { get; set; }
    public string Unit2 { get; set; } = "M"; public int? Duration2 { get; set; } public decimal Salary2 { get; set; }
    public string Unit3 { get; set; } = "M"; public int? Duration3 { get; set; } public decimal Salary3 { get; set; }
    public string Unit4 { get; set; } = "M"; public int? Duration4 { get; set; } public decimal Salary4 { get; set; }
    /// <summary>
    /// Annual is the sum of the four period salaries, computed again each time the row and the
    /// summary totals are built.
    /// </summary>
    public decimal Annual => Salary1 + Salary2 + Salary3 + Salary4;
    public DateTime Start { get; set; } public DateTime? End { get; set; } public string EmployeeId { get; set; }
    public string Observation { get; set; } = "";
}
public sealed class DeclarationFile { public string Name { get; set; } public byte[] Bytes { get; set; } }

public static class CnasDasFormat
{
    public const string Source = "https://teledeclaration.cnas.dz/pdf/Guide%20TELE-DECLARATION.pdf";
    static readonly Encoding Encoding = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
    static string Digits(string v, int n) => Regex.IsMatch(v ?? "", "^[0-9]{" + n + "}$") ? v : throw new ArgumentException("CnasIdentifiersInvalid");
    /// <summary>
    /// Number zero-pads a non-negative value to width n, so 42 at width 6 gives 000042; it throws
    /// if the value has more digits than fit.
    /// </summary>
    static string Number(long value, int n) { if (value < 0) throw new ArgumentException("CnasAmountInvalid"); var s = value.ToString(System.Globalization.CultureInfo.InvariantCulture); if (s.Length > n) throw new ArgumentException("CnasAmountInvalid"); return s.PadLeft(n, '0'); }
    /// <summary>
    /// Money writes cents without a decimal point: 1234.50 becomes 123450 and, at width 10,
    /// 0000123450. Negative values, values with more than two decimals and values over one trillion
    /// are refused.
    /// </summary>
    static string Money(decimal value, int n) { if (value < 0 || value > 1000000000000m || decimal.Round(value, 2) != value) throw new ArgumentException("CnasAmountInvalid"); return Number((long)(value * 100), n); }
    static string Text(string v, int n, bool required = true)
    {
        // Text rejects null, overlong and control-containing values, and blank ones when required,
        // then checks the encoded byte count, so characters the encoding cannot represent also
        // fail; it pads with spaces to exactly n.
        if (v is null || v.Length > n || v.Any(char.IsControl) || (required && string.IsNullOrWhiteSpace(v))) throw new ArgumentException("CnasTextInvalid");
        try { if (Encoding.GetByteCount(v) > n) throw new ArgumentException("CnasTextInvalid"); }
        catch (EncoderFallbackException) { throw new ArgumentException("CnasTextInvalid"); }
        return v.PadRight(n, ' ');
    }
    /// <summary>
    /// Duration needs a value from 0 to 999 and a unit of M, J or H, with M limited to 3, and zero
    /// is refused when the period has a salary; 3 with M gives 003M, four characters.
    /// </summary>
    static string Duration(int? value, string unit, decimal salary) => value is null
        || value < 0 || value > 999 || !new[] { "M", "J", "H" }.Contains(unit) || unit == "M" && value > 3 || (salary > 0 && value == 0) ? throw new ArgumentException("CnasDurationInvalid") : Number(value.Value, 3) + unit;
    public static IReadOnlyList<DeclarationFile> Generate(CnasDeclaration declaration)
    {
        if (declaration is null || declaration.Year < 2000 || declaration.Year > 2099 || !new[] { "N", "C" }.Contains(declaration.Type) || declaration.Employees is null || declaration.Employees.Count > 999999 || declaration.Employees.Any(e => e is null)) throw new ArgumentException("CnasDeclarationInvalid");
        var employer = Digits(declaration.EmployerNumber, 10); var year = declaration.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The centre is only validated here; the summary line appends the raw string, which by
        // then has five digits.
        Digits(declaration.Centre, 5);
        // Social numbers must be unique, compared as given.
        if (declaration.Employees.Select(e => e.SocialNumber).Distinct().Count() != declaration.Employees.Count) throw new ArgumentException("CnasDuplicateEmployee");
        var rows = new StringBuilder(); int line = 0;
        foreach (var employee in declaration.Employees)
        {
            // Birth must be from 1900 and strictly before start, and start between 1900 and the
            // declaration year; an end, if set, must be no earlier than start and not after that
            // year.
            if (employee is null || employee.BirthDate.Year < 1900 || employee.BirthDate.Date >= employee.Start.Date || employee.Start.Year < 1900 || employee.Start.Year > declaration.Year || (employee.End.HasValue && (employee.End.Value < employee.Start || employee.End.Value.Year > declaration.Year))) throw new ArgumentException("CnasDatesInvalid");
            // Widths add up to 10+4+6+12+25+25+8+4×14+12+8+8+20 = 194, so any drift in a helper
            // trips the byte-count check below. ++line numbers the rows from 000001.
            var row = employer + year + Number(++line, 6) + Digits(employee.SocialNumber, 12) + Text(employee.LastName, 25) + Text(employee.FirstName, 25) + employee.BirthDate.ToString("ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture)
                + Duration(employee.Duration1, employee.Unit1, employee.Salary1) + Money(employee.Salary1, 10) + Duration(employee.Duration2, employee.Unit2, employee.Salary2) + Money(employee.Salary2, 10)
                + Duration(employee.Duration3, employee.Unit3, employee.Salary3) + Money(employee.Salary3, 10) + Duration(employee.Duration4, employee.Unit4, employee.Salary4) + Money(employee.Salary4, 10)
                + Money(employee.Annual, 12) + employee.Start.ToString("ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture) + (employee.End is null ? new string(' ', 8) : employee.End.Value.ToString("ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture))
                + Text(employee.Observation, 20, false);
            if (Encoding.GetByteCount(row) != 194) throw new InvalidOperationException("CnasFormatInvalid"); rows.Append(row).Append("\r\n");
        }
        // Summary widths are 10+1+4+5+30+30+50, plus five 16-wide totals and a 6-wide count,
        // giving 216.
        var declared = employer + declaration.Type + year + declaration.Centre + Text(declaration.Designation, 30) + Text(declaration.LegalName, 30) + Text(declaration.Address, 50)
            + Money(declaration.Employees.Sum(e => e.Salary1), 16) + Money(declaration.Employees.Sum(e => e.Salary2), 16) + Money(declaration.Employees.Sum(e => e.Salary3), 16)
            + Money(declaration.Employees.Sum(e => e.Salary4), 16) + Money(declaration.Employees.Sum(e => e.Annual), 16) + Number(declaration.Employees.Count, 6);
        if (Encoding.GetByteCount(declared) != 216) throw new InvalidOperationException("CnasFormatInvalid");
        // Names use the year's last two digits, so 2024 gives D24E for the summary and D24S for
        // the rows, each followed by the employer number.
        var stem = "D" + (declaration.Year % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        return new[] { new DeclarationFile { Name = stem + "E" + employer + ".TXT", Bytes = Encoding.GetBytes(declared + "\r\n") },
            new DeclarationFile { Name = stem + "S" + employer + ".TXT", Bytes = Encoding.GetBytes(rows.ToString()) } };
    }
}
