/*
 * Stores HR and payroll records as JSON payloads in one BusinessRecord table, keyed by Kind and
 * Id, with revision checks, and adds validation, permission checks and SQL side tables on top.
 * Every write goes through Write, which holds the factory's write gate, opens a transaction and
 * commits only if the action returns. A payslip flows from input through CalculateCore, which
 * picks the single matching contract and pay rule and derives the amounts. SavePayroll stores a
 * draft. ValidatePayroll recomputes it, requires an accountant approval for the rule revision,
 * reserves the month and may post to accounting. PrepareCnasDas sums validated, unreversed
 * payslips per quarter, and ArchiveCnasDas checks a submitted declaration against that sum before
 * archiving.
 */
using System; using System.Collections.Generic; using System.Data.SQLite; using System.Globalization; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text;
using Newtonsoft.Json; using Almefen.Application.Contracts; using Almefen.Application.DTO; using Almefen.Infrastructure.SQLite; using Almefen.Infrastructure.Security;
namespace Almefen.Infrastructure.Repositories
{ /// <summary>RH et paie avec conservation écrite des règles calculatoires.</summary>
public sealed class HumanResourcesService:IHumanResourcesService
{
/// <summary>
/// features and accounting may be null because the constructor makes them optional. When accounting
/// is null, validation and reversal skip ledger posting.
/// </summary>
readonly SqliteConnectionFactory factory;readonly SecurityService security;readonly IFeatureService features;readonly AccountingService accounting;
/// <summary>
/// Bundles every pay rule and every recorded approval as JSON, plus a readme, into one package.
/// Rules() and RuleApprovals() check their own permissions again.
/// </summary>
public byte[] PayrollReviewPackage(){ReadRight();security.Demand("ManagePayroll");security.Demand("ExportReports");FeaturePolicy.Demand(features,Domain.Enums.Feature.ExportDeclarations);return ReviewPackage.Create(new DeclarationFile[]{ReviewPackage.Json("regles-et-revisions.json",Rules()),ReviewPackage.Json("avis-enregistres.json",RuleApprovals()),ReviewPackage.Readme("Vérifier pour chaque régime et chaque période : assiette CNAS, taux salarié et employeur, fonds et cotisations supplémentaires, exonérations, rubriques cotisables/imposables, heures et absences, barème IRG, arrondis et comptes SCF. Vérifier spécialement les taux employeur paramétrés. Les paramètres fournis par le logiciel ne constituent pas une certification réglementaire. Toute modification de règle exige un nouvel avis pour sa révision. Références : https://www.mfdgi.gov.dz/fr/particuliers/irg-traitements-et-salaires et https://teledeclaration.cnas.dz/pdf/Guide%20TELE-DECLARATION.pdf")});}
/// <summary>
/// Puts the submitted declaration next to one freshly prepared from payslips so a reviewer can
/// compare them. Unlike ArchiveCnasDas, nothing here requires the two to match. PrepareCnasDas
/// throws if the year has draft payslips.
/// </summary>
public byte[] CnasReviewPackage(CnasDeclaration value){ReadRight();security.Demand("ManagePayroll");security.Demand("ExportReports");FeaturePolicy.Demand(features,Domain.Enums.Feature.ExportDeclarations);if(value==null)throw new ArgumentException("CnasDeclarationInvalid");var prepared=PrepareCnasDas(value.Year);return ReviewPackage.Create(new DeclarationFile[]{ReviewPackage.Json("declaration-saisie.json",value),ReviewPackage.Json("source-paies-validees.json",prepared),ReviewPackage.Readme("Contrôler les salariés, numéros CNAS, identités en caractères compatibles avec le portail, dates, bases trimestrielles et durées M/J/H réelles. Les fichiers DAS définitifs sont produits après contrôle du format et avis comptable. Aucun fichier de dépôt définitif n’est inclus dans ce dossier.")});}
public HumanResourcesService(SqliteConnectionFactory factory,SecurityService security,IFeatureService features=null,AccountingService accounting=null){this.factory=factory;this.security=security;this.features=features;this.accounting=accounting;}
void ReadRight(){security.Demand("ViewHR");}
/// <summary>
/// The lock serializes every write in this process, so read-then-check-then-save sequences
/// (duplicate codes, overlaps, revisions) cannot interleave. If the action throws, the transaction
/// is disposed without Commit and its changes are rolled back.
/// </summary>
T Write<T>(string permission,Func<SQLiteConnection,SQLiteTransaction,T> action){lock(factory.WriteGate){security.Demand(permission);FeaturePolicy.Demand(features,Domain.Enums.Feature.ExportDeclarations);using(var c=factory.Open(false)){using(var t=c.BeginTransaction()){var r=action(c,t);t.Commit();return r;}}}}
/// <summary>
/// Returns every record of one kind, newest first, deserializing each payload, so callers filter in
/// memory. Passing the transaction lets reads inside Write see rows written earlier in the same
/// transaction.
/// </summary>
static List<T> Read<T>(SQLiteConnection c,SQLiteTransaction t,string kind) where T:BusinessRecord{var r=new List<T>();using(var m=SqliteCommands.Create(c,"SELECT Payload FROM BusinessRecord WHERE Kind=@kind ORDER BY UpdatedAt DESC",t)){SqliteCommands.Add(m,"@kind",kind);using(var d=m.ExecuteReader())while(d.Read())r.Add(JsonConvert.DeserializeObject<T>(d.GetString(0)));}return r;}
/// <summary>
/// Payroll and PayrollRule kinds additionally require ManagePayroll on top of ViewHR.
/// </summary>
IReadOnlyList<T> List<T>(string kind) where T:BusinessRecord{ReadRight();if(kind=="Payroll"||kind=="PayrollRule")security.Demand("ManagePayroll");using(var c=factory.Open(true))return Read<T>(c,null,kind);}
/// <summary>
/// Id must parse as a 32-digit "N" GUID. The incoming revision must equal the stored one, or be 0
/// for a new record. The value is deep-copied through JSON so the caller's object is left
/// untouched, and the copy's revision is incremented. Example: stored 3, sent 3, saved as 4; a
/// second client still sending 3 then gets EnterpriseConflict. Payloads over 262144 characters are
/// rejected. Callers must keep the returned copy for the next save.
/// </summary>
T Save<T>(SQLiteConnection c,SQLiteTransaction t,string kind,T value,string state="Draft") where T:BusinessRecord{if(value==null||!Guid.TryParseExact(value.Id,"N",out var _)||value.Revision<0)throw new ArgumentException("EnterpriseInvalid");var current=Read<T>(c,t,kind).SingleOrDefault(v=>v.Id==value.Id);if((current==null)?value.Revision!=0:current.Revision!=value.Revision)throw new InvalidOperationException("EnterpriseConflict");var copy=JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));copy.Revision++;var payload=JsonConvert.SerializeObject(copy);if(payload.Length>262144)throw new ArgumentException("EnterpriseInvalid");if(current==null)CatalogSql.Execute(c,t,"INSERT INTO BusinessRecord(Kind,Id,Revision,Payload,State,UpdatedAt) VALUES(@p0,@p1,@p2,@p3,@p4,@p5)",kind,copy.Id,copy.Revision,payload,state,SqliteCommands.Utc(DateTime.UtcNow));else CatalogSql.Execute(c,t,"UPDATE BusinessRecord SET Revision=@p2,Payload=@p3,State=@p4,UpdatedAt=@p5 WHERE Kind=@p0 AND Id=@p1",kind,copy.Id,copy.Revision,payload,state,SqliteCommands.Utc(DateTime.UtcNow));SecurityService.Log(c,t,security.ActorId,security.ActorName,"Save"+kind,kind,copy.Id,null,new{revision=copy.Revision,state});return copy;}
/// <summary>
/// null is rejected even when the field is not required, so optional text must be an empty string.
/// Control characters other than CR and LF are refused, and length counts UTF-16 characters.
/// </summary>
static void Text(string value,int max,bool required=false){if(value==null||value.Length>max||(required&&string.IsNullOrWhiteSpace(value))||value.Any(ch=>char.IsControl(ch)&&ch!='\n'&&ch!='\r'))throw new ArgumentException("EnterpriseInvalid");}
/// <summary>
/// Only the year is bounded; any day within 1900–2100 passes.
/// </summary>
static void Date(DateTime value){if(value.Year<1900||value.Year>2100)throw new ArgumentException("EnterpriseInvalid");}
/// <summary>
/// Amounts must lie between 0 and one billion and carry at most two decimals: 10.50 passes, 10.005
/// fails.
/// </summary>
static void Amount(decimal value){if(value<0||value>1000000000m||decimal.Round(value,2)!=value)throw new ArgumentException("PayrollInvalid");}
/// <summary>
/// Loads all employees and throws HrEmployeeMissing when the id is absent.
/// </summary>
static EmployeeRecord Employee(SQLiteConnection c,SQLiteTransaction t,string id)=>Read<EmployeeRecord>(c,t,"Employee").SingleOrDefault(e=>e.Id==id)??throw new ArgumentException("HrEmployeeMissing");
public IReadOnlyList<EmployeeRecord> Employees()=>List<EmployeeRecord>("Employee");
/// <summary>
/// Birth date may not be in the future, and dependants must be 0–30. Inside the transaction, the
/// code must be unique ignoring case among other employees. A non-null branch must exist and not be
/// archived; a null branch is accepted.
/// </summary>
public EmployeeRecord SaveEmployee(EmployeeRecord value){if(value==null)throw new ArgumentException("EnterpriseInvalid");Text(value.LastName,25);Text(value.FirstName,25);Text(value.Name,150,true);Text(value.Code,30,true);Text(value.NationalId,30);Text(value.SocialNumber,30);Text(value.Address,500);Text(value.Job,100);Text(value.BankAccount,100);Date(value.BirthDate);if(value.BirthDate>DateTime.Today||value.Dependants<0||value.Dependants>30)throw new ArgumentException("EnterpriseInvalid");return Write("ManageHR",(c,t)=>{if(Read<EmployeeRecord>(c,t,"Employee").Any(e=>e.Id!=value.Id&&string.Equals(e.Code,value.Code,StringComparison.OrdinalIgnoreCase)))throw new ArgumentException("HrDuplicateEmployee");if(value.BranchId!=null&&Convert.ToInt64(CatalogSql.Scalar(c,t,"SELECT COUNT(*) FROM OrganizationBranch WHERE Id=@p0 AND Archived=0",value.BranchId))!=1L)throw new ArgumentException("OrganizationInvalid");return Save(c,t,"Employee",value);});}
public IReadOnlyList<ContractRecord> Contracts()=>List<ContractRecord>("Contract");
/// <summary>
/// Only CDI, CDD and Apprentissage are accepted, and a CDD needs an end date. With a null End the
/// End&lt;Start test is false, so open-ended contracts pass. Two contracts of one employee overlap
/// when each starts on or before the other's end, with open ends treated as DateTime.MaxValue.
/// Example: an existing contract from 1 Jan 2023 with no end overlaps a new one from 1 Mar 2024 to
/// 31 Dec 2024, and the new one is rejected.
/// </summary>
public ContractRecord SaveContract(ContractRecord value){if(value==null||new[]{"CDI","CDD","Apprentissage"}.Contains(value.Type)==false||value.HoursPerMonth<=0||value.HoursPerMonth>744||value.LeaveDaysPerMonth<0||value.LeaveDaysPerMonth>5||(value.End<value.Start)||(value.Type=="CDD"&&value.End==null))throw new ArgumentException("HrContractInvalid");Date(value.Start);if(value.End!=null)Date(value.End.Value);Amount(value.BaseSalary);Text(value.Notes,2000);Text(value.PayrollRegime,60,true);return Write("ManageHR",(c,t)=>{Employee(c,t,value.EmployeeId);if(Read<ContractRecord>(c,t,"Contract").Any(v=>v.Id!=value.Id&&v.EmployeeId==value.EmployeeId&&v.Start<=(value.End??DateTime.MaxValue)&&(v.End??DateTime.MaxValue)>=value.Start))throw new ArgumentException("HrContractOverlap");return Save(c,t,"Contract",value);});}
public IReadOnlyList<LeaveRecord> Leaves()=>List<LeaveRecord>("Leave");
/// <summary>
/// Days may not exceed the inclusive calendar span: 3 to 5 March allows at most 3. Overlap and
/// balance are checked only when the state is Approved. The balance is taken at the leave's end
/// date and excludes this leave's own id, so re-saving an approved leave does not count it twice.
/// The leave state is also stored as the row State.
/// </summary>
public LeaveRecord SaveLeave(LeaveRecord value){if(value==null||value.End<value.Start||value.Days<=0||value.Days>(decimal)(value.End.Date-value.Start.Date).TotalDays+1||!new[]{"Requested","Approved","Rejected","Cancelled"}.Contains(value.State))throw new ArgumentException("HrLeaveInvalid");Date(value.Start);Date(value.End);Text(value.Type,80,true);Text(value.Notes,2000);return Write("ManageHR",(c,t)=>{Employee(c,t,value.EmployeeId);var items=Read<LeaveRecord>(c,t,"Leave");if(value.State=="Approved"&&items.Any(v=>v.Id!=value.Id&&v.EmployeeId==value.EmployeeId&&v.State=="Approved"&&v.Start<=value.End&&v.End>=value.Start))throw new ArgumentException("HrLeaveOverlap");if(value.State=="Approved"&&value.Type=="Congé annuel"&&LeaveBalanceCore(c,t,value.EmployeeId,value.End,value.Id)<value.Days)throw new InvalidOperationException("HrLeaveBalanceInsufficient");return Save(c,t,"Leave",value,value.State);});}
/// <summary>
/// Accrual is prorated by day within each month of each contract, clipped at the contract end and
/// at 'at'; contracts starting after 'at' add nothing. Example: 2.5 days per month from 16 June
/// accrue 2.5×15/30 = 1.25 for June. Approved annual leaves that start on or before 'at' are then
/// subtracted in full, even when they run past 'at'. The result is rounded to two decimals and can
/// be negative.
/// </summary>
static decimal LeaveBalanceCore(SQLiteConnection c,SQLiteTransaction t,string id,DateTime at,string excluded=null){decimal acquired=0;foreach(var contract in Read<ContractRecord>(c,t,"Contract").Where(v=>v.EmployeeId==id)){var end=(contract.End??at).Date;if(end>at.Date)end=at.Date;if(end<contract.Start)continue;var current=new DateTime(contract.Start.Year,contract.Start.Month,1);while(current<=end){var from=current<contract.Start.Date?contract.Start.Date:current;var to=current.AddMonths(1).AddDays(-1);if(to>end)to=end;acquired+=contract.LeaveDaysPerMonth*(decimal)((to-from).TotalDays+1)/DateTime.DaysInMonth(current.Year,current.Month);current=current.AddMonths(1);}}var taken=Read<LeaveRecord>(c,t,"Leave").Where(v=>v.EmployeeId==id&&v.Id!=excluded&&v.State=="Approved"&&v.Type=="Congé annuel"&&v.Start<=at).Sum(v=>v.Days);return decimal.Round(acquired-taken,2);}
/// <summary>
/// Checks that the employee exists before computing, so an unknown id throws rather than returning
/// 0.
/// </summary>
public decimal LeaveBalance(string employeeId,DateTime at){ReadRight();using(var c=factory.Open(true)){Employee(c,null,employeeId);return LeaveBalanceCore(c,null,employeeId,at);}}
/// <summary>
/// The day's hours, overtime and unpaid hours together may not exceed 24. Each employee may have at
/// most one attendance record per calendar day.
/// </summary>
public IReadOnlyList<AttendanceRecord> Attendance()=>List<AttendanceRecord>("Attendance");public AttendanceRecord SaveAttendance(AttendanceRecord value){if(value==null||value.Hours<0||value.Overtime<0||value.UnpaidHours<0||value.Hours+value.Overtime+value.UnpaidHours>24)throw new ArgumentException("HrAttendanceInvalid");Date(value.Date);Text(value.Notes,2000);return Write("ManageHR",(c,t)=>{Employee(c,t,value.EmployeeId);if(Read<AttendanceRecord>(c,t,"Attendance").Any(v=>v.Id!=value.Id&&v.EmployeeId==value.EmployeeId&&v.Date.Date==value.Date.Date))throw new ArgumentException("HrAttendanceDuplicate");return Save(c,t,"Attendance",value);});}
public IReadOnlyList<PayrollRule> Rules()=>List<PayrollRule>("PayrollRule");
/// <summary>
/// Percentages are bounded to 0–100, and overtime to 0–200. Exactly five thresholds are required,
/// all distinct and already ascending, which makes them strictly increasing, plus six rates. Rules
/// for one regime may not share any date, counting Until as inclusive. This is what lets
/// CalculateCore find at most one rule per month.
/// </summary>
public PayrollRule SaveRule(PayrollRule value){if(value==null||value.From>value.Until||value.EmployeeRate<0||value.EmployeeRate>100||value.EmployerRate<0||value.EmployerRate>100||value.OvertimeRate<0||value.OvertimeRate>200||value.NonMonthlyTaxRate<0||value.NonMonthlyTaxRate>100||value.DiscountRate<0||value.DiscountRate>100||value.DiscountMin<0||value.DiscountMax<value.DiscountMin||value.TaxExemption<0||value.Thresholds==null||value.Rates==null||value.Rates.Length!=value.Thresholds.Length+1||value.Thresholds.Length!=5||value.Thresholds.Any(x=>x<0)||value.Thresholds.Distinct().Count()!=5||!value.Thresholds.SequenceEqual(value.Thresholds.OrderBy(x=>x))||value.Rates.Any(r=>r<0||r>100))throw new ArgumentException("PayrollRuleInvalid");Date(value.From);Date(value.Until);Text(value.Regime,60,true);if(!new[]{"Progressive","Flat","Exempt"}.Contains(value.TaxMode)||value.FlatTaxRate<0||value.FlatTaxRate>100||value.AdditionalEmployerRate<0||value.AdditionalEmployerRate>100)throw new ArgumentException("PayrollRuleInvalid");Text(value.AdditionalEmployerAccount,12,true);Text(value.AdditionalLiabilityAccount,12,true);Text(value.Name,150,true);Text(value.Source,1000,true);return Write("ManagePayroll",(c,t)=>{if(Read<PayrollRule>(c,t,"PayrollRule").Any(v=>v.Id!=value.Id&&v.Regime==value.Regime&&v.From<=value.Until&&v.Until>=value.From))throw new ArgumentException("PayrollRuleOverlap");return Save(c,t,"PayrollRule",value);});}
/// <summary>
/// The loop taxes each slice between consecutive thresholds at Rates[i], and the last rate applies
/// above the last threshold. Example with thresholds 10,20,30,40,50 and rates 0,10,20,30,40,50 and
/// taxable 25: 0 + 10×10% + 5×20% = 2. A discount of DiscountRate percent, clamped between
/// DiscountMin and DiscountMax and never above the tax, is then subtracted. For taxable at or below
/// 42500 (disabled) or 35000 (others), a fixed linear formula not taken from the rule is applied.
/// The result is floored at 0 and rounded half away from zero.
/// </summary>
public static decimal MonthlyIrg(decimal taxable,PayrollRule rule,bool disabled){if(taxable<=rule.TaxExemption)return 0;decimal tax=0,low=0;for(int i=0;i<rule.Rates.Length;i++){var high=i<rule.Thresholds.Length?rule.Thresholds[i]:taxable;if(taxable>low)tax+=(Math.Min(taxable,high)-low)*rule.Rates[i]/100;low=high;}tax-=Math.Min(tax,Math.Max(rule.DiscountMin,Math.Min(rule.DiscountMax,tax*rule.DiscountRate/100)));if(disabled&&taxable<=42500m)tax=tax*93/61-81213m/41m;else if(!disabled&&taxable<=35000m)tax=tax*137/51-27925m/8m;return decimal.Round(Math.Max(0,tax),2,MidpointRounding.AwayFromZero);}
/// <summary>
/// Computes a payslip without writing anything; the caller decides whether to store it. The
/// employee must be active, and exactly one contract must touch the month. A month holding two
/// consecutive contracts therefore fails unless ContractId names one of them. Paid hours are capped
/// at contract hours prorated to the days covered. Example: 160 hours per month, starting 16 April,
/// gives 160×15/30 = 80.
/// </summary>
PayrollRecord CalculateCore(SQLiteConnection c,SQLiteTransaction t,PayrollInput value)
{if(value==null||value.Year<2000||value.Year>2100||value.Month<1||value.Month>12||value.PaidHours<0||value.OvertimeHours<0||value.OvertimeHours>300)throw new ArgumentException("PayrollInvalid");foreach(var amount in new[]{value.MonthlyBonus,value.NonMonthlyBonus,value.ExemptAllowance,value.Advance,value.OtherDeduction})Amount(amount);AccountingService.DemandDzd(c,t);var period=new DateTime(value.Year,value.Month,DateTime.DaysInMonth(value.Year,value.Month));var periodStart=new DateTime(value.Year,value.Month,1);var emp=Employee(c,t,value.EmployeeId);if(!emp.Active)throw new ArgumentException("HrEmployeeInactive");var contracts=Read<ContractRecord>(c,t,"Contract").Where(v=>v.EmployeeId==value.EmployeeId&&v.Start<=period&&(v.End??DateTime.MaxValue)>=periodStart&&(string.IsNullOrEmpty(value.ContractId)||v.Id==value.ContractId)).ToArray();if(contracts.Length!=1)throw new ArgumentException("PayrollContractMissing");var contract=contracts[0];var paidFrom=contract.Start>periodStart?contract.Start:periodStart;var paidTo=contract.End!=null&&contract.End.Value<period?contract.End.Value:period;var contractualHours=decimal.Round(contract.HoursPerMonth*(decimal)((paidTo.Date-paidFrom.Date).TotalDays+1)/DateTime.DaysInMonth(value.Year,value.Month),2);if(value.PaidHours>contractualHours)throw new ArgumentException("PayrollHoursInvalid");if(value.Rubrics==null||value.Rubrics.Count>100)throw new ArgumentException("PayrollInvalid");foreach(var item in value.Rubrics){if(item==null)throw new ArgumentException("PayrollInvalid");Text(item.Name,150,true);Amount(item.Amount);}
// The rule must cover the whole month, from its first to its last day. Example: salary 40000, 160
// hours, 80 paid gives Base 20000; 10 overtime hours at OvertimeRate 50 give 250×10×1.5 = 3750.
// ExemptAllowance and non-cotisable rubrics enter Gross but not ContributionBase. Monthly taxable
// income, less its own share of the employee contribution, goes through MonthlyIrg. Non-monthly
// income is taxed at NonMonthlyTaxRate after the remaining contribution share. Exempt mode then
// zeroes the tax. Flat mode taxes all taxable income less the whole employee contribution. A
// negative Net aborts.
var rule=Read<PayrollRule>(c,t,"PayrollRule").SingleOrDefault(v=>v.Regime==contract.PayrollRegime&&v.From<=periodStart&&v.Until>=period)??throw new ArgumentException("PayrollRuleMissing");Func<decimal,decimal> money=x=>decimal.Round(x,2,MidpointRounding.AwayFromZero);var result=new PayrollRecord{Input=JsonConvert.DeserializeObject<PayrollInput>(JsonConvert.SerializeObject(value)),Employee=emp,Contract=contract,Rule=rule,CompanyName=Convert.ToString(CatalogSql.Scalar(c,t,"SELECT LegalName FROM Company WHERE Id=1")),CompanyNif=Convert.ToString(CatalogSql.Scalar(c,t,"SELECT NIF FROM Company WHERE Id=1"))};result.Base=money(contract.BaseSalary*value.PaidHours/contract.HoursPerMonth);result.Overtime=money(contract.BaseSalary/contract.HoursPerMonth*value.OvertimeHours*(1+rule.OvertimeRate/100m));result.Gross=result.Base+result.Overtime+value.MonthlyBonus+value.NonMonthlyBonus+value.ExemptAllowance+value.Rubrics.Sum(r=>r.Amount);result.ContributionBase=result.Base+result.Overtime+value.MonthlyBonus+value.NonMonthlyBonus+value.Rubrics.Where(r=>r.Cotisable).Sum(r=>r.Amount);result.EmployeeContribution=money(result.ContributionBase*rule.EmployeeRate/100m);result.EmployerContribution=money(result.ContributionBase*rule.EmployerRate/100m);var monthlyTaxable=result.Base+result.Overtime+value.MonthlyBonus+value.Rubrics.Where(r=>r.Taxable&&!r.NonMonthly).Sum(r=>r.Amount);var nonMonthlyTaxable=value.NonMonthlyBonus+value.Rubrics.Where(r=>r.Taxable&&r.NonMonthly).Sum(r=>r.Amount);var monthlyContribution=money((result.Base+result.Overtime+value.MonthlyBonus+value.Rubrics.Where(r=>r.Cotisable&&!r.NonMonthly).Sum(r=>r.Amount))*rule.EmployeeRate/100m);var nonMonthlyContribution=result.EmployeeContribution-monthlyContribution;result.Taxable=Math.Max(0,monthlyTaxable-monthlyContribution);result.Irg=MonthlyIrg(result.Taxable,rule,emp.Disabled)+money(Math.Max(0,nonMonthlyTaxable-nonMonthlyContribution)*rule.NonMonthlyTaxRate/100m);result.Net=money(result.Gross-result.EmployeeContribution-result.Irg-value.Advance-value.OtherDeduction);if(rule.TaxMode=="Exempt")result.Irg=0;else if(rule.TaxMode=="Flat")result.Irg=money(Math.Max(0,monthlyTaxable+nonMonthlyTaxable-result.EmployeeContribution)*rule.FlatTaxRate/100m);result.Net=money(result.Gross-result.EmployeeContribution-result.Irg-value.Advance-value.OtherDeduction);if(result.Net<0)throw new ArgumentException("PayrollNegativeNet");result.AdditionalEmployerContribution=money(result.ContributionBase*rule.AdditionalEmployerRate/100m);result.EmployerCost=result.Gross+result.EmployerContribution+result.AdditionalEmployerContribution;return result;}
/// <summary>
/// Preview only: runs on a read-only connection and stores nothing.
/// </summary>
public PayrollRecord Calculate(PayrollInput value){ReadRight();security.Demand("ManagePayroll");using(var c=factory.Open(true))return CalculateCore(c,null,value);}
/// <summary>
/// Only the Input is used; amounts sent by the client are discarded and recomputed inside the
/// transaction. Id and Revision are carried over so Save can detect conflicts.
/// </summary>
public PayrollRecord SavePayroll(PayrollRecord value){if(value==null||value.State!="Draft"||value.CorrectionOf!=null)throw new ArgumentException("PayrollInvalid");return Write("ManagePayroll",(c,t)=>{if(Read<PayrollRecord>(c,t,"Payroll").Any(p=>p.Id==value.Id&&p.State!="Draft"))throw new InvalidOperationException("EnterpriseConflict");var calculated=CalculateCore(c,t,value.Input);calculated.Id=value.Id;calculated.Revision=value.Revision;return Save(c,t,"Payroll",calculated);});}
/// <summary>
/// Recomputes from the stored input against current contracts and rules. An approval row must exist
/// for that exact rule id and revision, so editing a rule, which bumps its revision, needs a new
/// approval. PayrollActivePeriod allows one active validated payslip per employee and month. Ledger
/// posting runs in the same transaction, so a failure there undoes the validation.
/// </summary>
public PayrollRecord ValidatePayroll(string id,int revision){return Write("ManagePayroll",(c,t)=>{var p=Read<PayrollRecord>(c,t,"Payroll").SingleOrDefault(v=>v.Id==id)??throw new ArgumentException("PayrollMissing");if(p.State!="Draft"||p.Revision!=revision)throw new InvalidOperationException("EnterpriseConflict");var calculated=CalculateCore(c,t,p.Input);calculated.RuleApprovalId=Convert.ToString(CatalogSql.Scalar(c,t,"SELECT Id FROM PayrollRuleApproval WHERE RuleId=@p0 AND RuleRevision=@p1",calculated.Rule.Id,calculated.Rule.Revision));if(string.IsNullOrEmpty(calculated.RuleApprovalId))throw new InvalidOperationException("PayrollRuleNotConfirmed");if(string.IsNullOrWhiteSpace(calculated.Employee.NationalId)||string.IsNullOrWhiteSpace(calculated.Employee.SocialNumber))throw new InvalidOperationException("PayrollIdentifiersMissing");calculated.Id=id;calculated.Revision=revision;calculated.State="Validated";calculated.ValidatedAt=DateTime.UtcNow;if(Convert.ToInt64(CatalogSql.Scalar(c,t,"SELECT COUNT(*) FROM PayrollActivePeriod WHERE EmployeeId=@p0 AND Year=@p1 AND Month=@p2",calculated.Input.EmployeeId,calculated.Input.Year,calculated.Input.Month))>0)throw new InvalidOperationException("PayrollPeriodExists");CatalogSql.Execute(c,t,"INSERT INTO PayrollActivePeriod(EmployeeId,Year,Month,PayrollId) VALUES(@p0,@p1,@p2,@p3)",calculated.Input.EmployeeId,calculated.Input.Year,calculated.Input.Month,id);if(accounting!=null){security.Demand("ManageAccounting");calculated.AccountingEntryId=accounting.PostPayroll(c,t,calculated);}return Save(c,t,"Payroll",calculated,"Validated");});}
/// <summary>
/// Only a validated original that has not already been reversed qualifies. The reversal is a new
/// record with a fresh id and revision 0, pointing to the source through CorrectionOf. Every amount
/// is negated, while input, employee, contract and rule are copied. The source stays Validated;
/// PrepareCnasDas leaves out both records.
/// </summary>
public IReadOnlyList<PayrollRecord> Payrolls()=>List<PayrollRecord>("Payroll");public PayrollRecord ReversePayroll(string id,int revision){return Write("ManagePayroll",(c,t)=>{var source=Read<PayrollRecord>(c,t,"Payroll").SingleOrDefault(p=>p.Id==id)??throw new ArgumentException("PayrollMissing");if(source.State!="Validated"||source.CorrectionOf!=null||source.Revision!=revision||Read<PayrollRecord>(c,t,"Payroll").Any(p=>p.CorrectionOf==id))throw new InvalidOperationException("PayrollReverseInvalid");var copy=JsonConvert.DeserializeObject<PayrollRecord>(JsonConvert.SerializeObject(source));copy.Id=Guid.NewGuid().ToString("N");copy.Revision=0;copy.CorrectionOf=id;copy.Base=-source.Base;copy.Overtime=-source.Overtime;copy.Gross=-source.Gross;copy.ContributionBase=-source.ContributionBase;copy.EmployeeContribution=-source.EmployeeContribution;copy.EmployerContribution=-source.EmployerContribution;copy.Taxable=-source.Taxable;copy.Irg=-source.Irg;copy.Net=-source.Net;copy.EmployerCost=-source.EmployerCost;copy.AdditionalEmployerContribution=-source.AdditionalEmployerContribution;copy.ValidatedAt=DateTime.UtcNow;if(source.AccountingEntryId!=null&&accounting!=null){security.Demand("ManageAccounting");copy.AccountingEntryId=accounting.ReversePayrollEntry(c,t,source.AccountingEntryId.Value);}
// Freeing the period reservation lets a replacement payslip for the same month be validated later.
CatalogSql.Execute(c,t,"DELETE FROM PayrollActivePeriod WHERE PayrollId=@p0",id);return Save(c,t,"Payroll",copy,"Validated");});}
/// <summary>
/// Only type N declarations for years already ended are accepted. Each prepared employee must
/// appear exactly once, with the same quarterly salaries, social number, birth date, start and end.
/// Other fields, such as names and durations, are taken from the submission as given when the files
/// are generated.
/// </summary>
public DeclarationArchive ArchiveCnasDas(CnasDeclaration value,PayrollReview review)
{if(value==null||value.Type!="N")throw new ArgumentException("CnasDeclarationInvalid");if(value.Year>=DateTime.Today.Year)throw new InvalidOperationException("FiscalPeriodNotEnded");return Write("ManagePayroll",(c,t)=>{var prepared=PrepareCnasDas(value.Year);if(value.Employees==null||value.Employees.Count!=prepared.Employees.Count||value.Employees.Select(m=>m.EmployeeId).Distinct().Count()!=prepared.Employees.Count)throw new ArgumentException("CnasPayrollMismatch");foreach(var source in prepared.Employees){var submitted=value.Employees.SingleOrDefault(v=>v.EmployeeId==source.EmployeeId);if(submitted==null||submitted.Salary1!=source.Salary1||submitted.Salary2!=source.Salary2||submitted.Salary3!=source.Salary3||submitted.Salary4!=source.Salary4||submitted.SocialNumber!=source.SocialNumber||submitted.BirthDate!=source.BirthDate||submitted.Start!=source.Start||submitted.End!=source.End)throw new ArgumentException("CnasPayrollMismatch");}var files=CnasDasFormat.Generate(value);
// The stored digest covers the prepared data built from payslips, not the submitted declaration.
return DeclarationArchiveRepository.Create(c,t,security,"CNAS-DAS",value.Year,value.Year.ToString(),value,DeclarationArchiveRepository.Digest(prepared),files,review);});}
/// <summary>
/// The CNAS- prefix restricts the list to social-security archives.
/// </summary>
public IReadOnlyList<DeclarationArchive> SocialDeclarations(){ReadRight();security.Demand("ManagePayroll");using(var c=factory.Open(true))return DeclarationArchiveRepository.List(c,"CNAS-");}
public byte[] SocialDeclarationFiles(string id){ReadRight();security.Demand("ManagePayroll");security.Demand("ExportReports");using(var c=factory.Open(true))return DeclarationArchiveRepository.Files(c,id,"CNAS-");}
/// <summary>
/// Returns true only to fit Write's generic signature.
/// </summary>
public void RecordSocialReceipt(string id,DeclarationReceipt receipt){Write("ManagePayroll",(c,t)=>{DeclarationArchiveRepository.Receipt(c,t,security,id,"CNAS-",receipt);return true;});}
/// <summary>
/// from must be a first of month and until a last of month. All validated records are summed,
/// reversals included, so a reversal's negated amounts cancel its original: gross 50000 plus -50000
/// gives 0. Identity fields come from the most recently validated payslip, and rows are sorted by
/// employee code.
/// </summary>
public IReadOnlyList<PayrollDeclarationRow> PayrollDeclaration(DateTime from,DateTime until){ReadRight();security.Demand("ManagePayroll");if(from>until||from.Year<2000||until.Year>2100||from.Day!=1||until.Day!=DateTime.DaysInMonth(until.Year,until.Month))throw new ArgumentException("PayrollInvalid");using(var c=factory.Open(true)){var shown=Read<PayrollRecord>(c,null,"Payroll").Where(p=>p.State=="Validated"&&new DateTime(p.Input.Year,p.Input.Month,1)>=new DateTime(from.Year,from.Month,1)&&new DateTime(p.Input.Year,p.Input.Month,1)<=new DateTime(until.Year,until.Month,1)).ToArray();return shown.GroupBy(p=>p.Employee.Id).Select(g=>{var latest=g.OrderByDescending(p=>p.ValidatedAt).First();return new PayrollDeclarationRow{EmployeeId=g.Key,EmployeeCode=latest.Employee.Code,EmployeeName=latest.Employee.Name,SocialNumber=latest.Employee.SocialNumber,NationalId=latest.Employee.NationalId,Gross=g.Sum(p=>p.Gross),ContributionBase=g.Sum(p=>p.ContributionBase),EmployeeContribution=g.Sum(p=>p.EmployeeContribution),EmployerContribution=g.Sum(p=>p.EmployerContribution),AdditionalEmployerContribution=g.Sum(p=>p.AdditionalEmployerContribution),Taxable=g.Sum(p=>p.Taxable),Irg=g.Sum(p=>p.Irg),Net=g.Sum(p=>p.Net)};}).OrderBy(r=>r.EmployeeCode).ToArray();}}
/// <summary>
/// A single draft payslip in the year blocks preparation. Reversals and the originals they reverse
/// are both dropped. A reversed month therefore counts only through a replacement payslip validated
/// later.
/// </summary>
public CnasDeclaration PrepareCnasDas(int year)
{ReadRight();security.Demand("ManagePayroll");if(year<2000||year>2099)throw new ArgumentException("PayrollInvalid");using(var c=factory.Open(true)){var payrolls=Read<PayrollRecord>(c,null,"Payroll").Where(p=>p.Input.Year==year).ToArray();if(payrolls.Any(p=>p.State=="Draft"))throw new InvalidOperationException("DeclarationDraftPayroll");var reversed=new HashSet<string>(payrolls.Where(p=>p.CorrectionOf!=null).Select(p=>p.CorrectionOf));var source=payrolls.Where(p=>p.State=="Validated"&&p.CorrectionOf==null&&!reversed.Contains(p.Id)).ToArray();var employees=Read<EmployeeRecord>(c,null,"Employee");var result=new CnasDeclaration{Year=year,LegalName=Convert.ToString(CatalogSql.Scalar(c,null,"SELECT LegalName FROM Company WHERE Id=1")),Address=Convert.ToString(CatalogSql.Scalar(c,null,"SELECT Address FROM Company WHERE Id=1"))};
// Start is the earliest contract start among the year's payslips. End is set only when every
// contract has an end and the latest falls in or before the year; otherwise it stays null. Single
// throws if an employee record no longer exists.
foreach(var group in source.GroupBy(p=>p.Employee.Id)){var employee=employees.Single(emp=>emp.Id==group.Key);var row=new CnasEmployee{EmployeeId=group.Key,LastName=employee.LastName,FirstName=employee.FirstName,SocialNumber=employee.SocialNumber,BirthDate=employee.BirthDate,Start=group.Min(p=>p.Contract.Start),End=group.All(p=>p.Contract.End!=null)&&group.Max(p=>p.Contract.End.Value).Year<=year?group.Max(p=>p.Contract.End):null,Observation=employee.Job};
// (Month-1)/3 maps months to quarters 0–3: May gives 4/3 = 1, the second quarter. Each quarterly
// salary is the sum of contribution bases.
var months=Enumerable.Range(0,4).Select(q=>group.Where(p=>(p.Input.Month-1)/3==q).OrderBy(p=>p.Input.Month).ToArray()).ToArray();var salary=months.Select(q=>q.Sum(p=>p.ContributionBase)).ToArray();row.Salary1=salary[0];row.Salary2=salary[1];row.Salary3=salary[2];row.Salary4=salary[3];
// A quarter's duration is its number of payslip months, but only when every month was paid in full
// hours under a contract covering the whole month; otherwise it is null. A quarter with no
// payslips gives 0, since All is true on an empty set.
var durations=months.Select(q=>q.All(p=>p.Input.PaidHours==p.Contract.HoursPerMonth&&p.Contract.Start<=new DateTime(year,p.Input.Month,1)&&(p.Contract.End==null||p.Contract.End.Value>=new DateTime(year,p.Input.Month,DateTime.DaysInMonth(year,p.Input.Month))))?(int?)q.Length:null).ToArray();row.Duration1=durations[0];row.Duration2=durations[1];row.Duration3=durations[2];row.Duration4=durations[3];result.Employees.Add(row);}return result;}}
/// <summary>
/// Lists approvals without the evidence bytes. ReviewedOn is stored as yyyy-MM-dd text and parsed
/// back invariantly.
/// </summary>
public IReadOnlyList<PayrollRuleApproval> RuleApprovals(){ReadRight();security.Demand("ManagePayroll");var result=new List<PayrollRuleApproval>();using(var c=factory.Open(true))using(var m=SqliteCommands.Create(c,"SELECT Id,RuleId,RuleRevision,AccountantName,ProfessionalRegistration,ReviewedOn,Opinion,EvidenceName,EvidenceSha256 FROM PayrollRuleApproval ORDER BY RecordedAt DESC")){using(var d=m.ExecuteReader())while(d.Read())result.Add(new PayrollRuleApproval{Id=d.GetString(0),RuleId=d.GetString(1),RuleRevision=d.GetInt32(2),AccountantName=d.GetString(3),ProfessionalRegistration=d.GetString(4),ReviewedOn=DateTime.ParseExact(d.GetString(5),"yyyy-MM-dd",CultureInfo.InvariantCulture),Opinion=d.GetString(6),EvidenceName=d.GetString(7),EvidenceSha256=d.GetString(8)});}return result;}
/// <summary>
/// The evidence digest is recomputed on each read; a mismatch with the stored digest throws instead
/// of returning the bytes.
/// </summary>
public byte[] RuleApprovalEvidence(string id){ReadRight();security.Demand("ManagePayroll");using(var c=factory.Open(true))using(var m=SqliteCommands.Create(c,"SELECT Evidence,EvidenceSha256 FROM PayrollRuleApproval WHERE Id=@p0")){SqliteCommands.Add(m,"@p0",id);using(var d=m.ExecuteReader()){if(!d.Read())throw new ArgumentException("PayrollApprovalMissing");var data=(byte[])d[0];if(DeclarationArchiveRepository.Digest(data)!=d.GetString(1))throw new InvalidDataException("DeclarationDigestMismatch");return data;}}}
/// <summary>
/// Evidence must be 1 to 8000000 bytes, and the review date can be no later than today and no
/// earlier than 2000. The file name may not contain path separators. One approval is allowed per
/// rule revision, with evidence hashed as lowercase SHA-256 hex without dashes. The rule itself is
/// returned unchanged; recording an approval does not bump its revision.
/// </summary>
public PayrollRule RecordRuleApproval(string id,int revision,PayrollReview review){if(review==null||review.Evidence==null||review.Evidence.Length<1||review.Evidence.Length>8000000||review.ReviewedOn.Date>DateTime.Today||review.ReviewedOn.Year<2000)throw new ArgumentException("PayrollApprovalInvalid");Text(review.AccountantName,150,true);Text(review.ProfessionalRegistration,100,true);Text(review.Opinion,4000,true);Text(review.EvidenceName,150,true);if(review.EvidenceName.IndexOfAny(new[]{'/','\\'})>=0)throw new ArgumentException("PayrollApprovalInvalid");return Write("ManagePayroll",(c,t)=>{var rule=Read<PayrollRule>(c,t,"PayrollRule").SingleOrDefault(r=>r.Id==id)??throw new ArgumentException("PayrollRuleMissing");if(rule.Revision!=revision)throw new InvalidOperationException("EnterpriseConflict");if(Convert.ToInt64(CatalogSql.Scalar(c,t,"SELECT COUNT(*) FROM PayrollRuleApproval WHERE RuleId=@p0 AND RuleRevision=@p1",id,revision))>0)throw new InvalidOperationException("PayrollApprovalExists");string digest;using(var sha=SHA256.Create())digest=BitConverter.ToString(sha.ComputeHash(review.Evidence)).Replace("-","").ToLowerInvariant();CatalogSql.Execute(c,t,"INSERT INTO PayrollRuleApproval(Id,RuleId,RuleRevision,AccountantName,ProfessionalRegistration,ReviewedOn,Opinion,EvidenceName,EvidenceSha256,Evidence,ActorId,RecordedAt) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11)",Guid.NewGuid().ToString("N"),id,revision,review.AccountantName,review.ProfessionalRegistration,review.ReviewedOn.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),review.Opinion,review.EvidenceName,digest,review.Evidence,security.ActorId,SqliteCommands.Utc(DateTime.UtcNow));SecurityService.Log(c,t,security.ActorId,security.ActorName,"RecordAccountantOpinion","PayrollRule",id,null,new{revision,review.AccountantName,digest});return rule;});}
}
}
