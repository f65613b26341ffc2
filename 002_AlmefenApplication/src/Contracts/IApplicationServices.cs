/*
 * Declares the service and repository contracts the application layer is written against, spanning
 * accounting, agenda, logging, storage paths, backup, catalog, company identity, database setup,
 * feature flags, finance, human resources, preferences, notifications, organization, partners,
 * printing, products and reports. Data crosses these contracts as the DTO and domain types
 * imported here. Several write methods take a record id together with a revision number. Some
 * areas follow a prepare, check and archive shape: one method returns a draft or declaration, and
 * the next methods accept that same type. Reports can be read one page per call or through a
 * disposable snapshot.
 */
using Almefen.Application.DTO;
using Almefen.Domain;
using Almefen.Domain.Entities;
using Almefen.Domain.Enums;
using System;
using System.Collections.Generic;

namespace Almefen.Application.Contracts
{
    /// <summary>Journal, ledger, bank, fixed asset and fiscal statement service.</summary>
    public interface IAccountingService
    {
        IReadOnlyList<FiscalFormChoice> FiscalForms();
        /// <summary>
        /// Both period bounds are optional and default to null. The returned FiscalFormDraft is the
        /// type that FiscalControls, FiscalReviewPackage, PreviewFiscalForm and ArchiveFiscalForm
        /// take.
        /// </summary>
        FiscalFormDraft PrepareFiscalForm(string code, int year, DateTime? from = null, DateTime? until = null);
        IReadOnlyList<FiscalControl> FiscalControls(FiscalFormDraft draft);
        /// <summary>
        /// The review package and the preview both come back as raw byte arrays, and the contract
        /// fixes no format for them.
        /// </summary>
        byte[] FiscalReviewPackage(FiscalFormDraft draft);
        byte[] PreviewFiscalForm(FiscalFormDraft draft);
        /// <summary>
        /// Archiving pairs the draft with a PayrollReview and yields a DeclarationArchive. Stored
        /// declarations are listed by FiscalDeclarations, and FiscalDeclarationFiles and
        /// RecordFiscalReceipt address them by a string id.
        /// </summary>
        DeclarationArchive ArchiveFiscalForm(FiscalFormDraft draft, PayrollReview review);
        IReadOnlyList<DeclarationArchive> FiscalDeclarations();
        byte[] FiscalDeclarationFiles(string id);
        void RecordFiscalReceipt(string id, DeclarationReceipt receipt);
        IReadOnlyList<BankAccountRecord> Banks();
        BankAccountRecord CreateBank(BankAccountRecord bank);
        /// <summary>
        /// Statements are listed per bank by a numeric bank id. The reconcile, match and finalize
        /// calls below work on a statement id instead.
        /// </summary>
        IReadOnlyList<BankStatementRecord> BankStatements(long bankId);
        BankStatementRecord ImportBankStatement(BankStatementRecord statement);
        BankReconciliation ReconcileBank(long statementId);
        /// <summary>
        /// Takes two separate id lists, one of statement lines and one of book lines, so one call
        /// can pair several lines on each side. UnmatchBank addresses a match by a string id, not
        /// by these line ids.
        /// </summary>
        void MatchBank(long statementId, IReadOnlyList<long> bankLines, IReadOnlyList<long> bookLines);
        void UnmatchBank(string matchId);
        void FinalizeBank(long statementId);
        IReadOnlyList<FixedAssetRecord> Assets();
        /// <summary>
        /// BookAsset and DisposeAsset address assets by a string id, unlike the long ids used for
        /// entries, banks and statements. DisposeAsset also takes the revision, the disposal date
        /// and the proceeds amount.
        /// </summary>
        FixedAssetRecord SaveAsset(FixedAssetRecord asset);
        long BookAsset(string id);
        int Depreciate(int year);
        long DisposeAsset(string id, int revision, DateTime date, decimal proceeds);
        AccountingNotesRecord Notes(int year);
        AccountingNotesRecord SaveNotes(AccountingNotesRecord value);
        IReadOnlyList<AccountingAccount> Accounts();
        AccountingAccount SaveAccount(AccountingAccount value);
        IReadOnlyList<AccountingEntry> Entries(DateTime from, DateTime until);
        AccountingEntry Get(long id);
        AccountingEntry Save(AccountingEntry value);
        /// <summary>
        /// Posting needs the entry's revision as well as its id. Reverse instead takes a date and a
        /// reason text.
        /// </summary>
        AccountingEntry Post(long id, int revision);
        AccountingEntry Reverse(long id, DateTime date, string reason);
        /// <summary>
        /// The branch filter is optional and defaults to null. Ledger also accepts an optional
        /// account string.
        /// </summary>
        IReadOnlyList<BalanceRow> Balance(DateTime from, DateTime until, long? branch = null);
        IReadOnlyList<LedgerRow> Ledger(DateTime from, DateTime until, string account = null, long? branch = null);
        IReadOnlyList<AccountingYear> Years();
        void CloseYear(int year);
        void Match(IReadOnlyList<long> lines, string code);
        int ImportCommercial(DateTime from, DateTime until);
        IReadOnlyList<StatementRow> Statements(int year, string kind);
    }

