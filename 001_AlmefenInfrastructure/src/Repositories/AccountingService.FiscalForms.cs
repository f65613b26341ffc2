/*
 * Posts payment documents as vouchers, lists the tax forms a user may file, and builds and checks
 * prefilled drafts of those forms. ImportFinance reads customer payments, supplier payments and
 * expenses in a date window on the caller's connection and transaction, skips documents already
 * posted, and saves each remaining one as a two-line entry through SaveCore. FiscalForms filters
 * the form catalogue by company regime and payroll rights. FiscalSource gathers a data snapshot
 * that PrepareFiscalForm and ValidateFiscalDraft both digest. A draft stays valid only while that
 * digest and the template digest are unchanged.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using Almefen.Application.Contracts;
using Almefen.Application;
using Almefen.Application.DTO;
using Almefen.Domain;
using Almefen.Infrastructure.Reports;
using Almefen.Infrastructure.Security;
using Almefen.Infrastructure.SQLite;
using Newtonsoft.Json;

namespace Almefen.Infrastructure.Repositories
{
    public sealed partial class AccountingService : IAccountingService
    {
        /// <summary>
        /// Returns how many new entries were saved. Every query and SaveCore call uses the caller's
        /// transaction t.
        /// </summary>
        private int ImportFinance(SQLiteConnection c, SQLiteTransaction t, DateTime from, DateTime until)
        {
            security.Demand("ViewFinance");
            var n = 0;
            foreach (var k in new[] { "CustomerPayment", "SupplierPayment", "Expense" })
            {
                var customer = k == "CustomerPayment";
                var expense = k == "Expense";
                // SQL fragment for the counterparty column. For expenses the literal NULL makes
                // column 3 read as null.
                var party = expense ? "NULL" : customer ? "p.CustomerId" : "p.SupplierId";
                var rows = new List<Tuple<long,string,long,long?,bool,bool>>();
                // Only DZD amounts with two decimals are read, so dividing minor units by 100
                // below is exact. Rows are collected before posting, so the reader is closed
                // before the duplicate checks and SaveCore run on the same connection.
                using (var q = SqliteCommands.Create(c, "SELECT p.Id,p.DocumentDate,p.AmountMinor," + party
                    + ",m.AffectsCashRegister,p.ReversalOfId FROM " + k + " p JOIN PaymentMethod m ON m.Id=p.PaymentMethodId"
                    + " WHERE p.DocumentDate>=@f AND p.DocumentDate<=@u AND p.Currency='DZD' AND p.CurrencyDecimals=2", t))
                {
                    SqliteCommands.Add(q, "@f", Date(from)); SqliteCommands.Add(q, "@u", Date(until));
                    // Tuple items: 1 id, 2 date text, 3 amount in minor units, 4 counterparty id
                    // or null, 5 whether the method affects the cash register, 6 whether the
                    // document reverses another (ReversalOfId not null).
                    using (var r = q.ExecuteReader()) while (r.Read())
                        rows.Add(Tuple.Create(r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.IsDBNull(3) ? (long?)null : r.GetInt64(3),
                            r.GetInt32(4) == 1, !r.IsDBNull(5)));
                }
                foreach (var item in rows)
                {
                    // "Kind:Id", for example "CustomerPayment:42", serves as the entry's Source.
                    // Rerunning over overlapping dates skips documents that already have an entry.
                    var src = k + ":" + item.Item1;
                    if (N(c, t, "SELECT COUNT(*) FROM AccountingEntry WHERE Source=@p0", src) > 0) continue;
                    // For example, 12550 minor units becomes 125.50.
                    var m = (decimal)item.Item3 / 100m;
                    var cash = item.Item5 ? "530" : "512";
                    var account = expense ? "628" : customer ? "411" : "401";
                    // A customer payment debits treasury and credits 411. Supplier payments and
                    // expenses credit treasury and debit 401 or 628. For example, customer 7
                    // paying 125.50 by a cash-register method gives 530 debit 125.50 and 411 "C7"
                    // credit 125.50. A missing party id gives the suffix "COMPTANT".
                    var lines = new List<AccountingLine> { new AccountingLine { Account = cash,
                        Debit = customer ? m : decimal.Zero, Credit = customer ? decimal.Zero : m } };
                    lines.Add(new AccountingLine { Account = account, Auxiliary = expense ? ""
                        : (customer ? "C" : "F") + (item.Item4 == null ? "COMPTANT" : item.Item4.ToString()),
                        Debit = customer ? decimal.Zero : m, Credit = customer ? m : decimal.Zero });
                    // A reversal swaps debit and credit on both lines, so it posts against the
                    // original's direction. Its label is prefixed "Annulation ".
                    if (item.Item6)
                        foreach (var l in lines) { decimal d = l.Debit; l.Debit = l.Credit; l.Credit = d; }
                    // The stored date must be exactly yyyy-MM-dd. Any other format throws and
                    // stops the import partway through the rows.
                    SaveCore(c, t, new AccountingEntry { Date = DateTime.ParseExact(item.Item2, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        Journal = item.Item5 ? "CA" : "BQ", Reference = src, Source = src, Label = (item.Item6 ? "Annulation " : "") + src, Lines = lines });
                    n++;
                }
            }
            return n;
        }
        /// <summary>
        /// A missing company row or a null regime gives an empty string, which matches only forms
        /// whose Regime equals it or "Both".
        /// </summary>
        private string FiscalRegime()
        {
            ReadRight();
            using (var c = factory.Open(true, false)) return Convert.ToString(CatalogSql.Scalar(c,
                null, "SELECT FiscalRegime FROM Company WHERE Id=1")); 
        }
        public IReadOnlyList<FiscalFormChoice> FiscalForms()
        {
            var regime = FiscalRegime();
            // Payroll forms G29, G50Ter and G12Bis are listed only when the user holds both ViewHR
            // and ManagePayroll.
            return OfficialFiscalPdf.Choices.Where(f => (f.Regime == regime || f.Regime == "Both"))
                .Where(f => !new[] { "G29", "G50Ter", "G12Bis" }.Contains(f.Code) || (security.Has("ViewHR") && security.Has("ManagePayroll"))).ToArray();
        }
        /// <summary>
        /// The year must be 2002 to 2099, and the code must be one FiscalForms currently returns,
        /// so regime and payroll rights are rechecked on every call. from and until go into the
        /// snapshot, but balances and the ledger cover the whole calendar year.
        /// </summary>
        private object FiscalSource(string code, int year, DateTime? from = null, DateTime? until = null)
        {
            ReadRight();
            if (year < 2002 || year > 2099
                || !FiscalForms().Any(f => f.Code == code)) throw new ArgumentException("FiscalFormInvalid");
            using (var c = factory.Open(true, false))
            {
                DemandDzd(c, null);
                var company = new Dictionary<string, string>();
                using (var q = SqliteCommands.Create(c,
                    "SELECT LegalName,Address,NIF,NIN,NIS,AI,RC,FiscalRegime FROM Company WHERE Id=1", null))
                using (var r = q.ExecuteReader())
                {
                    if (!r.Read()) throw new InvalidOperationException("FiscalCompanyMissing");
                    // Every selected company column is stored by its name, with nulls stored as
                    // "".
                    for (var i = 0; i < r.FieldCount; i++) company[r.GetName(i)] = r.IsDBNull(i) ? "" : r.GetString(i);
                }
                var payrolls = new List<PayrollRecord>();
                // Payroll rights are demanded again when payroll data is read. Rows are taken in
                // Id order and filtered by Input.Year after deserializing, so the snapshot's
                // payroll list comes out in the same order on each call.
                if (code == "G29" || code == "G50Ter" || code == "G12Bis")
                {
                    security.Demand("ViewHR");
                    security.Demand("ManagePayroll");
                    using (var q = SqliteCommands.Create(c,
                        "SELECT Payload FROM BusinessRecord WHERE Kind='Payroll' AND State='Validated' ORDER BY Id", null))
                    using (var r = q.ExecuteReader())
                        while (r.Read())
                        {
                            var p = JsonConvert.DeserializeObject<PayrollRecord>(r.GetString(0));
                            if (p.Input.Year == year) payrolls.Add(p);
                        }
                }
                // The members of this object determine SourceDigest. Changing what it contains
                // changes the digest, so drafts prepared before such a change fail validation with
                // FiscalSourceChanged.
                return new { code,year,from,until,
                    identity=company,current=Balance(new DateTime(year,1,1),new DateTime(year,12,31)),
                    previous=Balance(new DateTime(year-1,1,1),new DateTime(year-1,12,31)),
                    ledger=Ledger(new DateTime(year,1,1),new DateTime(year,12,31)),
                    assets=Assets(),notes=Notes(year),payroll=payrolls };
            }
        }
        public FiscalFormDraft PrepareFiscalForm(string code, int year, DateTime? from = null, DateTime? until = null)
        {
            // Missing bounds default to 1 January and 31 December of the year, and any time of day
            // is dropped.
            from = (from ?? new DateTime(year, 1, 1)).Date; until = (until ?? new DateTime(year, 12, 31)).Date;
            var source = FiscalSource(code, year, from, until);
            // The source digest is taken before any field is filled. Fields start from the
            // template's definitions with no values.
            var draft = new FiscalFormDraft { Code = code, Year = year, PeriodFrom = from.Value.Date, PeriodUntil = until.Value.Date,
                SourceDigest = DeclarationArchiveRepository.Digest(source), TemplateDigest = DeclarationArchiveRepository.Digest(OfficialFiscalPdf.Template(code)),
                Fields = OfficialFiscalPdf.Fields(code).Select(f => new FiscalFormField { Name = f.Name, Page = f.Page, Label = f.Label }).ToList() };
            using (var c = factory.Open(true, false))
            {
                // Several template field names below take the same company value, for example
                // "NIF" and "NIFBIS".
                var niN = Convert.ToString(CatalogSql.Scalar(c, null, "SELECT NIN FROM Company WHERE Id=1"));
                var nif = Convert.ToString(CatalogSql.Scalar(c, null, "SELECT NIF FROM Company WHERE Id=1"));
                var name = Convert.ToString(CatalogSql.Scalar(c, null, "SELECT LegalName FROM Company WHERE Id=1"));
                var address = Convert.ToString(CatalogSql.Scalar(c, null, "SELECT Address FROM Company WHERE Id=1"));
                foreach (var f in draft.Fields)
                {
                    if (f.Name == "NIF" || f.Name == "NIFBIS") f.Value = nif;
                    else if (f.Name == "NIN") f.Value = niN;
                    else if (f.Name == "LegalName" || f.Name == "Des_entreprise") f.Value = name;
                    else if (f.Name == "Address" || f.Name == "Adresse") f.Value = address;
                    else if (f.Name == "Year") f.Value = year.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    else if (f.Name == "Exercice clos le") f.Value = "31/12/" + year;
                }
            }
            if (code == "G2") PrefillG2(draft);
            if (code == "G50Ter") PrefillSalaryTax(draft);
            return draft;
        }
        /// <summary>
        /// The value is written with two decimals in invariant culture, so 1234.5 becomes
        /// "1234.50". Names missing from the template are ignored. SingleOrDefault throws if a name
        /// occurs twice.
        /// </summary>
        private static void FiscalField(FiscalFormDraft draft, string name, decimal value)
        {
            var f = draft.Fields.SingleOrDefault(e => e.Name == name);
            if (f != null) f.Value = value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }
        private void PrefillG2(FiscalFormDraft draft)
        {
            var year = draft.Year;
            var current = Balance(new DateTime(year, 1, 1), new DateTime(year, 12, 31));
            var previous = Balance(new DateTime(year - 1, 1, 1), new DateTime(year - 1, 12, 31));
            // Fills columns a to d of balance-sheet row s. a is the summed balance of accounts
            // under the gross prefixes, and b is the negated sum under the depreciation prefixes.
            // c is a minus b for this year, and d is the same net for the prior year. For example,
            // 211 at 1000 and 2911 at -200 give a4 1000.00, b4 200.00 and c4 800.00.
            Action<string, string[], string[], string[]> Side = (s, gross, dep, exclude) =>
            {
                Func<IReadOnlyList<BalanceRow>, decimal> g = rows => rows.Where(b => Prefix(b.Code, gross) && !Prefix(b.Code, exclude)).Sum(b => b.Balance);
                Func<IReadOnlyList<BalanceRow>, decimal> d = rows => -rows.Where(b => Prefix(b.Code, dep) && !Prefix(b.Code, exclude)).Sum(b => b.Balance);
                FiscalField(draft, "a" + s, g(current)); FiscalField(draft, "b" + s, d(current));
                FiscalField(draft, "c" + s, g(current) - d(current)); FiscalField(draft, "d" + s, g(previous) - d(previous));
            };
            Side("1", new[] { "207" }, new[] { "2807", "2907" }, new string[0]);
            // Exclusions stop accounts reported on a more specific row from being counted again.
            // Here 207 and its depreciation belong to row 1; likewise 265 stays on row 10 and
            // 2813/2911/2913 on rows 4 and 5.
            Side("2", new[] { "20" }, new[] { "280", "290" }, new[] { "207", "2807", "2907" });
            Side("4", new[] { "211" }, new[] { "2911" }, new string[0]); Side("5", new[] { "213" }, new[] { "2813", "2913" }, new string[0]);
            Side("6", new[] { "212", "215", "218" }, new[] { "281", "291" }, new[] { "2813", "2911", "2913" });
            Side("7", new[] { "22" }, new[] { "282", "292" }, new[] { "229" }); Side("8", new[] { "23" }, new[] { "293" }, new string[0]);
            Side("10", new[] { "265" }, new[] { "2965" }, new string[0]); Side("11", new[] { "26" }, new[] { "296" }, new[] { "265", "2965" });
            Side("12", new[] { "271", "272", "273", "279" }, new[] { "2971", "2972", "2973" }, new string[0]);
            Side("13", new[] { "274", "275", "276" }, new[] { "2974", "2975", "2976" }, new string[0]); Side("14", new[] { "133" }, new string[0], new string[0]);
            // Each row is found by exact label. Single throws if a label is missing or repeated,
            // so these strings, including dashes and apostrophes, must match what Statements
            // returns.
            var balance = Statements(year, "balance");
            // The column argument is not used. The current amount goes to f and the prior amount
            // to priorColumn.
            Action<string, string, string, string> asset = (f, label, column, priorColumn) =>
            { var r = balance.Single(e => e.Label == label); FiscalField(draft, f, r.Current); FiscalField(draft, priorColumn, r.Previous); };
            // For current assets, column e takes Gross, or Current when Gross is zero. The names
            // of the f and j columns come from replacing 'e', so "e2" gives "f2" and "j2", and
            // column k gets the prior amount.
            foreach (var a in new[] { new[] { "e", "Stocks et en cours nets", "k" }, new[] { "e2", "Clients nets", "k2" }, new[] { "e3", "Autres débiteurs", "k3" },
                new[] { "e4", "Impôts et taxes — actif", "k4" }, new[] { "e5", "Autres actifs courants", "k5" }, new[] { "e7", "Placements financiers courants nets", "k7" },
                new[] { "e8", "Trésorerie active", "k8" } }) { var row = balance.Single(r => r.Label == a[1]); FiscalField(draft, a[0], row.Gross==decimal.Zero ? row.Current : row.Gross); FiscalField(draft, a[0].Replace('e','f'), row.Depreciation); FiscalField(draft,a[0].Replace('e','j'),row.Current); FiscalField(draft, a[2], row.Previous); }
            foreach (var row in new[] { new[] { "totala", "Total actif non courant", "totalb", "totalc", "totald" }, new[] { "totale", "Total actif courant", "totalf", "totalj", "totalk" }, new[] { "totalae", "Total général actif", "totalbf", "totalcj", "totaldk" } })
            { var r = balance.Single(e => e.Label == row[1]); FiscalField(draft, row[0], r.Gross); FiscalField(draft, row[2],r.Depreciation); FiscalField(draft, row[3], r.Current); FiscalField(draft, row[4], r.Previous); }
            foreach (var a in new[] { new[] { "g", "Capital émis", "m" }, new[] { "g1", "Capital non appelé", "m1" }, new[] { "g2", "Primes et réserves", "m2" }, new[] { "g5", "Résultat net de l’exercice", "m5" }, new[] { "g6", "Reports et résultats antérieurs", "m6" }, new[] { "totalg", "Total capitaux propres", "totalm" }, new[] { "n", "Emprunts et dettes financières", "o" }, new[] { "n1", "Impôts différés et provisionnés", "o1" }, new[] { "n2", "Autres dettes non courantes", "o2" }, new[] { "n3", "Provisions et produits comptabilisés d’avance", "o3" }, new[] { "totaln", "Total passif non courant", "totalo" }, new[] { "p", "Fournisseurs et comptes rattachés", "s" }, new[] { "p1", "Impôts et taxes — passif", "s1" }, new[] { "p2", "Autres dettes", "s2" }, new[] { "p3", "Trésorerie passive", "s3" }, new[] { "totalp", "Total passif courant", "totals" }, new[] { "totalgnp", "Total général passif", "totalmos" } })
            asset(a[0], a[1], "", a[2]);
            // Accounts 105 and 107 normally carry credit balances, so negating the sum reports
            // them as positive equity.
            FiscalField(draft, "g3", -current.Where(b => Prefix(b.Code, new[] { "105" })).Sum(b => b.Balance));
            FiscalField(draft, "m3", -previous.Where(b => Prefix(b.Code, new[] { "105" })).Sum(b => b.Balance));
            FiscalField(draft, "g4", -current.Where(b => Prefix(b.Code, new[] { "107" })).Sum(b => b.Balance));
            FiscalField(draft, "m4", -previous.Where(b => Prefix(b.Code, new[] { "107" })).Sum(b => b.Balance));
            // The income columns are filled from ledger movements for this year and the prior one.
            // Opening entries (journal AN) and entries sourced "Close:" are left out, so closing
            // entries cannot cancel the period's totals.
            foreach (var y in new[] { year, year - 1 })
            {
                var prior = y != year;
                var movements = Ledger(new DateTime(y, 1, 1), new DateTime(y, 12, 31))
                    .Where(l => l.Journal != "AN" && !l.Source.StartsWith("Close:")).ToArray();
                // Sign -1 turns credit-side revenue into a positive amount. For example, 701 with
                // credits of 5000 and debits of 200 gives (200 - 5000) * -1 = 4800.
                Action<string, string, string[], int> Income = (n, p, codes, sign) =>
                    FiscalField(draft, prior ? p : n, movements.Where(l => Prefix(l.Account, codes)).Sum(l => l.Debit - l.Credit) * sign);
                Income("v", "bb", new[] { "700" }, -1); Income("v1", "bb1", new[] { "701", "702", "703" }, -1); Income("v2", "bb2", new[] { "705", "706" }, -1);
                Income("v3", "bb3", new[] { "704" }, -1); Income("v4", "bb4", new[] { "708" }, -1); Income("z", "aa", new[] { "709" }, -1);
                Income("cc", "dd", new[] { "72" }, -1); Income("dd1", "ff1", new[] { "73" }, -1); Income("dd2", "ff2", new[] { "74" }, -1);
                Income("cp", "cp4", new[] { "63" }, 1); Income("cp1", "cp5", new[] { "64" }, 1);
                Income("yy", "sb", new[] { "75" }, -1); Income("zz", "sw", new[] { "65" }, 1); Income("zz1", "sw1", new[] { "68" }, 1); Income("yy1", "sb1", new[] { "78" }, -1);
                Income("am", "am1", new[] { "76" }, -1); Income("am2", "am3", new[] { "66" }, 1);
                Income("kk", "kk2", new[] { "695", "698" }, 1); Income("kk1", "kk3", new[] { "692", "693" }, 1);
                Income("aam", "aam1", new[] { "77" }, -1); Income("aam2", "aam3", new[] { "67" }, 1); FiscalField(draft, prior ? "RE" : "R", Result(y));
            }
        }
        /// <summary>
        /// Structural checks run first. The costly rebuild of the source runs last. That rebuild
        /// repeats the rights, regime and year checks of FiscalSource.
        /// </summary>
        private void ValidateFiscalDraft(FiscalFormDraft draft, bool reviewed)
        {
            if (draft == null) throw new ArgumentException("FiscalFormInvalid");
            var definition = OfficialFiscalPdf.Fields(draft.Code);
            // Equal count, distinct count and presence of every defined name together require the
            // draft to hold exactly the template's field names, once each. A template digest
            // mismatch means the template changed after the draft was prepared.
            if (draft.Fields == null || draft.Fields.Count != definition.Count
                || draft.Fields.Select(f => f.Name).Distinct().Count() != definition.Count
                || definition.Any(e => !draft.Fields.Any(f => f.Name == e.Name))
                || draft.TemplateDigest != DeclarationArchiveRepository.Digest(OfficialFiscalPdf.Template(draft.Code)))
                throw new ArgumentException("FiscalFieldInvalid");
            // Only for reviewed drafts: every field must be marked reviewed, and must either hold
            // a value or be flagged not applicable, never both.
            if (reviewed && draft.Fields.Any(f => !f.Reviewed || (string.IsNullOrEmpty(f.Value) && !f.NotApplicable) || (f.NotApplicable && !string.IsNullOrEmpty(f.Value))))
                throw new InvalidOperationException("FiscalFieldsNotReviewed");
            // Rebuilds the snapshot for the draft's stored code, year and period. Any change in
            // company, ledger, assets, notes or payroll data since preparation rejects the draft.
            if (draft.SourceDigest != DeclarationArchiveRepository.Digest(FiscalSource(draft.Code, draft.Year, draft.PeriodFrom, draft.PeriodUntil)))
                throw new InvalidOperationException("FiscalSourceChanged");
        }
    }
}
