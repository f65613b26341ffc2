/*
 * Drives one human-resources page. Its section (employees, contracts, leaves, attendance, payroll
 * or rules) comes from the route id; Items holds the section's loaded rows, and Draft holds a deep
 * copy of the selected row for editing. Selecting a row, New and Reset rebuild Draft (and, for
 * payroll, Input and Calculation), then Capture a JSON baseline that IsDirty compares against.
 * Most commands send Draft or Input to the human-resources service, replace Draft with the
 * returned record and call Reload. Reload refetches the data while Loading blocks selection
 * writes, then restores the selection by Id. The rules section also keeps a separate review with
 * its own baseline for recording approvals with attached evidence.
 */
namespace Almefen.Desktop.ViewModels;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Commands;
using Navigation;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Security;

#pragma warning disable CA1506
public sealed class HumanResourcesPageViewModel : EnterprisePageViewModel
{
    private readonly IHumanResourcesService service;
    private readonly IOrganizationService organization;
    /// <summary>
    /// Committed list selection. Commands and Reload write this field directly to skip the guards
    /// in the Selected setter.
    /// </summary>
    private object? selected;
    /// <summary>
    /// Editable copy of the selection, or a new record of the section's type; never the same
    /// instance as an Items row after selection.
    /// </summary>
    private object? draft;
    /// <summary>
    /// JSON of Review at the last reset or recorded approval; IsDirty compares against it only in
    /// the rules section.
    /// </summary>
    private string? ReviewBaseline;
    /// <summary>
    /// Ignored while Reload runs or when CanReplace refuses. A payroll record with saved Input
    /// restores copies of that Input and of the record as Calculation; any other record gets an
    /// empty Input and no Calculation. Capture runs last, so the fresh draft counts as clean.
    /// </summary>
    public object? Selected { get => selected; set { if (Loading) return; if (!CanReplace()) return; if (SetProperty(ref selected, value)) { Draft = value == null ? NewRecord() : CopyObject(value); if (Draft is PayrollRecord record && record.Input != null) { Input = Copy(record.Input); Calculation = Copy(record); RaisePropertyChanged(nameof(Input)); RaisePropertyChanged(nameof(Calculation)); } else { Input = new(); Calculation = null; RaisePropertyChanged(nameof(Input)); RaisePropertyChanged(nameof(Calculation)); } Capture(); } } }
    public object? Draft { get => draft; private set => SetProperty(ref draft, value); }
    /// <summary>
    /// Round-trips through Newtonsoft JSON using the runtime type, so the copy has the same
    /// concrete type but only the members that serialize.
    /// </summary>
    private static object CopyObject(object value) => Newtonsoft.Json.JsonConvert.DeserializeObject(Newtonsoft.Json.JsonConvert.SerializeObject(value), value.GetType())!;
    /// <summary>
    /// Payroll, and any section not matched earlier, falls back to PayrollRecord.
    /// </summary>
    private object NewRecord() => IsEmployees ? new EmployeeRecord() : IsContracts ? new ContractRecord() : IsLeaves ? new LeaveRecord() : IsAttendance ? new AttendanceRecord() : IsRules ? new PayrollRule() : new PayrollRecord();
    public PayrollRecord? Calculation { get; private set; }
    public PayrollRubric? SelectedRubric { get; set; }
    public ICommand AddRubricCommand { get; }
    public ICommand RemoveRubricCommand { get; }
    /// <summary>
    /// Drops the first three characters of the route id, e.g. "hr/payroll" gives "payroll"; an id
    /// shorter than three characters throws.
    /// </summary>
    public string Section => Route.Id.Substring(3);
    /// <summary>
    /// False until a baseline exists; in the rules section, changes to Review also count, even when
    /// Draft and Input are unchanged.
    /// </summary>
    public override bool IsDirty { get => Baseline != null && (Snapshot() != Baseline || (IsRules && ReviewBaseline != Newtonsoft.Json.JsonConvert.SerializeObject(Review))); }
    /// <summary>
    /// Serializes Draft and Input together, so edits to payroll input count as changes even though
    /// Input is not part of Draft.
    /// </summary>
    private string Snapshot() => Newtonsoft.Json.JsonConvert.SerializeObject(new { Draft, Input });
    private void Capture() { Baseline = Snapshot(); RaisePropertyChanged(nameof(IsDirty)); }
    public bool IsEmployees => Section == "employees";
    public bool IsContracts => Section == "contracts";
    public bool IsLeaves => Section == "leaves";
    public bool IsAttendance => Section == "attendance";
    public bool IsPayroll => Section == "payroll";
    public bool IsRules => Section == "rules";
    public ObservableCollection<object> Items { get; } = [];
    public IReadOnlyList<EmployeeRecord> Employees { get; private set; } = [];
    public PayrollInput Input { get; set; } = new();
    public string LeaveBalanceLabel { get; private set; } = "";
    public IReadOnlyList<BranchRecord> Branches { get; private set; } = [];
    public IReadOnlyList<ContractRecord> Contracts { get; private set; } = [];
    public PayrollReview Review { get; private set; } = new();
    public ObservableCollection<PayrollRuleApproval> Approvals { get; } = [];
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand CalculateCommand { get; }
    public ICommand ValidateCommand { get; }
    public ICommand ReverseCommand { get; }
    public ICommand PdfCommand { get; }
    public ICommand CsvCommand { get; }
    public ICommand AttendanceCommand { get; }
    public ICommand LeaveBalanceCommand { get; }
    /// <summary>
    /// The organization service is optional; Reload checks it for null before loading branches.
    /// </summary>
    public HumanResourcesPageViewModel(NavigationRoute route, IHumanResourcesService service, IAppLogger logger, IOrganizationService? organization = null) : base(route, logger)
    {
        this.service = service;
        this.organization = organization!;
        // Runs first because it sets ReviewBaseline and creates the review commands that the page
        // binds to.
        InitializeReview();
        Draft = NewRecord();
        // Input.Rubrics is reassigned to a new list, and Input is re-raised, so bound views pick
        // up the added row.
        AddRubricCommand = new RelayCommand(_ => { Input.Rubrics.Add(new PayrollRubric()); Input.Rubrics = Input.Rubrics.ToList(); RaisePropertyChanged(nameof(Input)); });
        // Enabled only while a rubric is selected.
        RemoveRubricCommand = new RelayCommand(_ => { Input.Rubrics.Remove(SelectedRubric!); Input.Rubrics = Input.Rubrics.ToList(); RaisePropertyChanged(nameof(Input)); }, _ => SelectedRubric != null);
        // Writes the selected field directly so the Selected setter doesn't copy anything, then
        // clears the payroll state and captures a clean baseline.
        NewCommand = new RelayCommand(_ => { if (!CanReplace()) return; selected = null; RaisePropertyChanged(nameof(Selected)); Draft = NewRecord(); Input = new(); Calculation = null; RaisePropertyChanged(nameof(Calculation)); RaisePropertyChanged(nameof(Input)); Capture(); });
        // Discards the pending review as well, then rebuilds Draft the same way the Selected
        // setter does, but without asking CanReplace.
        ResetCommand = new RelayCommand(_ => { ResetReview(); Draft = selected == null ? NewRecord() : CopyObject(selected); if (Draft is PayrollRecord record && record.Input != null) { Input = Copy(record.Input); Calculation = Copy(record); RaisePropertyChanged(nameof(Input)); RaisePropertyChanged(nameof(Calculation)); } else { Input = new(); Calculation = null; RaisePropertyChanged(nameof(Input)); RaisePropertyChanged(nameof(Calculation)); } Capture(); });
        SearchCommand = new RelayCommand(_ => { if (CanReplace()) Run(Reload); });
        // Dispatches on Draft's runtime type, and the record the service returns becomes the new
        // Draft. Enabled unless Draft is a payroll record whose State is not "Draft".
        SaveCommand = new RelayCommand(_ => Run(() =>
        {
            if (Draft is EmployeeRecord employee) Draft = service.SaveEmployee(employee);
            else if (Draft is ContractRecord contract) Draft = service.SaveContract(contract);
            else if (Draft is LeaveRecord leave) Draft = service.SaveLeave(leave);
            else if (Draft is AttendanceRecord attendance) Draft = service.SaveAttendance(attendance);
            else if (Draft is PayrollRule rule) Draft = service.SaveRule(rule);
            else
            {
                PayrollRecord current = (Draft as PayrollRecord)!;
                // Payroll is always recalculated from Input before saving. Copying Id and Revision
                // from the current draft makes the save target the same record.
                PayrollRecord calculated = service.Calculate(Input);
                calculated.Id = current.Id;
                calculated.Revision = current.Revision;
                Draft = service.SavePayroll(calculated);
                Calculation = (PayrollRecord)Draft;
                RaisePropertyChanged(nameof(Calculation));
            }
            // Re-capturing after the save makes the returned record the clean baseline; Reload
            // then finds it again in Items by Id.
            selected = Draft; Capture(); Reload();
        }), _ => Draft is not PayrollRecord payroll || payroll.State == "Draft");
        // Previews a calculation only. Calculation is not part of Snapshot, so IsDirty is
        // unaffected.
        CalculateCommand = new RelayCommand(_ => Run(() => { Calculation = service.Calculate(Input); RaisePropertyChanged(nameof(Calculation)); }));
        // Sends Id and Revision of the saved draft; unsaved edits are refused before the call.
        // Enabled only for a payroll in State "Draft" that has Input and no pending changes.
        ValidateCommand = new RelayCommand(_ => Run(() => { if (IsDirty) throw new InvalidOperationException("InventorySaveOrCancel"); PayrollRecord current = (PayrollRecord)Draft!; Draft = service.ValidatePayroll(current.Id, current.Revision); Calculation = (PayrollRecord)Draft; RaisePropertyChanged(nameof(Calculation)); selected = Draft; Capture(); Reload(); }), _ => Draft is PayrollRecord payroll && payroll.Input != null && payroll.State == "Draft" && !IsDirty);
        // Enabled only for a validated payroll that is not itself a correction (CorrectionOf is
        // null).
        ReverseCommand = new RelayCommand(_ => Run(() => { PayrollRecord current = (PayrollRecord)Draft!; Draft = service.ReversePayroll(current.Id, current.Revision); Calculation = (PayrollRecord)Draft; RaisePropertyChanged(nameof(Calculation)); selected = Draft; Capture(); Reload(); }), _ => Draft is PayrollRecord payroll && payroll.State == "Validated" && payroll.CorrectionOf == null);
        AttendanceCommand = new RelayCommand(_ => Run(() =>
        {
            // Keeps only attendance rows matching Input's employee, year and month. For example,
            // rows of 8 and 7.5 hours give PaidHours 15.5. Changing Input this way marks the page
            // dirty.
            AttendanceRecord[] rows = service.Attendance().Where(a => a.EmployeeId == Input.EmployeeId && a.Date.Year == Input.Year && a.Date.Month == Input.Month).ToArray();
            if (rows.Length == 0) throw new ArgumentException("HrAttendanceMissing");
            Input.PaidHours = rows.Sum(a => a.Hours);
            Input.OvertimeHours = rows.Sum(a => a.Overtime);
            RaisePropertyChanged(nameof(Input));
        }));
        // Expects Draft to be a leave record. The balance at the leave's end date is formatted
        // with "0.##", so 12.5 shows "12.5" and 3 shows "3".
        LeaveBalanceCommand = new RelayCommand(_ => Run(() => { LeaveRecord leave = (Draft as LeaveRecord)!; LeaveBalanceLabel = service.LeaveBalance(leave.EmployeeId, leave.End).ToString("0.##") + " " + Text.Get("HrLeaveDays"); RaisePropertyChanged(nameof(LeaveBalanceLabel)); }));
        PdfCommand = new RelayCommand(_ => Run(() =>
        {
            // Permission demands run only when a security service is registered. The PDF export
            // needs a payroll Draft that has Input.
            SecurityAccess.Service?.Demand("ManagePayroll");
            if (Draft is PayrollRecord payroll && payroll.Input != null) { EnterpriseExport.Payroll(payroll, null); return; }
            throw new ArgumentException("PayrollMissing");
        }));
        CsvCommand = new RelayCommand(_ => Run(() =>
        {
            // Every CSV export needs ExportReports, and payroll also needs ManagePayroll. The
            // column paths differ by section; the rules section takes the final default set.
            SecurityAccess.Service?.Demand("ExportReports");
            if (IsPayroll)
            {
                SecurityAccess.Service?.Demand("ManagePayroll");
                EnterpriseExport.Export(Title, Items.Cast<PayrollRecord>(), ["Employee.Code", "Employee.Name", "Employee.NationalId", "Employee.SocialNumber", "Input.Year", "Input.Month", "State", "Gross", "ContributionBase", "EmployeeContribution", "EmployerContribution", "Irg", "Net"], false);
                return;
            }
            if (IsEmployees) { EnterpriseExport.Export<object>(Title, Items, ["Code", "Name", "NationalId", "SocialNumber", "Job", "Active"], false); return; }
            if (IsContracts) { EnterpriseExport.Export<object>(Title, Items, ["EmployeeId", "Type", "Start", "End", "BaseSalary", "HoursPerMonth"], false); return; }
            if (IsLeaves) { EnterpriseExport.Export<object>(Title, Items, ["EmployeeId", "Type", "Start", "End", "Days", "State"], false); return; }
            if (IsAttendance) { EnterpriseExport.Export<object>(Title, Items, ["EmployeeId", "Date", "Hours", "Overtime", "UnpaidHours"], false); return; }
            EnterpriseExport.Export<object>(Title, Items, ["Name", "From", "Until", "Regime", "EmployeeRate", "EmployerRate", "Revision"], false);
        }));
        // Baseline is captured before the first load so IsDirty is defined from the start.
        Capture(); Run(Reload);
    }
    /// <summary>
    /// Draft is not touched here, so unsaved edits survive a reload.
    /// </summary>
    private void Reload()
    {
        // Set for the whole refill so that binding writes to Selected, triggered as Items is
        // cleared, are ignored.
        Loading = true;
        try
        {
            if (IsRules) Replace(Approvals, service.RuleApprovals());
            Employees = service.Employees();
            Contracts = service.Contracts();
            RaisePropertyChanged(nameof(Employees)); RaisePropertyChanged(nameof(Contracts));
            // Branches load only when an organization service was given and the user has
            // ViewOrganization.
            if (organization != null && SecurityAccess.Has("ViewOrganization")) { Branches = organization.Branches(); RaisePropertyChanged(nameof(Branches)); }
            // Row source depends on the section; the payroll section, and any section not matched
            // earlier, lists payrolls.
            IEnumerable rows = IsEmployees ? Employees : IsContracts ? service.Contracts() : IsLeaves ? service.Leaves() : IsAttendance ? service.Attendance() : IsRules ? service.Rules() : service.Payrolls();
            // Only BusinessRecord rows can keep their selection; the id is read before Items is
            // cleared.
            string? selectedId = (selected as BusinessRecord)?.Id;
            Items.Clear(); foreach (object row in rows) Items.Add(row);
            // Becomes null when the previous row is no longer listed; the finally block then
            // re-raises Selected so the view follows.
            selected = Items.OfType<BusinessRecord>().FirstOrDefault(r => r.Id == selectedId);
        }
        finally { Loading = false; RaisePropertyChanged(nameof(Selected)); }
    }
    public PayrollRuleApproval? SelectedApproval { get; set; }
    /// <summary>
    /// These review commands are assigned in InitializeReview rather than in the constructor body,
    /// hence the private setters and null! defaults.
    /// </summary>
    public ICommand ExportRuleReviewPackageCommand { get; private set; } = null!;
    public ICommand AttachRuleOpinionCommand { get; private set; } = null!;
    public ICommand RecordRuleOpinionCommand { get; private set; } = null!;
    public ICommand ExportRuleOpinionCommand { get; private set; } = null!;
    /// <summary>
    /// Replaces the review with an empty one and moves its baseline, so discarded review edits no
    /// longer mark the page dirty.
    /// </summary>
    private void ResetReview() { Review = new(); ReviewBaseline = Newtonsoft.Json.JsonConvert.SerializeObject(Review); RaisePropertyChanged(nameof(Review)); }
    private void InitializeReview()
    {
        ReviewBaseline = Newtonsoft.Json.JsonConvert.SerializeObject(Review);
        ExportRuleReviewPackageCommand = new RelayCommand(_ => Run(() => { Microsoft.Win32.SaveFileDialog dialog = new() { Filter = "ZIP|*.zip", FileName = "regles-paie-dossier-comptable.zip" }; if (dialog.ShowDialog() == true) File.WriteAllBytes(dialog.FileName, service.PayrollReviewPackage()); }), _ => IsRules);
        // Accepts files of 1 to 8,000,000 bytes and throws otherwise. Storing the bytes and name
        // in Review makes the rules page dirty until the review is recorded or reset.
        AttachRuleOpinionCommand = new RelayCommand(_ => Run(() => { Microsoft.Win32.OpenFileDialog dialog = new() { Filter = "Justificatif (*.pdf;*.txt)|*.pdf;*.txt", CheckFileExists = true }; if (dialog.ShowDialog() != true) return; FileInfo file = new(dialog.FileName); if (file.Length < 1 || file.Length > 8_000_000) throw new ArgumentException("PayrollApprovalInvalid"); Review.Evidence = File.ReadAllBytes(dialog.FileName); Review.EvidenceName = file.Name; RaisePropertyChanged(nameof(Review)); }), _ => IsRules);
        // Compares Snapshot rather than IsDirty, because the pending review itself makes IsDirty
        // true. Enabled only for a rule with Revision above zero. After recording, the review
        // baseline moves to the current Review so it no longer counts as a change.
        RecordRuleOpinionCommand = new RelayCommand(_ => Run(() => { if (Snapshot() != Baseline) throw new InvalidOperationException("InventorySaveOrCancel"); PayrollRule current = (PayrollRule)Draft!; Draft = service.RecordRuleApproval(current.Id, current.Revision, Review); selected = Draft; ReviewBaseline = Newtonsoft.Json.JsonConvert.SerializeObject(Review); Capture(); Reload(); }), _ => IsRules && Draft is PayrollRule { Revision: > 0 });
        // Offers the approval's stored evidence name as the default file name.
        ExportRuleOpinionCommand = new RelayCommand(_ => Run(() => { Microsoft.Win32.SaveFileDialog dialog = new() { FileName = SelectedApproval!.EvidenceName, Filter = "Document (*.*)|*.*" }; if (dialog.ShowDialog() == true) File.WriteAllBytes(dialog.FileName, service.RuleApprovalEvidence(SelectedApproval.Id)); }), _ => SelectedApproval != null);
    }
}
#pragma warning restore CA1506
