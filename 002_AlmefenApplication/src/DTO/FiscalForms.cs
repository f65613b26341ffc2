/*
 * Data for filling a fiscal form. A draft holds the form code, year, period, a digest of its
 * source and of its template, and one field per form entry with its page, label, value and review
 * flags. Controls report a message with a pass or fail result, and choices list the available
 * forms by code, name and regime.
 */
using System;
using System.Collections.Generic;

namespace Almefen.Application.DTO
{
    public sealed class FiscalFormField
    {
        public string Name { get; set; }
        public int Page { get; set; }
        public string Label { get; set; }
        public string Value { get; set; } = "";
        /// <summary>
        /// Reviewed and NotApplicable are independent flags, and both are false when the field is
        /// created.
        /// </summary>
        public bool Reviewed { get; set; }
        public bool NotApplicable { get; set; }
    }

    public sealed class FiscalFormDraft
    {
        /// <summary>
        /// A new draft takes code "G2" and the current year. PeriodFrom and PeriodUntil stay at
        /// DateTime.MinValue until they are set.
        /// </summary>
        public string Code { get; set; } = "G2";
        public int Year { get; set; } = DateTime.Today.Year;
        public DateTime PeriodFrom { get; set; }
        public DateTime PeriodUntil { get; set; }
        public string SourceDigest { get; set; }
        public string TemplateDigest { get; set; }
        public List<FiscalFormField> Fields { get; set; } = new();
    }

    public sealed class FiscalControl
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public bool Passed { get; set; }
    }

    public sealed class FiscalFormChoice
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Regime { get; set; }
    }
}