    /// <summary>Shared agenda items and reminders.</summary>
    public interface IAgendaService
    {
        IReadOnlyList<AgendaItem> List();
        AgendaItem Save(AgendaItem item);
        /// <summary>
        /// Delete and Snooze both take the item's revision, as a long, alongside its string id.
        /// </summary>
        void Delete(string id, long revision);
        IReadOnlyList<UserAccount> Users();
        /// <summary>
        /// The moment to evaluate against is a parameter, so the caller supplies the clock value.
        /// </summary>
        IReadOnlyList<AgendaItem> Reminders(DateTime now);
        void Snooze(string id, long revision, DateTime until);
    }

    /// <summary>Diagnostic event writer.</summary>
    public interface IAppLogger
    {
        void Information(string message);
        void Error(string message, Exception exception);
    }

    /// <summary>
    /// Directory locations are exposed as plain string properties. EnsureDirectories is the one
    /// method here, taking no arguments and returning nothing.
    /// </summary>
    public interface IApplicationPaths
    {
        string WorkspaceDirectory { get; }
        string DataDirectory { get; }
        string AssetsDirectory { get; }
        string TemplatesDirectory { get; }
        string SettingsDirectory { get; }
        string LogsDirectory { get; }
        string InstallationDirectory { get; }
        void EnsureDirectories();
    }

    /// <summary>Backup archive creation, inspection and restore preparation.</summary>
    public interface IBackupService
    {
        BackupSettings Settings();
        /// <summary>
        /// The encryption password is passed as a separate argument rather than inside
        /// BackupSettings.
        /// </summary>
        void SaveSettings(BackupSettings settings, string encryptionPassword);
        BackupResult Create(string destination, string password);
        /// <summary>
        /// Inspect and PrepareRestore each take the archive string and a password, and firstRun
        /// defaults to false on both.
        /// </summary>
        BackupInspection Inspect(string archive, string password, bool firstRun = false);
        RestorePreparation PrepareRestore(string archive, string password, bool firstRun = false);
        IReadOnlyList<BackupHistoryRecord> History();
        /// <summary>
        /// closing defaults to false. The result is a string, not a BackupResult.
        /// </summary>
        string RunAutomatic(bool closing = false);
    }

    public interface ICatalogImportReader
    {
        ImportTable Read(string path);
    }

    public interface ICatalogRepository
    {
        /// <summary>
        /// Search pages over Product values, while Get and Save work with the separate
        /// CatalogRecord type.
        /// </summary>
        Page<Product> Search(CatalogFilter filter, PageRequest page);
        CatalogRecord Get(long id);
        CatalogRecord Save(CatalogRecord record);
        IReadOnlyList<CatalogLookup> Lookups(CatalogLookupKind kind, bool includeArchived = false);
        CatalogLookup SaveLookup(CatalogLookupKind kind, CatalogLookup item);
        IReadOnlyList<CatalogLookup> Suppliers();
        /// <summary>
        /// ValidateImport and Import take the same record list, so the messages returned here can
        /// be shown before Import is called. Import itself returns an int.
        /// </summary>
        IReadOnlyList<string> ValidateImport(IReadOnlyList<CatalogRecord> records);
        int Import(IReadOnlyList<CatalogRecord> records);
    }

    /// <summary>Single-company professional/fiscal identity editor and initial installation writer.</summary>
    public interface ICompanyRepository
    {
        Company Get();
        /// <summary>
        /// logoSourcePath is optional on both Save and Initialize and defaults to null.
        /// </summary>
        Company Save(Company company, string logoSourcePath = null);
        Company Initialize(InitialCompanySetup setup, string logoSourcePath = null);
    }

