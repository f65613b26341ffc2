/*
 * Shows one inventory count session as pages of 25 count rows, lets the user type a counted
 * quantity for the selected row, and saves, validates or cancels the session through
 * IStockRepository. ReloadAsync is the single path that fetches data off the UI thread and
 * refreshes every bound property. Each write sets IsBusy, runs the repository call, clears IsBusy
 * and then reloads, because ReloadAsync does nothing while busy or while the typed count differs
 * from the stored one. Navigation and session commands stay disabled while an edit is unsaved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Entities;
using Almefen.Domain.Enums;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Resources;
namespace Almefen.Desktop.ViewModels;
public sealed class InventoryCountViewModel:ViewModelBase
{
/// <summary>
/// number is the 1-based page index; ready turns true only after a reload succeeds; count and
/// originalCount are compared as text to detect an unsaved edit.
/// </summary>
readonly IStockRepository repository;readonly IAppLogger logger;readonly long sessionId;int number=1;bool ready,busy;long total;string status="",count="",originalCount="";InventoryCountRow? selected;
/// <summary>
/// State builds its resource key from the numeric enum value, so a state of 2 reads
/// "PartnerState_2".
/// </summary>
public InventorySession? Session {get;private set;}public string Title=>Session?.Number??Text.Get("StockInventoryTitle");public string State=>Session is null?"":Text.Get("PartnerState_"+((int)Session.State).ToString());public string? Warehouse {get;private set;}
public IReadOnlyList<StockChoice> Users {get;private set;}public StockChoice? SelectedUser {get;set;}public ObservableCollection<InventoryCountRow> Rows {get;}=[];
/// <summary>
/// While an edit is unsaved the new selection is refused and PropertyChanged is still raised, so a
/// bound list snaps back to the current row.
/// </summary>
public InventoryCountRow? Selected{get=>selected;set{if(IsDirty){Status=Text.Get("StockCountUnsaved");RaisePropertyChanged(nameof(Selected));return;}if(SetProperty(ref selected,value)){ResetCount();}}}
/// <summary>
/// Page count is max(1, (total+24)/25): 51 rows gives 75/25 = 3 pages, and 0 rows still shows 1.
/// CanCount dereferences Session safely because ready is set only after Session was assigned.
/// </summary>
public string CountInput{get=>count;set{if(SetProperty(ref count,value)&&!IsBusy){Status="";}}}public bool IsDirty=>count!=originalCount;public string Reason {get;set;}=string.Empty;public bool IsBusy{get=>busy;private set{SetProperty(ref busy,value);RaisePropertyChanged(nameof(IsEditable));RaisePropertyChanged(nameof(CanCount));CommandManager.InvalidateRequerySuggested();}}public bool IsEditable=>ready&&!IsBusy;public bool CanCount=>IsEditable&&Session!.State==DocumentState.Draft;public string Status{get=>status;private set=>SetProperty(ref status,value);}public string PageLabel=>string.Format(Text.Get("CatalogPageLabel"),number,Math.Max(1,(total+24)/25),total);public ICommand SaveCountCommand{get;}public ICommand CancelCountCommand{get;}public ICommand ValidateCommand{get;}public ICommand CancelSessionCommand{get;}public ICommand NextCommand{get;}public ICommand PreviousCommand{get;}public ICommand RefreshCommand{get;}
/// <summary>
/// Next is enabled while rows remain past this page: on page 2 with 51 rows, 2*25 = 50 &lt; 51
/// allows page 3.
/// </summary>
public InventoryCountViewModel(long id,IStockRepository repository,IAppLogger logger){sessionId=id;this.repository=repository;this.logger=logger;SaveCountCommand=new RelayCommand(async p=>await SaveCountAsync(),p=>CanCount&&Selected is not null);CancelCountCommand=new RelayCommand(p=>ResetCount(),p=>!IsBusy&&IsDirty);ValidateCommand=new RelayCommand(async p=>await ValidateAsync(),p=>CanCount&&!IsDirty);CancelSessionCommand=new RelayCommand(async p=>await CancelAsync(),p=>IsEditable&&!IsDirty&&Session!.State!=DocumentState.Cancelled);NextCommand=new RelayCommand(async p=>{number++;await ReloadAsync();},p=>IsEditable&&!IsDirty&&number*25L<total);PreviousCommand=new RelayCommand(async p=>{number--;await ReloadAsync();},p=>IsEditable&&!IsDirty&&number>1);RefreshCommand=new RelayCommand(async p=>await ReloadAsync(),p=>IsEditable&&!IsDirty);}
/// <summary>
/// Sets both texts to the stored quantity in invariant culture, or empty when none is counted, so
/// IsDirty becomes false.
/// </summary>
void ResetCount(){originalCount=selected?.Line.CountedQuantity?.ToString(System.Globalization.CultureInfo.InvariantCulture)??"";CountInput=originalCount;}
/// <summary>
/// Loads only on first use; once ready, callers must use ReloadAsync.
/// </summary>
public async Task LoadAsync(){if(ready||IsBusy){return;}await ReloadAsync();}
/// <summary>
/// Keeps the selected line and user by id across the reload; the row is written to the backing
/// field so the unsaved-edit check in the Selected setter is skipped.
/// </summary>
public async Task ReloadAsync(){if(IsBusy||IsDirty){return;}IsBusy=true;try{var(session,counts,options,warehouses)=await Task.Run(()=>(repository.GetInventory(sessionId),repository.Counts(sessionId,new PageRequest(number,25)),repository.Options(),repository.Warehouses()));if(session is null){throw new ArgumentException("StockInventoryInvalid");}var selectedId=selected?.Line.Id;var user=SelectedUser?.Id;Session=session;Users=options.Users;RaisePropertyChanged(nameof(Users));SelectedUser=Users.FirstOrDefault(u=>u.Id==user);Warehouse=warehouses.FirstOrDefault(w=>w.Id==Session.WarehouseId)?.Name;total=counts.Total;Rows.Clear();foreach(var row in counts.Items){Rows.Add(row);}selected=Rows.FirstOrDefault(r=>r.Line.Id==selectedId);ResetCount();foreach(var name in new[]{nameof(Session),nameof(Title),nameof(State),nameof(Warehouse),nameof(SelectedUser),nameof(Selected),nameof(PageLabel)}){RaisePropertyChanged(name);}ready=true;}catch(Exception e){Status=CatalogUi.Failure(logger,e);}finally{IsBusy=false;}}
/// <summary>
/// The quantity is parsed before IsBusy is set, and originalCount is updated and IsBusy cleared
/// before reloading, otherwise ReloadAsync would return without doing anything.
/// </summary>
public async Task<bool> SaveCountAsync(){if(!CanCount||Selected is null){return false;}try{var quantity=StockInputText.Decimal(CountInput,"StockQuantityInvalid");var id=Selected.Line.Id;var revision=Selected.Line.Revision;IsBusy=true;await Task.Run(()=>repository.SaveCount(id,revision,quantity));originalCount=CountInput;IsBusy=false;await ReloadAsync();Status=Text.Get("StockCountSaved");return true;}catch(Exception e){Status=CatalogUi.Failure(logger,e);return false;}finally{IsBusy=false;}}
/// <summary>
/// Sends the session revision read before the call together with the selected user; refused while
/// an edit is unsaved.
/// </summary>
public async Task<bool> ValidateAsync(){if(!CanCount||IsDirty){return false;}try{if(SelectedUser is null){throw new ArgumentException("StockUserRequired");}IsBusy=true;var key=StockInputText.Key();var revision=Session!.Revision;var user=SelectedUser.Id;await Task.Run(()=>repository.ValidateInventory(key,sessionId,revision,user));IsBusy=false;await ReloadAsync();Status=Text.Get("StockInventoryValidated");return true;}catch(Exception e){Status=CatalogUi.Failure(logger,e);return false;}finally{IsBusy=false;}}
/// <summary>
/// Passes Reason as typed; the method itself does not check the session state.
/// </summary>
public async Task<bool> CancelAsync(){if(!IsEditable||IsDirty){return false;}try{if(SelectedUser is null){throw new ArgumentException("StockUserRequired");}IsBusy=true;var key=StockInputText.Key();var user=SelectedUser.Id;var reason=Reason;await Task.Run(()=>repository.CancelInventory(key,sessionId,user,reason));IsBusy=false;await ReloadAsync();Status=Text.Get("StockInventoryCancelled");return true;}catch(Exception e){Status=CatalogUi.Failure(logger,e);return false;}finally{IsBusy=false;}}
}
