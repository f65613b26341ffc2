/*
 * Produces the rows of one annual statement, chosen by kind, with each row holding a current-year
 * and a previous-year figure. Figures come either from this service's ledger and balance queries
 * or, when consolidation data is passed, from that report's ledger lines and its current and
 * previous balances. The equity and cash-flow branches query the ledger and balance directly in
 * both cases. Local lambdas share the growing row list and the captured current and prior balance
 * sets, so rows must be added in order: later subtotals read earlier rows by position or by
 * section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almefen.Application.DTO;

namespace Almefen.Infrastructure.Repositories
{
    public sealed partial class AccountingService
    {
        /// <summary>
        /// Unknown kinds are rejected only after the access call, the year check and both balance
        /// reads below have run. The list is returned as built, and its order is the statement's
        /// display order.
        /// </summary>
        private IReadOnlyList<StatementRow> StatementsCore(int year, string kind, ConsolidationReport groupData)
        {
            ReadRight();
            // Limiting the year to 2002–2099 inclusive keeps year-1 and year-2, which are used
            // below, at 2000 or later.
            if (year < 2002 || year > 2099) throw new ArgumentException("AccountingDateInvalid");
            List<StatementRow> rows = new List<StatementRow>();
            // With consolidation data, a year's ledger is that report's lines filtered by calendar
            // year; otherwise the full-year ledger query is used with no further filters.
            Func<int, IReadOnlyList<LedgerRow>> ledger = y => groupData == null
                ? Ledger(new DateTime(y, 1, 1), new DateTime(y, 12, 31), null, null)
                : groupData.Ledger.Where(l => l.Date.Year == y).ToArray();
            // For consolidated data the result is rebuilt from accounts Prefix matches against 6
            // and 7, skipping opening and closing entries. Example: 1000 credited to a 70 account
            // and 600 debited to a 60 account give Debit-Credit = 600-1000 = -400, which is
            // negated to a result of 400.
            Func<int, decimal> result = y => groupData != null
                ? -ledger(y).Where(l => Prefix(l.Account, "6", "7") && !l.Source.StartsWith("Close:") && l.Journal != "AN").Sum(l => l.Debit - l.Credit)
                : Result(y);
            // Both balance sets are read here for every kind, even those whose branch never uses
            // them.
            IReadOnlyList<BalanceRow> current = groupData == null ? Balance(new DateTime(year, 1, 1), new DateTime(year, 12, 31), null) : groupData.Current;
            IReadOnlyList<BalanceRow> prior = groupData == null ? Balance(new DateTime(year - 1, 1, 1), new DateTime(year - 1, 12, 31), null) : groupData.Previous;
            // The lambda captures the variables current and prior, not their values, so
            // reassigning them in the income branch makes later add calls read the income sets.
            Action<string, string, Func<IReadOnlyList<BalanceRow>, decimal>> add = (section, label, compute) =>
            {
                rows.Add(new StatementRow { Section = section, Label = label, Current = compute(current), Previous = compute(prior) });
            };
            Func<IReadOnlyList<BalanceRow>, Func<BalanceRow,bool>, decimal> sum = (data,test) => data.Where(test).Sum(b=>b.Balance);
            if (kind == "income")
            {
                // Each account is rebuilt from debit and credit totals that exclude opening (AN)
                // and closing entries, so income lines show only the year's activity.
                Func<int, IReadOnlyList<BalanceRow>> income = y => ledger(y).Where(l => l.Journal != "AN" && !l.Source.StartsWith("Close:")).GroupBy(l=>l.Account).Select(g=>new BalanceRow { Code=g.Key,Debit=g.Sum(l=>l.Debit),Credit=g.Sum(l=>l.Credit)}).ToArray();
                current = income(year); prior = income(year - 1);
                // A sign of -1 flips the summed balance for income classes, and +1 keeps it for
                // expense classes.
                Action<string, string, string[], int> line = (section, label, codes, sign) => add(section, label, d => sum(d, b => Prefix(b.Code, codes)) * sign);
                Action<string, string, int, int, int> group = (section, label, start, end, sign) =>
                {
                    // The start is inclusive and the end exclusive: group(…, 0, 4, …) sums rows 0
                    // to 3, which are the four production lines.
                    StatementRow[] included = rows.Skip(start).Take(end - start).ToArray();
                    rows.Add(new StatementRow { Section = section, Label = label, Current = included.Sum(r=>r.Current)*sign, Previous = included.Sum(r=>r.Previous)*sign });
                };
                line("Production", "Ventes et produits annexes", new[] { "70" }, -1);
                line("Production", "Variation des stocks de produits finis et en cours", new[] { "72" }, -1);
                line("Production", "Production immobilisée", new[] { "73" }, -1);
                line("Production", "Subventions d’exploitation", new[] { "74" }, -1);
                group("Production", "I — Production de l’exercice", 0, 4, 1);
                line("Consommation", "Achats consommés", new[] { "60" }, 1);
                line("Consommation", "Services extérieurs et autres consommations", new[] { "61", "62" }, 1);
                group("Consommation", "II — Consommation de l’exercice", 5, 7, 1);
                // Indices are 1-based row positions, and the sign of each index decides whether
                // that row is added or subtracted. Inserting or removing any earlier row shifts
                // every index used below.
                Action<string, int[]> sub = (label, indices) => rows.Add(new StatementRow { Section = "Soldes intermédiaires", Label = label, Current = indices.Sum(i => rows[Math.Abs(i) - 1].Current * Math.Sign(i)), Previous = indices.Sum(i => rows[Math.Abs(i) - 1].Previous * Math.Sign(i)) });
                // {5, -8} is row 5 (production total) minus row 8 (consumption total), and the
                // result lands at position 9.
                sub("III — Valeur ajoutée d’exploitation", new[] { 5, -8 });
                line("Exploitation", "Charges de personnel", new[] { "63" }, 1);
                line("Exploitation", "Impôts, taxes et versements assimilés", new[] { "64" }, 1);
                sub("IV — Excédent brut d’exploitation", new[] { 9, -10, -11 });
                line("Exploitation", "Autres produits opérationnels", new[] { "75" }, -1);
                line("Exploitation", "Autres charges opérationnelles", new[] { "65" }, 1);
                line("Exploitation", "Dotations aux amortissements, provisions et pertes de valeur", new[] { "68" }, 1);
                line("Exploitation", "Reprises sur pertes de valeur et provisions", new[] { "78" }, -1);
                // EBE (12) + other income (13) - other expenses (14) - depreciation (15) +
                // reversals (16).
                sub("V — Résultat opérationnel", new[] { 12, 13, -14, -15, 16 });
                line("Financier", "Produits financiers", new[] { "76" }, -1);
                line("Financier", "Charges financières", new[] { "66" }, 1);
                sub("VI — Résultat financier", new[] { 18, -19 });
                // Operating result (17) plus financial result (20).
                sub("VII — Résultat ordinaire avant impôts", new[] { 17, 20 });
                line("Impôts", "Impôts exigibles sur résultats ordinaires", new[] { "695", "698" }, 1);
                line("Impôts", "Impôts différés sur résultats ordinaires", new[] { "692", "693" }, 1);
                sub("VIII — Résultat net des activités ordinaires", new[] { 21, -22, -23 });
                line("Extraordinaire", "Éléments extraordinaires — produits", new[] { "77" }, -1);
                line("Extraordinaire", "Éléments extraordinaires — charges", new[] { "67" }, 1);
                sub("IX — Résultat extraordinaire", new[] { 25, -26 });
                // The net result comes from result(), not from the subtotals above, so it can
                // differ from them if accounts fall outside the listed prefixes.
                rows.Add(new StatementRow { Section="Résultat",Label="X — Résultat net de l’exercice",Current=result(year),Previous=result(year-1) });
            }
            else if (kind == "balance")
            {
                Action<string, string, string[], string[]> asset = (section, label, codes, excluded) =>
                {
                    add(section, label, d => sum(d, b => Prefix(b.Code, codes) && !Prefix(b.Code, excluded)));
                    StatementRow r = rows.Last();
                    // Depreciation is taken only from the current set, as the negated sum of
                    // allowance accounts (28, 29, 39, 49, 59) within the row's codes. Example: a
                    // 21 balance of 1000 and a 281 balance of -300 give Current 700, Depreciation
                    // 300 and Gross 1000.
                    r.Depreciation = -sum(current, b => Prefix(b.Code, codes) && !Prefix(b.Code, excluded) && Prefix(b.Code, "28", "29", "39", "49", "59"));
                    r.Gross = r.Current + r.Depreciation;
                };
                asset("Actif non courant", "Écart d’acquisition", new[] { "207", "2807", "2907" }, new string[0]);
                asset("Actif non courant", "Immobilisations incorporelles nettes", new[] { "20", "280", "290" }, new[] { "207", "2807", "2907" });
                asset("Actif non courant", "Immobilisations corporelles nettes", new[] { "21", "22", "281", "282", "291", "292" }, new[] { "229" });
                asset("Actif non courant", "Immobilisations en cours", new[] { "23", "293" }, new string[0]);
                asset("Actif non courant", "Titres et autres immobilisations financières nettes", new[] { "26", "27", "296", "297" }, new string[0]);
                asset("Actif non courant", "Impôts différés actif", new[] { "133" }, new string[0]);
                // This must run before any current-asset row is added, because it sums every row
                // present so far.
                rows.Add(new StatementRow { Section = "Actif non courant", Label = "Total actif non courant", Gross = rows.Sum(r => r.Gross), Depreciation = rows.Sum(r => r.Depreciation), Current = rows.Sum(r => r.Current), Previous = rows.Sum(r => r.Previous) });
                asset("Actif courant", "Stocks et en cours nets", new[] { "3" }, new string[0]);
                asset("Actif courant", "Clients nets", new[] { "41", "491" }, new[] { "419" });
                // && binds tighter than ||, so the positive-balance test applies only to the 42–46
                // accounts; 409, 495 and 496 are included at any sign.
                add("Actif courant", "Autres débiteurs", d => sum(d, b => b.Code.StartsWith("409") || Prefix(b.Code,"495","496") || Prefix(b.Code, "42", "43", "44", "45", "46") && !Prefix(b.Code, "444", "445", "447") && b.Balance > 0));
                add("Actif courant", "Impôts et taxes — actif", d => sum(d, b => Prefix(b.Code, "444", "445", "447") && b.Balance > 0));
                add("Actif courant", "Autres actifs courants", d => sum(d, b => b.Code.StartsWith("48") && b.Balance > 0));
                asset("Actif courant", "Placements financiers courants nets", new[] { "50", "59" }, new[] { "509", "519" });
                add("Actif courant", "Trésorerie active", d => sum(d, b => Prefix(b.Code, "51", "52", "53", "54") && !b.Code.StartsWith("519") && b.Balance>0));
                StatementRow[] ca = rows.Where(r => r.Section == "Actif courant").ToArray();
                // Rows added without a breakdown have Gross 0, so their net value is counted as
                // gross instead. For example, treasury of 500 adds 500 to the gross total.
                rows.Add(new StatementRow { Section = "Actif courant", Label = "Total actif courant", Gross = ca.Sum(r => r.Gross == 0 ? r.Current : r.Gross), Depreciation = ca.Sum(r => r.Depreciation), Current = ca.Sum(r => r.Current), Previous = ca.Sum(r => r.Previous) });
                // Only the two section totals match here, because the grand total is added on the
                // next line.
                StatementRow[] assets = rows.Where(r => r.Label.StartsWith("Total actif")).ToArray();
                rows.Add(new StatementRow { Section = "Total actif", Label = "Total général actif", Gross = assets.Sum(r => r.Gross), Depreciation = assets.Sum(r => r.Depreciation), Current = assets.Sum(r => r.Current), Previous = assets.Sum(r => r.Previous) });
                // Each of these rows shows the negated summed balance of its accounts.
                Action<string,string,string[]> capital=(s,l,c)=>add(s,l,d=>-sum(d,b=>Prefix(b.Code,c)));
                capital("Capitaux propres","Capital émis",new[]{"101","108"});
                capital("Capitaux propres","Capital non appelé",new[]{"109"});
                capital("Capitaux propres","Primes et réserves",new[]{"103","104","106"});
                capital("Capitaux propres","Écart de réévaluation et d’équivalence",new[]{"105","107"});
                // Subtracting the year's result from classes 11, 12, 6 and 7 leaves the
                // carried-forward part, and the next row shows the result separately. Together the
                // two rows equal the negated balance of those classes.
                rows.Add(new StatementRow { Section="Capitaux propres",Label="Reports et résultats antérieurs",Current=-sum(current,b=>Prefix(b.Code,"11","12","6","7"))-result(year),Previous=-sum(prior,b=>Prefix(b.Code,"11","12","6","7"))-result(year-1)});
                rows.Add(new StatementRow { Section="Capitaux propres",Label="Résultat net de l’exercice",Current=result(year),Previous=result(year-1)});
                capital("Passif non courant","Emprunts et dettes financières",new[]{"16","17"});
                capital("Passif non courant","Impôts différés et provisionnés",new[]{"134","155"});
                capital("Passif non courant","Autres dettes non courantes",new[]{"229"});
                add("Passif non courant","Provisions et produits comptabilisés d’avance",d=>-sum(d,b=>Prefix(b.Code,"15","131","132")&&!b.Code.StartsWith("155")));
                add("Passif courant","Fournisseurs et comptes rattachés",d=>-sum(d,b=>b.Code.StartsWith("40")&&!b.Code.StartsWith("409")));
                add("Passif courant","Impôts et taxes — passif",d=>-sum(d,b=>Prefix(b.Code,"444","445","447")&&b.Balance<0));
                // As with debtors, 419 and 509 are included at any sign, and only the grouped
                // accounts require a negative balance.
                add("Passif courant","Autres dettes",d=>-sum(d,b=>Prefix(b.Code,"419","509")||Prefix(b.Code,"42","43","44","45","46","48")&&!Prefix(b.Code,"444","445","447")&&b.Balance<0));
                add("Passif courant","Trésorerie passive",d=>-sum(d,b=>b.Code.StartsWith("519") || Prefix(b.Code,"51","52")&&b.Balance<0));
                // The array is taken before section totals are added, so the grand total below
                // does not count them twice. GroupBy keeps the order in which sections first
                // appear.
                StatementRow[] liabilities=rows.Where(r=>new[]{"Capitaux propres","Passif non courant","Passif courant"}.Contains(r.Section)).ToArray();
                foreach(IGrouping<string,StatementRow> group in liabilities.GroupBy(r=>r.Section))rows.Add(new StatementRow{Section=group.Key,Label="Total "+group.Key.ToLowerInvariant(),Current=group.Sum(r=>r.Current),Previous=group.Sum(r=>r.Previous)});
                rows.Add(new StatementRow { Section="Total passif",Label="Total général passif",Current=liabilities.Sum(r=>r.Current),Previous=liabilities.Sum(r=>r.Previous)});
            }
            else if(kind=="equity")
            {
                    // This ignores consolidation data and calls Balance for the given calendar
                    // year each time, three times per line.
                    Func<int,string[],decimal> balanceFor=(y,codes)=>-Balance(new DateTime(y,1,1),new DateTime(y,12,31),null).Where(b=>Prefix(b.Code,codes)).Sum(b=>b.Balance);
                    foreach(Tuple<string,string[]> line in new[]{Tuple.Create("Capital social",new[]{"101","108","109"}),Tuple.Create("Primes d’émission et réserves",(new[]{"103","104","106"})),Tuple.Create("Écart d’évaluation",(new[]{"107"})),Tuple.Create("Écart de réévaluation",(new[]{"105"})),Tuple.Create("Reports et résultat",(new[]{"11","12","6","7"}))})
                {
                    decimal presentOpen=balanceFor(year-1,line.Item2),priorOpen=balanceFor(year-2,line.Item2),presentClose=balanceFor(year,line.Item2);
                    rows.Add(new StatementRow{Section=line.Item1,Label="Solde d’ouverture",Current=presentOpen,Previous=priorOpen});
                    // Example: an opening balance of 1000 and a closing balance of 1500 give a
                    // variation of 500. The previous column reuses the current opening balance as
                    // its closing balance.
                    rows.Add(new StatementRow{Section=line.Item1,Label="Variation de l’exercice",Current=presentClose-presentOpen,Previous=presentOpen-priorOpen});
                    rows.Add(new StatementRow{Section=line.Item1,Label="Solde de clôture",Current=presentClose,Previous=presentOpen});
                }
            }
            else if(kind=="cashflow")
            {
                    string[] categories=new[]{"Encaissements clients","Paiements fournisseurs et personnel","Intérêts et frais financiers payés","Impôts sur résultats payés","Autres flux opérationnels","Acquisitions d’immobilisations","Cessions d’immobilisations","Placements financiers et revenus","Augmentation de capital","Dividendes versés","Emprunts et remboursements","Autres flux à classer"};
                    // Entries are grouped by EntryId, leaving out opening entries. The net cash
                    // movement on accounts 51–54 (excluding 519) is computed, and entries whose
                    // cash movement is zero are skipped. The whole movement goes to the first
                    // bucket whose test matches any non-cash account, checked in the order
                    // investing, financing, then operating. Example: 512 debited 1000 against 411
                    // gives bucket 0, but an entry that also touches 16 goes to bucket 10, because
                    // that test runs earlier.
                    Func<int,decimal[]> totalsForYear=y=>{decimal[] flows=new decimal[categories.Length];foreach(IGrouping<long,LedgerRow> entry in Ledger(new DateTime(y,1,1),new DateTime(y,12,31),null,null).Where(l=>l.Journal!="AN").GroupBy(l=>l.EntryId)){decimal cashMove=entry.Where(l=>Prefix(l.Account,"51","52","53","54")&&!l.Account.StartsWith("519")).Sum(l=>l.Debit-l.Credit);if(cashMove==0)continue;string[] other=entry.Where(l=>!Prefix(l.Account,"51","52","53","54")).Select(l=>l.Account).ToArray();int bucket=other.Any(a=>Prefix(a,"404","20","21","22","23"))?5:other.Any(a=>Prefix(a,"462","752","652"))?6:other.Any(a=>Prefix(a,"26","27","50","76"))?7:other.Any(a=>Prefix(a,"101","104","108"))?8:other.Any(a=>Prefix(a,"457"))?9:other.Any(a=>Prefix(a,"16","17"))?10:other.Any(a=>Prefix(a,"411"))?0:other.Any(a=>Prefix(a,"401","42","43","63"))?1:other.Any(a=>Prefix(a,"66"))?2:other.Any(a=>Prefix(a,"444","695","698"))?3:other.Any(a=>Prefix(a,"6","7","44","46","47","48"))?4:11;flows[bucket]+=cashMove;}return flows;};
                    decimal[] f=totalsForYear(year),pr=totalsForYear(year-1);
                    // Indices 0–4 are operating, 5–7 investing, 8–10 financing, and 11 is left for
                    // review.
                    for(int index=0;index<categories.Length;index++)rows.Add(new StatementRow{Section=index<5?"Exploitation":index<8?"Investissement":index<11?"Financement":"À vérifier",Label=categories[index],Current=f[index],Previous=pr[index]});
                    // The net change includes the unclassified bucket, so it equals the total cash
                    // movement of every counted entry.
                    rows.Add(new StatementRow{Section="Variation",Label="Variation nette de trésorerie",Current=f.Sum(),Previous=pr.Sum(),Notes="Contrôlez les écritures mixtes et les flux à classer avant d’utiliser cet état."});
            }
            else if(kind=="notes")
            {
                AccountingNotesRecord note=Notes(year);
                // Note rows carry only text; their Current and Previous values stay at the
                // default.
                foreach(Tuple<string,string> n in new[]{Tuple.Create("Méthodes comptables",note.Policies),Tuple.Create("Engagements hors bilan",note.Commitments),Tuple.Create("Parties liées",note.RelatedParties),Tuple.Create("Événements postérieurs",note.Events),Tuple.Create("Autres informations",note.Other)})rows.Add(new StatementRow{Section="Annexe",Label=n.Item1,Notes=n.Item2});
            }
            else throw new ArgumentException("AccountingStatementInvalid");
            return rows;
        }
    }
}