    public interface IDatabaseInitializer
    {
        int Initialize(string applicationVersion);
    }

    public interface IFeatureService
    {
        bool IsEnabled(Feature feature);
    }

    /// <summary>Invoice balances, payments, cash sessions and expenses.</summary>
    public interface IFinanceRepository
    {
        FinanceOptions Options();
        IReadOnlyList<FinanceLookup> Lookups(FinanceLookupKind kind);
        /// <summary>
        /// Also takes a user id, unlike SaveLookup on the catalog contract.
        /// </summary>
        FinanceLookup SaveLookup(FinanceLookupKind kind, FinanceLookup value, long userId);
        /// <summary>
        /// Invoice, payment, balance and statement queries take a FinanceSide first, so one
        /// contract covers each side it distinguishes. Cash sessions and expenses take no side
        /// argument.
        /// </summary>
        Page<InvoiceBalance> Invoices(FinanceSide side, FinanceFilter filter, PageRequest page);
        InvoiceBalance Invoice(FinanceSide side, long id);
        Page<PaymentRecord> Payments(FinanceSide side, FinanceFilter filter, PageRequest page);
        PaymentRecord Payment(FinanceSide side, long id);
        long Pay(PaymentRequest request);
        long Allocate(PaymentAllocationRequest request);
        long ReversePayment(FinanceSide side, FinanceReversal request);
        Page<PartyBalance> Balances(FinanceSide side, FinanceFilter filter, PageRequest page);
        PartyStatement Statement(FinanceSide side, long partyId, FinanceFilter filter, PageRequest page);
        Page<CashSessionRecord> Sessions(PageRequest page);
        /// <summary>
        /// OpenSession and CloseSession each take a string key first. CloseSession also needs the
        /// session id, its revision, the counted amount and a reason string.
        /// </summary>
        long OpenSession(string key, long registerId, long userId, decimal opening, string notes);
        long CloseSession(string key, long id, long revision, long userId, decimal counted, string reason);
        long MoveCash(CashRequest request);
        /// <summary>
        /// Payment, cash and expense reversals all take a FinanceReversal request. Only
        /// ReversePayment also takes a FinanceSide.
        /// </summary>
        long ReverseCash(FinanceReversal request);
        Page<CashRecord> CashMovements(long sessionId, FinanceFilter filter, PageRequest page);
        long Spend(ExpenseRequest request);
        long ReverseExpense(FinanceReversal request);
        Page<ExpenseRecord> Expenses(FinanceFilter filter, PageRequest page);
        string AttachmentPath(long attachmentId);
    }

    /// <summary>Administered compliance rules, payroll documents, and social declarations.</summary>
    public interface IHumanResourcesService
    {
        byte[] PayrollReviewPackage();
        byte[] CnasReviewPackage(CnasDeclaration value);
        /// <summary>
        /// Returns the CnasDeclaration that both CnasReviewPackage and ArchiveCnasDas take, the
        /// same shape as the fiscal form methods of IAccountingService. Archived declarations are
        /// then addressed by string id.
        /// </summary>
        CnasDeclaration PrepareCnasDas(int year);
        IReadOnlyList<PayrollDeclarationRow> PayrollDeclaration(DateTime from, DateTime until);
        DeclarationArchive ArchiveCnasDas(CnasDeclaration value, PayrollReview review);
        IReadOnlyList<DeclarationArchive> SocialDeclarations();
        byte[] SocialDeclarationFiles(string id);
        void RecordSocialReceipt(string id, DeclarationReceipt receipt);
        IReadOnlyList<PayrollRuleApproval> RuleApprovals();
        byte[] RuleApprovalEvidence(string id);
        /// <summary>
        /// Takes the rule's string id, its revision and a PayrollReview, and returns the resulting
        /// PayrollRule.
        /// </summary>
        PayrollRule RecordRuleApproval(string id, int revision, PayrollReview review);
        IReadOnlyList<EmployeeRecord> Employees();
        EmployeeRecord SaveEmployee(EmployeeRecord value);
        IReadOnlyList<ContractRecord> Contracts();
        ContractRecord SaveContract(ContractRecord value);
        IReadOnlyList<LeaveRecord> Leaves();
        LeaveRecord SaveLeave(LeaveRecord value);
        IReadOnlyList<AttendanceRecord> Attendance();
        AttendanceRecord SaveAttendance(AttendanceRecord value);
        IReadOnlyList<PayrollRule> Rules();
        PayrollRule SaveRule(PayrollRule value);
        /// <summary>
        /// Turns a PayrollInput into a PayrollRecord. ValidatePayroll and ReversePayroll then
        /// address stored records by string id and revision.
        /// </summary>
        PayrollRecord Calculate(PayrollInput value);
        PayrollRecord SavePayroll(PayrollRecord value);
        PayrollRecord ValidatePayroll(string id, int revision);
        IReadOnlyList<PayrollRecord> Payrolls();
        PayrollRecord ReversePayroll(string id, int revision);
        /// <summary>
        /// Reads the balance of one employee, given by string id, at a chosen date.
        /// </summary>
        decimal LeaveBalance(string employeeId, DateTime at);
    }

