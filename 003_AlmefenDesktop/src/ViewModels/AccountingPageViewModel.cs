/*
 * Backs an accounting page whose tabs cover the chart of accounts, journal entries, balance,
 * ledger, statements, year closing, fixed assets, notes and bank reconciliation, all served
 * through IAccountingService. Reload fills every list for the chosen period and year, then puts
 * back the selections by Id or Code, while LoadBank does the same for the selected bank's
 * statements. Four editable drafts (entry, account, asset, notes) are serialized to JSON and
 * compared with a captured baseline to decide IsDirty. The Loading flag makes the selection
 * setters ignore changes while collections are being replaced, and each command passes its work to
 * Run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Security;

namespace Almefen.Desktop.ViewModels;

public sealed class AccountingPageViewModel : EnterprisePageViewModel
{
    /// <summary>
    /// Backing fields that LoadBank and CreateBankCommand write directly, so that the setters'
    /// Loading checks and reload side effects are bypassed.
    /// </summary>
    private BankAccountRecord? selectedBank;
    private BankStatementRecord? selectedStatement;
    private BankReconciliation? reconciliation;
    private readonly IAccountingService service;
    private readonly IOrganizationService organization;
    private FixedAssetRecord? selectedAsset;
    private FixedAssetRecord assetDraft=new();
    private AccountingNotesRecord notesDraft=new();
    private AccountingEntry? selected;
    private AccountingAccount? selectedAccount;
    /// <summary>
    /// Stays null until an entry is selected or NewCommand runs, which is why IsDraft and
    /// ReverseCommand read it with a null-conditional.
    /// </summary>
    private AccountingEntry draft=null!;
    private AccountingAccount accountDraft=null!;
    public ObservableCollection<BankAccountRecord> Banks{get;}=new();
    public ObservableCollection<BankStatementRecord> BankStatements{get;}=new();
    public BankAccountRecord BankDraft{get;}=new();public BankStatementRecord BankImport{get;}=new();
    /// <summary>
    /// Ignored while Loading. A real change reloads the statements of the newly selected bank.
    /// </summary>
    public BankAccountRecord? SelectedBank{get=>selectedBank;set{if(Loading)return;if(SetProperty(ref selectedBank,value))Run(()=>{LoadBank();});}}
    /// <summary>
    /// A changed statement gets its reconciliation from the service, and clearing the selection
    /// clears the reconciliation.
    /// </summary>
    public BankStatementRecord? SelectedStatement{get=>selectedStatement;set{if(Loading)return;if(SetProperty(ref selectedStatement,value))Run(()=>{Reconciliation=value==null?null:service.ReconcileBank(value.Id);});}}
    public BankReconciliation? Reconciliation{get=>reconciliation;private set=>SetProperty(ref reconciliation,value);}
    /// <summary>
    /// Id lists typed by the user, split and parsed by Ids when MatchBankCommand runs.
    /// </summary>
    public string BankLineIds{get;set;}=""; public string BankBookIds{get;set;}=""; public string BankMatchCode{get;set;}="";
    public ICommand CreateBankCommand{get;private set;}=null!;public ICommand ImportBankCsvCommand{get;private set;}=null!;public ICommand SaveBankStatementCommand{get;private set;}=null!;
    public ICommand MatchBankCommand{get;private set;}=null!;public ICommand UnmatchBankCommand{get;private set;}=null!;public ICommand FinalizeBankCommand{get;private set;}=null!;
    private void InitializeBank(){
        // After creation the bank list is fetched again and the new bank is picked by Id through
        // the field. Single throws unless exactly one row matches. The change is then raised and
        // the statements are loaded once.
        CreateBankCommand=new RelayCommand(_=>Run(()=>{var created=service.CreateBank(BankDraft);Replace(Banks,service.Banks());selectedBank=Banks.Single(b=>b.Id==created.Id);RaisePropertyChanged(nameof(SelectedBank));LoadBank();}));
        // A cancelled dialog does nothing. Files over 8,000,000 bytes are rejected. The
        // UTF8Encoding built with throwOnInvalidBytes true makes malformed UTF-8 throw instead of
        // being replaced.
        ImportBankCsvCommand=new RelayCommand(_=>Run(()=>{var d=new OpenFileDialog{Filter="CSV UTF-8 (*.csv)|*.csv",CheckFileExists=true};if(d.ShowDialog()==true){if(new FileInfo(d.FileName).Length>8_000_000)throw new ArgumentException("BankCsvInvalid");BankImport.Lines=BankStatementCsv.Read(File.ReadAllText(d.FileName,new System.Text.UTF8Encoding(false,true)));RaisePropertyChanged(nameof(BankImport));}}));
        // After import the draft is primed for the next period. For example, a saved statement
        // ending 31 Jan with closing 500 leaves From and Until at 1 Feb and Opening and Closing at
        // 500, with Lines, Reference and ConfirmPriorCleared reset.
        SaveBankStatementCommand=new RelayCommand(_=>Run(()=>{BankImport.BankId=SelectedBank!.Id;var saved=service.ImportBankStatement(BankImport);LoadBank(saved.Id);BankImport.Lines=new();BankImport.From=saved.Until.AddDays(1);BankImport.Until=BankImport.From;BankImport.Opening=BankImport.Closing=saved.Closing;BankImport.Reference="";BankImport.ConfirmPriorCleared=false;RaisePropertyChanged(nameof(BankImport));}),_=>SelectedBank!=null);
        // Matching, unmatching and finalizing are enabled only for a selected statement that is
        // not yet finalized.
        MatchBankCommand=new RelayCommand(_=>Run(()=>{service.MatchBank(SelectedStatement!.Id,Ids(BankLineIds),Ids(BankBookIds));LoadBank(SelectedStatement.Id);}),_=>SelectedStatement!=null&&!SelectedStatement.Finalized);
        UnmatchBankCommand=new RelayCommand(_=>Run(()=>{service.UnmatchBank(BankMatchCode);LoadBank(SelectedStatement!.Id);}),_=>SelectedStatement!=null&&!SelectedStatement.Finalized);
        // Finalizing needs a Yes in the warning box, and any other answer returns without calling
        // the service.
        FinalizeBankCommand=new RelayCommand(_=>Run(()=>{if(MessageBox.Show(Text.Get("BankFinalizeConfirm"),Text.Get("ApplicationName"),MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;service.FinalizeBank(SelectedStatement!.Id);LoadBank(SelectedStatement.Id);}),_=>SelectedStatement!=null&&!SelectedStatement.Finalized);
    }
    /// <summary>
    /// Splits on commas, semicolons and spaces, drops empty tokens and parses with the invariant
    /// culture. For example, "12, 15;20" becomes [12,15,20]. A non-numeric token makes long.Parse
    /// throw.
    /// </summary>
    private static long[] Ids(string value)=>value.Split([',',';',' ']).Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>long.Parse(x,CultureInfo.InvariantCulture)).ToArray();
    /// <summary>
    /// The statement is chosen by the given id, or else the previously selected id. If it is gone,
    /// the selection and the reconciliation both become null. Loading is reset in finally even when
    /// a service call throws.
    /// </summary>
    private void LoadBank(long? statementId = null){Loading=true;try{Replace(BankStatements,selectedBank==null?Array.Empty<BankStatementRecord>():service.BankStatements(selectedBank.Id));selectedStatement=BankStatements.FirstOrDefault(s=>s.Id==(statementId??selectedStatement?.Id));Reconciliation=selectedStatement==null?null:service.ReconcileBank(selectedStatement.Id);RaisePropertyChanged(nameof(SelectedStatement));}finally{Loading=false;}}
    public ObservableCollection<AccountingAccount> Accounts{get;}=new();
    public ObservableCollection<AccountingEntry> Entries{get;}=new();
    public ObservableCollection<BalanceRow> Balances{get;}=new();
    public ObservableCollection<LedgerRow> Ledger{get;}=new();
    public ObservableCollection<StatementRow> Statements{get;}=new();
    public ObservableCollection<AccountingYear> Years{get;}=new();
    public IReadOnlyList<BranchRecord> Branches{get;private set;}=Array.Empty<BranchRecord>();
    public long? BranchFilter{get;set;}
    public ObservableCollection<FixedAssetRecord> Assets{get;}=new();
    public DateTime? DisposalDate{get;set;}=DateTime.Today;
    public decimal DisposalProceeds{get;set;}
    public FixedAssetRecord AssetDraft{get=>assetDraft;private set=>SetProperty(ref assetDraft,value);}
    public AccountingNotesRecord NotesDraft{get=>notesDraft;private set=>SetProperty(ref notesDraft,value);}
    /// <summary>
    /// While Loading, or when CanReplace returns false, the selection is left as it was. Otherwise
    /// the draft is a Copy of the chosen asset, and Capture makes it the new clean baseline.
    /// </summary>
    public FixedAssetRecord? SelectedAsset{get=>selectedAsset;set{if(Loading)return;if(!CanReplace())return;if(SetProperty(ref selectedAsset,value)){AssetDraft=value==null?new FixedAssetRecord():Copy(value);Capture();}}}
    public ICommand NewAssetCommand{get;}
    public ICommand SaveAssetCommand{get;}
    public ICommand BookAssetCommand{get;}
    public ICommand DepreciateCommand{get;}
    public ICommand DisposeAssetCommand{get;}
    public ICommand SaveNotesCommand{get;}
    /// <summary>
    /// The entry is fetched again by Id through service.Get before being copied, instead of editing
    /// the list row. A null selection yields a fresh two-line entry.
    /// </summary>
    public AccountingEntry? Selected{get=>selected;set{if(Loading)return;if(!CanReplace())return;if(SetProperty(ref selected,value)){Draft=value==null?NewEntry():Copy(service.Get(value.Id));Capture();}}}
    public AccountingAccount? SelectedAccount{get=>selectedAccount;set{if(Loading)return;if(!CanReplace())return;if(SetProperty(ref selectedAccount,value)){AccountDraft=value==null?new AccountingAccount():Copy(value);Capture();}}}
    /// <summary>
    /// IsDraft depends on Draft.State, so it is raised alongside.
    /// </summary>
    public AccountingEntry Draft{get=>draft;private set{SetProperty(ref draft,value);RaisePropertyChanged(nameof(IsDraft));}}
    public AccountingAccount AccountDraft{get=>accountDraft;private set=>SetProperty(ref accountDraft,value);}
    public AccountingLine? SelectedLine{get;set;}
    public bool IsDraft=>Draft?.State=="Draft";
    /// <summary>
    /// The default period is the current calendar year, from 1 Jan to 31 Dec.
    /// </summary>
    public DateTime? From{get;set;}=new DateTime(DateTime.Today.Year,1,1);
    public DateTime? Until{get;set;}=new DateTime(DateTime.Today.Year,12,31);
    public int Year{get;set;}=DateTime.Today.Year;
    public string LedgerAccount{get;set;}=""; public string MatchingIds{get;set;}=""; public string MatchingCode{get;set;}="";
    public string ReverseReason{get;set;}="";
    public string? StatementKind{get;set;}="balance";
    public IReadOnlyList<string> Journals{get;}=new[]{"OD","AC","AN","VE","CA","BQ","PA"};
    public IReadOnlyList<string> StatementKinds{get;}=new[]{"balance","income","cashflow"};
    /// <summary>
    /// Pairs each statement kind key with its localized label, looked up as "AccountingStatement_"
    /// plus the key.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string,string>> StatementOptions=>StatementKinds.Select(k=>new KeyValuePair<string,string>(k,Text.Get("AccountingStatement_"+k))).ToArray();
    public int Tab{get;set;} // 0 comptes, 1 écritures, 2 balance, 3 grand livre
    /// <summary>
    /// Reports clean until a first baseline is captured.
    /// </summary>
    public override bool IsDirty=>Baseline!=null&&Snapshot()!=Baseline;
    private string Snapshot()=>string.Join("\n",Parts());
    private string[]? parts;
    /// <summary>
    /// The array order is fixed: 0 entry, 1 account, 2 asset, 3 notes. The index arguments to
    /// Capture refer to these positions.
    /// </summary>
    private string[] Parts()=>new object?[]{Draft,AccountDraft,AssetDraft,NotesDraft}.Select(x=>Newtonsoft.Json.JsonConvert.SerializeObject(x)).ToArray();
    private void Capture()=>Capture(null);
    /// <summary>
    /// Serializes the drafts again, but for each index in which it restores the earlier string from
    /// keep. Those drafts therefore keep their old baseline and stay dirty if they were edited. For
    /// example, Capture(kept,0,2) refreshes only the account and notes baselines. With keep null,
    /// every draft becomes clean. The parts field holds the result for the next save to keep.
    /// </summary>
    private void Capture(string[]? keep,params int[] which){var next=Parts();if(keep!=null)foreach(var i in which)next[i]=keep[i];parts=next;Baseline=string.Join("\n",next);RaisePropertyChanged(nameof(IsDirty));}
    /// <summary>
    /// A new entry starts with two lines, on accounts 530 and 700.
    /// </summary>
    private static AccountingEntry NewEntry()=>new(){Lines=new(){new AccountingLine{Account="530"},new AccountingLine{Account="700"}}};
    public ICommand SearchCommand{get;}=null!; public ICommand NewCommand{get;}=null!; public ICommand ResetCommand{get;}=null!; public ICommand SaveCommand{get;}=null!;
    public ICommand PostCommand{get;}=null!; public ICommand ReverseCommand{get;}=null!; public ICommand AddLineCommand{get;}=null!; public ICommand RemoveLineCommand{get;}=null!;
    public ICommand SaveAccountCommand{get;}=null!; public ICommand NewAccountCommand{get;}=null!; public ICommand ImportCommand{get;}=null!; public ICommand CloseYearCommand{get;}=null!;
    public ICommand MatchCommand{get;}=null!; public ICommand CsvCommand{get;}=null!; public ICommand PdfCommand{get;}=null!;
    /// <summary>
    /// The bank commands must exist before the rest of the constructor. Run(Reload) at its end
    /// performs the first load.
    /// </summary>
    public AccountingPageViewModel(Navigation.NavigationRoute route,IAccountingService service,IAppLogger logger,IOrganizationService organization):base(route,logger){this.service=service;this.organization=organization;InitializeBank();
        // Array.IndexOf returns -1 for an unknown section, and Export then falls to its final
        // statements branch.
        Tab=Array.IndexOf(new[]{"accounts","entries","balance","ledger","statements","closing","assets","notes","bank"},route.Id.Substring(11)); // the route's section after "accounting/"
        NewAssetCommand=new RelayCommand(_=>{if(!CanReplace())return;AssetDraft=new();selectedAsset=null;RaisePropertyChanged(nameof(SelectedAsset));Capture();});
        // Reload ends with a full Capture, so the later Capture(kept,0,1) brings back the pre-save
        // baselines of the entry and account. Their unsaved edits still show as dirty, while the
        // asset and notes count as saved.
        SaveAssetCommand=new RelayCommand(_=>Run(()=>{var kept=parts;AssetDraft=service.SaveAsset(AssetDraft);selectedAsset=AssetDraft;Capture();Reload();Capture(kept,0,1);}));
        // Booking needs a saved asset (Revision above 0) and no unsaved changes on any draft.
        BookAssetCommand=new RelayCommand(_=>Run(()=>{if(IsDirty)throw new InvalidOperationException("InventorySaveOrCancel");service.BookAsset(AssetDraft.Id);Reload();}),p=>AssetDraft?.Revision>0);
        // Only the notes baseline is refreshed, because Reload reloads the notes for Year.
        DepreciateCommand=new RelayCommand(_=>Run(()=>{var kept=parts;service.Depreciate(Year);Reload();Capture(kept,0,1,2);}));
        // DisposalDate!.Value throws if no date is set. Afterwards the asset is read back from the
        // service by Id so the draft shows DisposedAt.
        DisposeAssetCommand=new RelayCommand(_=>Run(()=>{if(IsDirty)throw new InvalidOperationException("InventorySaveOrCancel");service.DisposeAsset(AssetDraft.Id,AssetDraft.Revision,DisposalDate!.Value,DisposalProceeds);AssetDraft=Copy(service.Assets().Single(a=>a.Id==AssetDraft.Id));Capture();Reload();}),p=>AssetDraft?.Revision>0&&!AssetDraft.DisposedAt.HasValue);
        SaveNotesCommand=new RelayCommand(_=>Run(()=>{var kept=parts;NotesDraft=service.SaveNotes(NotesDraft);Capture();Reload();Capture(kept,0,1,2);}));
        SearchCommand=new RelayCommand(_=>{if(CanReplace())Run(Reload);});
        // Clears the entry selection through the field, so the setter's CanReplace and reload are
        // not run twice.
        NewCommand=new RelayCommand(_=>{if(!CanReplace())return;selected=null;RaisePropertyChanged(nameof(Selected));Draft=NewEntry();Capture();});
        ResetCommand=new RelayCommand(_=>{
            // Rebuilds all four drafts from the current selections and the service, dropping every
            // edit without asking, and then marks them clean.
            Draft=selected==null?NewEntry():Copy(service.Get(selected.Id));AccountDraft=selectedAccount==null?new():Copy(selectedAccount);
            AssetDraft=selectedAsset==null?new():Copy(selectedAsset);NotesDraft=service.Notes(Year);Capture();});
        SaveCommand=new RelayCommand(_=>Run(()=>{Draft=service.Save(Draft);selected=Draft;Capture();Reload();}),_=>IsDraft);
        // Posting needs a saved entry (Id above 0) with no pending edits, and it sends Revision to
        // the service.
        PostCommand=new RelayCommand(_=>Run(()=>{if(IsDirty)throw new InvalidOperationException("InventorySaveOrCancel");Draft=service.Post(Draft.Id,Draft.Revision);selected=Draft;Capture();Reload();}),_=>IsDraft&&Draft.Id>0&&!IsDirty);
        // Reversal is dated today and offered only for posted entries.
        ReverseCommand=new RelayCommand(_=>Run(()=>{if(IsDirty)throw new InvalidOperationException("InventorySaveOrCancel");Draft=service.Reverse(Draft.Id,DateTime.Today,ReverseReason);selected=Draft;Capture();Reload();}),_=>Draft?.State=="Posted");
        // Lines is reassigned to a fresh copy before Draft is raised, so bindings receive a new
        // list instance. Adding stops at 1000 lines.
        AddLineCommand=new RelayCommand(_=>{Draft.Lines.Add(new(){Account="530"});Draft.Lines=Draft.Lines.ToList();RaisePropertyChanged(nameof(Draft));},_=>IsDraft&&Draft.Lines.Count<1000);
        RemoveLineCommand=new RelayCommand(_=>{Draft.Lines.Remove(SelectedLine!);Draft.Lines=Draft.Lines.ToList();RaisePropertyChanged(nameof(Draft));},_=>IsDraft&&SelectedLine!=null);
        NewAccountCommand=new RelayCommand(_=>{if(!CanReplace())return;AccountDraft=new();selectedAccount=null;RaisePropertyChanged(nameof(SelectedAccount));Capture();});
        // Keeps the entry and asset baselines from before the save, as the asset save does.
        SaveAccountCommand=new RelayCommand(_=>Run(()=>{var kept=parts;AccountDraft=service.SaveAccount(AccountDraft);selectedAccount=AccountDraft;Capture();Reload();Capture(kept,0,2);}));
        // Both dates must be set, since From!.Value and Until!.Value throw otherwise. The status
        // line ends with the count returned by the service.
        ImportCommand=new RelayCommand(_=>Run(()=>{if(!CanReplace())return;var count=service.ImportCommercial(From!.Value,Until!.Value);Reload();Status=Text.Get("AccountingImported")+" "+count;}));
        CloseYearCommand=new RelayCommand(_=>Run(()=>{if(IsDirty)throw new InvalidOperationException("InventorySaveOrCancel");if(MessageBox.Show(Text.Get("AccountingCloseConfirm"),Text.Get("ApplicationName"),MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;service.CloseYear(Year);Reload();}));
        // Same parsing as Ids, applied to the ledger matching field.
        MatchCommand=new RelayCommand(_=>Run(()=>{var ids=MatchingIds.Split([',',';',' ']).Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>long.Parse(x,CultureInfo.InvariantCulture)).ToArray();service.Match(ids,MatchingCode);Reload();}));
        CsvCommand=new RelayCommand(_=>Run(()=>Export(false)));PdfCommand=new RelayCommand(_=>Run(()=>Export(true)));Run(Reload);}
    /// <summary>
    /// The dates are checked before any list is touched. Selections are put back by Id or Code
    /// through the fields and become null when the row has disappeared. Branches load only with the
    /// ViewOrganization permission. The final Capture marks every draft clean, and Selected is
    /// raised in finally so it is announced even after a failure.
    /// </summary>
    private void Reload(){Loading=true;try{if(From==null||Until==null)throw new ArgumentException("AccountingDateInvalid");Replace(Banks,service.Banks());Replace(Accounts,service.Accounts());Replace(Entries,service.Entries(From.Value,Until.Value));Replace(Balances,service.Balance(From.Value,Until.Value,BranchFilter));Replace(Ledger,service.Ledger(From.Value,Until.Value,LedgerAccount,BranchFilter));Replace(Years,service.Years());Replace(Statements,service.Statements(Year,StatementKind));Replace(Assets,service.Assets());selected=Entries.FirstOrDefault(e=>e.Id==selected?.Id);selectedAccount=Accounts.FirstOrDefault(a=>a.Code==selectedAccount?.Code);selectedAsset=Assets.FirstOrDefault(a=>a.Id==selectedAsset?.Id);RaisePropertyChanged(nameof(SelectedAccount));RaisePropertyChanged(nameof(SelectedAsset));NotesDraft=service.Notes(Year);if(organization!=null&&SecurityAccess.Has("ViewOrganization")){Branches=organization.Branches();RaisePropertyChanged(nameof(Branches));}Capture();}
        finally{Loading=false;RaisePropertyChanged(nameof(Selected));} }
    /// <summary>
    /// The ExportReports demand comes first. Tab 8 exports a single summary row of the current
    /// reconciliation and requires one to be loaded.
    /// </summary>
    private void Export(bool pdf){SecurityAccess.Service?.Demand("ExportReports");
        if(Tab==8){if(Reconciliation==null)throw new InvalidOperationException("BankStatementMissing");EnterpriseExport.Export(Title,new[]{new{Reconciliation.BookBalance,Reconciliation.Statement.Closing,Reconciliation.OutstandingBook,Reconciliation.UnmatchedBank,Reconciliation.Difference}},new[]{"BookBalance","Closing","OutstandingBook","UnmatchedBank","Difference"},pdf);return;}
        // The final else covers tabs 4 and 5 and the -1 index. The balance kind uses Gross,
        // Depreciation, Current and Previous, and every other kind uses Section, Label, Current,
        // Previous and Notes.
        if(Tab==0)EnterpriseExport.Export(Title,Accounts,new[]{"Code","Name","Posting","Archived"},pdf);
        else if(Tab==1)EnterpriseExport.Export(Title,Entries,new[]{"Id","Date","Journal","Reference","Label","State"},pdf);
        else if(Tab==2)EnterpriseExport.Export(Title,Balances,new[]{"Code","Name","Opening","Debit","Credit","Balance"},pdf);
        else if(Tab==3)EnterpriseExport.Export(Title,Ledger,new[]{"Id","Date","Journal","Reference","Account","Auxiliary","Debit","Credit","Match"},pdf);
        else if(Tab==6)EnterpriseExport.Export(Title,Assets,new[]{"Code","Name","Cost","Residual","Years","Acquired","DisposedAt"},pdf);
        else if(Tab==7)EnterpriseExport.Export(Title,service.Statements(Year,"notes"),new[]{"Label","Notes"},pdf);
        else EnterpriseExport.Export(Title,Statements,StatementKind=="balance"?new[]{"Label","Gross","Depreciation","Current","Previous"}:new[]{"Section","Label","Current","Previous","Notes"},pdf);}
}
