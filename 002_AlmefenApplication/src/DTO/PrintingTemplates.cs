/*
 * Print layout settings. PrintTemplate describes the paper, margins, font size, accent colour,
 * header and footer text and two display toggles. PrintingSettings stores the saved templates and
 * a default id, and PrintDocumentData bundles a sales document with company and party texts, a
 * logo path and taxes grouped by rate.
 */
using System.Collections.Generic;

namespace Almefen.Application.DTO
{
    public sealed class PrintTemplate
    {
        /// <summary>
        /// True only when Id starts with "standard-" in a case-sensitive ordinal comparison,
        /// whatever the other properties hold. A null Id gives false.
        /// </summary>
        public bool IsStandard => Id != null && Id.StartsWith("standard-", System.StringComparison.Ordinal);
        public string Id { get; set; } = "standard-A4";
        public string Name { get; set; } = "A4";
        /// <summary>
        /// Paper has no initializer, so it holds PrintPaper's zero value.
        /// </summary>
        public PrintPaper Paper { get; set; }
        public double MarginMm { get; set; } = 10;
        public double FontSize { get; set; } = 11;
        public string Accent { get; set; } = "#1C2B42";
        public string Header { get; set; } = "";
        public string Footer { get; set; } = "";
        public bool ShowLogo { get; set; } = true;
        public bool ShowReference { get; set; } = true;
        /// <summary>
        /// One standard template per PrintPaper value; papers from Ticket80 upward in enum order get 3 mm
        /// margins and font size 10, the rest 10 mm and 11.
        /// </summary>
        public static IReadOnlyList<PrintTemplate> Standards => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<PrintPaper>(System.Enum.GetValues(typeof(PrintPaper))), p => new PrintTemplate { Id = "standard-" + p, Name = p.ToString(), Paper = p, MarginMm = p >= PrintPaper.Ticket80 ? 3 : 10, FontSize = p >= PrintPaper.Ticket80 ? 10 : 11 }));
    }

    public sealed class PrintingSettings
    {
        public int Version { get; set; } = 1;
        public string DefaultId { get; set; } = "standard-A4";
        /// <summary>
        /// Templates starts empty, and DefaultId refers to a template by its Id.
        /// </summary>
        public List<PrintTemplate> Templates { get; set; } = new();
    }

    public sealed class PrintDocumentData
    {
        public SalesDocument Document { get; set; } = null!;
        public string CompanyName { get; set; }
        public string CompanyDetails { get; set; }
        public string PartyName { get; set; }
        public string PartyDetails { get; set; }
        public string LogoPath { get; set; }
        public IReadOnlyList<PrintTaxGroup> Taxes { get; set; }
    }

    public sealed class PrintTaxGroup
    {
        public decimal Rate { get; set; }
        public decimal Tax { get; set; }
    }
}