    /// <summary>User interface preferences store.</summary>
    public interface IInterfacePreferencesStore
    {
        InterfacePreferences Load();
        void Save(InterfacePreferences preferences);
    }

    /// <summary>Business notifications.</summary>
    public interface INotificationService
    {
        IReadOnlyList<BusinessNotification> List();
    }

    /// <summary>Company workspaces, branches, financial snapshots and consolidations.</summary>
    public interface IOrganizationService
    {
        /// <summary>
        /// Takes a username and password along with the company id and year.
        /// </summary>
        CompanyFinancialSnapshot CaptureFinancialSnapshot(string companyId, int year, string username, string password);
        IReadOnlyList<CompanyFinancialSnapshot> FinancialSnapshots();
        IReadOnlyList<ConsolidationRecord> Consolidations();
        ConsolidationRecord SaveConsolidation(ConsolidationRecord value);
        ConsolidationReport CalculateConsolidation(ConsolidationRecord value);
        ConsolidationRecord ReviewConsolidation(string id, int revision, PayrollReview review);
        byte[] ConsolidationFiles(string archiveId);
        IReadOnlyList<BranchRecord> Branches();
        BranchRecord SaveBranch(BranchRecord branch);
        IReadOnlyList<CompanyWorkspace> Companies();
        CompanyWorkspace CreateCompany(string name);
        /// <summary>
        /// CurrentCompanyId has no setter in this contract; SelectCompany is where a chosen id is
        /// passed in.
        /// </summary>
        string CurrentCompanyId { get; }
        void SelectCompany(string id);
    }

    /// <summary>Customer or supplier records and their document history.</summary>
    public interface IPartnerRepository
    {
        Page<TradingPartner> Search(PartnerKind kind, PartnerFilter filter, PageRequest page);
        TradingPartner Get(PartnerKind kind, long id);
        TradingPartner Save(TradingPartner value);
        /// <summary>
        /// History is paged, and takes the partner kind, the partner id and a documentType string.
        /// </summary>
        Page<PartnerHistoryEntry> History(PartnerKind kind, long id, string documentType, PageRequest page);
    }

    /// <summary>Library of print templates.</summary>
    public interface IPrintingService
    {
        PrintingSettings Load();
        /// <summary>
        /// Save can mark a template as default in the same call through makeDefault. SetDefault
        /// does the same by id.
        /// </summary>
        void Save(PrintTemplate template, bool makeDefault);
        void Delete(string id);
        void SetDefault(string id);
        PrintTemplate Resolve(string id);
    }

    /// <summary>Product creation, loading and search.</summary>
    public interface IProductRepository
    {
        long Create(Product product, long userId);
        Product Get(long id);
        Page<Product> Search(string prefix, PageRequest page);
    }

    /// <summary>Read-only reports.</summary>
    public interface IReportRepository
    {
        DateTime Today();
        ReportResult Run(ReportKind kind, ReportFilter filter, PageRequest page);
        /// <summary>
        /// Run returns one page per call. Open returns an IReportSnapshot, which is read page by
        /// page and, because it extends IDisposable, must be disposed by the caller.
        /// </summary>
        IReportSnapshot Open(ReportKind kind, ReportFilter filter);
    }

    /// <summary>One frozen read transaction for export and print.</summary>
    public interface IReportSnapshot : IDisposable
    {
        ReportResult Read(PageRequest page);
    }
}
