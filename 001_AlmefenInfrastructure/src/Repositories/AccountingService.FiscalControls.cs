/*
 * Runs pre-filing checks on a draft tax declaration and bundles the results for a reviewer.
 * FiscalControls validates the draft and then adds one pass/fail FiscalControl per check. The
 * checks cover the period shape for the form code, whether the period has ended, the field review
 * flags, the identifiers on Company row 1 and any draft entries in the period. G2 drafts also get
 * cross-total and book checks, and G50Ter drafts have their salary-tax fields recomputed by
 * PrefillSalaryTax from validated payroll records. FiscalReviewPackage runs those controls and
 * packs them with the draft and a preview PDF, and failing controls do not stop the export.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain;
using Almefen.Infrastructure.SQLite;
using Almefen.Infrastructure.Reports;

namespace Almefen.Infrastructure.Repositories
{
    public sealed partial class AccountingService : IAccountingService
    {
        private sealed class CarryRow
        {
            public long? Branch; public string Account, Auxiliary; public decimal Amount;
        }

        /// <summary>
        /// Fills only the quarter that contains draft.PeriodFrom. The other quarters' TaxableQ and
        /// IrgQ fields are left untouched.
        /// </summary>
        private void PrefillSalaryTax(FiscalFormDraft draft)
        {
            using (SQLiteConnection connection = factory.Open(true, false))
            {
                List<PayrollRecord> payrolls = new List<PayrollRecord>();
                using (SQLiteCommand command = SqliteCommands.Create(connection, "SELECT Payload FROM BusinessRecord WHERE Kind='Payroll' AND State='Validated'", null))
                {
                    // Every validated payroll row is deserialized from its JSON payload, and the
                    // year filter is applied afterwards in memory.
                    using (SQLiteDataReader reader = command.ExecuteReader()) while (reader.Read()) { PayrollRecord item = JsonConvert.DeserializeObject<PayrollRecord>(reader.GetString(0)); if (item.Input.Year == draft.Year) payrolls.Add(item); }
                }
                // With PeriodFrom in July, (7-1)/3+1 = 3, so TaxableQ3 and IrgQ3 get the Taxable
                // and Irg sums of payrolls with Input.Month 7 to 9. A quarter with no payroll
                // still gets a sum of zero.
                for (int quarter = 1; quarter <= 4; quarter++) if (quarter == (draft.PeriodFrom.Month - 1) / 3 + 1)
                {
                    FiscalField(draft, "TaxableQ" + quarter, payrolls.Where(p => (p.Input.Month - 1) / 3 + 1 == quarter).Sum(p => p.Taxable));
                    FiscalField(draft, "IrgQ" + quarter, payrolls.Where(p => (p.Input.Month - 1) / 3 + 1 == quarter).Sum(p => p.Irg));
                }
            }
        }
        public IReadOnlyList<FiscalControl> FiscalControls(FiscalFormDraft draft)
        {
            // Validation runs before any control is recorded.
            ValidateFiscalDraft(draft, false);
            List<FiscalControl> controls = new List<FiscalControl>();
            Action<string, string, bool> check = (code, message, passed) => controls.Add(new FiscalControl { Code = code, Message = message, Passed = passed });
            // Every code other than G50 and G50Ter is treated as annual.
            bool annualForm = draft.Code != "G50" && draft.Code != "G50Ter";
            // This is the base rule for all codes: both ends fall in draft.Year, the period runs
            // from the 1st of a month to the last day of a month, and it is not reversed.
            bool covered = draft.PeriodFrom.Year == draft.Year && draft.PeriodUntil.Year == draft.Year && draft.PeriodFrom <= draft.PeriodUntil && draft.PeriodFrom.Day == 1 && draft.PeriodUntil.Day == DateTime.DaysInMonth(draft.Year, draft.PeriodUntil.Month);
            // Annual forms need 1 January to 31 December, and G50 needs a single month. G50Ter
            // needs a calendar quarter, so 1 April to 30 June passes but 1 May to 31 July fails
            // because (5-1)%3 is 1.
            if (annualForm) covered = covered && draft.PeriodFrom.Month == 1 && draft.PeriodUntil.Month == 12; else if (draft.Code == "G50") covered = covered && draft.PeriodFrom.Month == draft.PeriodUntil.Month; else covered = covered && (draft.PeriodFrom.Month - 1) % 3 == 0 && draft.PeriodUntil.Month == draft.PeriodFrom.Month + 2;
            check("FiscalPeriodInvalid", "FiscalPeriodInvalid", covered);
            // G12 is exempt. For other codes the comparison is strict, so a period ending today
            // fails.
            check("FiscalPeriodNotEnded", "FiscalPeriodNotEnded", draft.Code == "G12" || draft.PeriodUntil < DateTime.Today);
            // Each field must be reviewed, and NotApplicable must be set exactly when the value is
            // null or empty. An empty field list passes.
            check("FiscalFieldsNotReviewed", "FiscalFieldsNotReviewed", draft.Fields.All(f => f.Reviewed && (string.IsNullOrEmpty(f.Value) ? f.NotApplicable : !f.NotApplicable)));
            using (SQLiteConnection connection = factory.Open(true, false))
            {
                // Both identifiers come from Company row Id=1. The NIF must have 15 to 20 digits
                // and the NIN exactly 18.
                check("FiscalNifRequired", "FiscalNifRequired", Regex.IsMatch(Convert.ToString(CatalogSql.Scalar(connection, null, "SELECT NIF FROM Company WHERE Id=1")), "^[0-9]{15,20}$"));
                check("FiscalNinRequired", "FiscalNinRequired", Regex.IsMatch(Convert.ToString(CatalogSql.Scalar(connection, null, "SELECT NIN FROM Company WHERE Id=1")), "^[0-9]{18}$"));
                // Both period bounds are inclusive, and a single draft entry in the period fails
                // the check.
                check("FiscalDraftEntries", "FiscalDraftEntries", N(connection, null, "SELECT COUNT(*) FROM AccountingEntry WHERE State='Draft' AND Date>=@p0 AND Date<=@p1", Date(draft.PeriodFrom), Date(draft.PeriodUntil)) == 0);
            }
            // Fields missing from the draft are skipped and add no control. NIFBIS is compared
            // with the NIF column. SingleOrDefault throws if a name appears twice.
            using (SQLiteConnection connection = factory.Open(true, false)) foreach (string name in new[] { "NIF", "NIFBIS", "NIN" })
            {
                FiscalFormField item = draft.Fields.SingleOrDefault(f => f.Name == name);
                if (item == null) continue;
                string value = Convert.ToString(CatalogSql.Scalar(connection, null, "SELECT " + (name == "NIN" ? "NIN" : "NIF") + " FROM Company WHERE Id=1"));
                check("Identity:" + name, "FiscalIdentityMismatch", item.Value == value && !item.NotApplicable);
            }
            if (draft.Code == "G2")
            {
                // Returns null for a missing field, and 0 for a not-applicable empty one.
                // Otherwise a comma becomes a dot and only a sign and a decimal point are allowed.
                // For example, "1234,50" gives 1234.50, while "1 234" and "1.234" (three decimals)
                // give null.
                Func<string, decimal?> number = name =>
                {
                    FiscalFormField f = draft.Fields.SingleOrDefault(x => x.Name == name);
                    if (f == null) return null;
                    if (f.NotApplicable && string.IsNullOrEmpty(f.Value)) return 0;
                    decimal value;
                    if (!decimal.TryParse((f.Value ?? "").Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) || decimal.Round(value, 2) != value) return null;
                    return value;
                };
                // Passes only when the target and every part parse and the parts sum exactly to
                // the target.
                Action<string, string[]> total = (targetName, parts) =>
                {
                    decimal? expected = number(targetName);
                    decimal?[] values = parts.Select(number).ToArray();
                    check("G2:" + targetName, "FiscalArithmeticInvalid", expected.HasValue && values.All(v => v.HasValue) && expected.Value == values.Sum(v => v.Value));
                };
                string[] rows = { "1", "2", "4", "5", "6", "7", "8", "10", "11", "12", "13", "14" };
                // For example, totala must equal a1+a2+a4+a5+a6+a7+a8+a10+...+a14, with no a3 or
                // a9.
                foreach (string column in new[] { "a", "b", "c", "d" }) total("total" + column, rows.Select(r => column + r).ToArray());
                // The empty suffix names the bare column field, so totale sums e, e2, e3, e4, e5,
                // e7 and e8.
                foreach (string column in new[] { "e", "f", "j", "k" }) total("total" + column, new[] { "", "2", "3", "4", "5", "7", "8" }.Select(r => column + r).ToArray());
                // Pairs a with e, b with f, c with j and d with k, so totalae must equal totala +
                // totale.
                foreach (string column in new[] { "a", "b", "c", "d" })
                {
                    string internalColumn = column == "a" ? "e" : column == "b" ? "f" : column == "c" ? "j" : "k";
                    total("total" + column + internalColumn, new[] { "total" + column, "total" + internalColumn });
                }
                // Columns g and m sum the bare field plus suffixes 1 to 6, and columns n, o, p and
                // s sum the bare field plus suffixes 1 to 3.
                foreach (string[] group in new[] { new[] { "g", "m" }, new[] { "n", "o" }, new[] { "p", "s" } }) foreach (string column in group) total("total" + column, (column == "g" || column == "m" ? new[] { "", "1", "2", "3", "4", "5", "6" } : new[] { "", "1", "2", "3" }).Select(r => column + r).ToArray());
                total("totalgnp", new[] { "totalg", "totaln", "totalp" });
                total("totalmos", new[] { "totalm", "totalo", "totals" });
                // totalcj and totaldk are read as entered, since no total check above derives
                // them.
                decimal? assets = number("totalcj"); decimal? ownFunds = number("totalgnp"); decimal? liabilitiesAndOwnFunds = number("totaldk"); decimal? comparative = number("totalmos");
                // With lifted decimal? equality two nulls compare equal, so only the asset side is
                // required to parse.
                check("G2:equilibrium", "FiscalBalanceMismatch", assets.HasValue && assets == ownFunds && liabilitiesAndOwnFunds == comparative);
                // Single throws unless the balance statement has exactly one row with this label.
                StatementRow assetTotal = Statements(draft.Year, "balance").Single(r => r.Label == "Total général actif");
                // totalcj must match that row's Current, and totaldk its Previous. g5 and R must
                // equal Result(draft.Year), and m5 and RE must equal Result(draft.Year - 1).
                check("G2:source", "FiscalBookMismatch", assets == assetTotal.Current && liabilitiesAndOwnFunds == assetTotal.Previous && number("g5") == Result(draft.Year) && number("m5") == Result(draft.Year - 1) && number("R") == Result(draft.Year) && number("RE") == Result(draft.Year - 1));
                foreach (string column in rows)
                {
                    // For example, a1 = 1000 and b1 = 250 require c1 = 750. A missing c field
                    // fails the check.
                    check("G2:net" + column, "FiscalArithmeticInvalid", number("a" + column).HasValue && number("b" + column).HasValue && number("c" + column) == (number("a" + column) - number("b" + column)));
                }
            }
            if (draft.Code == "G50Ter")
            {
                // The prefill runs on a copy that holds only the official field names, so the
                // reviewer's draft is never overwritten.
                FiscalFormDraft fixture = new FiscalFormDraft { Code = draft.Code, Year = draft.Year, PeriodFrom = draft.PeriodFrom, PeriodUntil = draft.PeriodUntil, Fields = OfficialFiscalPdf.Fields(draft.Code).Select(f => new FiscalFormField { Name = f.Name }).ToList() };
                PrefillSalaryTax(fixture);
                foreach (FiscalFormField field in fixture.Fields.Where(f => f.Value != ""))
                {
                    // Single throws if the draft lacks a field that the prefill filled.
                    FiscalFormField item = draft.Fields.Single(f => f.Name == field.Name); decimal value;
                    // The draft value uses the same comma-to-dot parsing as G2 but without the
                    // two-decimal rule, so "1500,00" matches a prefilled "1500".
                    check("G50Ter:" + field.Name, "FiscalPayrollMismatch", decimal.TryParse((item.Value ?? "").Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) && value == decimal.Parse(field.Value, CultureInfo.InvariantCulture));
                }
            }
            return controls;
        }
        public byte[] FiscalReviewPackage(FiscalFormDraft draft)
        {
            // Called before any control runs or any file is built.
            WriteRight("ExportReports");
            IReadOnlyList<FiscalControl> controls = FiscalControls(draft);
            // The package is built whatever the controls report. Failures only appear in the JSON
            // beside the draft.
            return ReviewPackage.Create(new[]
            {
                new DeclarationFile { Name = draft.Code + "-BROUILLON.pdf", Bytes = PreviewFiscalForm(draft) },
                ReviewPackage.Json("champs-et-controles.json", new { draft, controls }),
                ReviewPackage.Readme("Contrôler l’identité, le régime, la période, les comptes, les bases et les taux. Les cellules non préremplies nécessitent un examen professionnel. L’avis et sa preuve doivent être joints avant l’archive définitive. Aucun paiement ni dépôt n’est réalisé par cet export." )
            });
        }
    }
}
