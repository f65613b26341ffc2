/*
 * Edits warehouses and the negative-stock policy. The full warehouse list is loaded on each
 * reload, then filtered and paged in memory, 25 rows per page. Editing works on Draft, a deep copy
 * made by a JSON round-trip. IsDirty compares the draft's JSON with the snapshot taken when it was
 * set, and the policy checkbox with the stored value. New and Edit, which would discard edits, are
 * disabled while dirty, and Cancel only while dirty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Domain.Entities;

namespace Almefen.Desktop.ViewModels
{
    public sealed class WarehousePageViewModel : StockPageBase
    {
        /// <summary>
        /// Starts empty so Filtered, Show and Cancel work before the first load.
        /// </summary>
        private IReadOnlyList<Warehouse> all = new Warehouse[0];
        private string original;
        /// <summary>
        /// Stays false until a load or policy save, so IsDirty ignores the checkbox before the
        /// stored value is known.
        /// </summary>
        private bool policyReady;
        private bool persistedPolicy;
        private int number = 1;

        public ObservableCollection<Warehouse> Rows { get; } =
            new ObservableCollection<Warehouse>();

        public string Query { get; set; } = "";

        public Warehouse Selected { get; set; }

        public Warehouse Draft { get; private set; }

        public bool AllowNegative { get; set; }

        /// <summary>
        /// Renaming the draft changes its JSON and makes this true; typing the old name back makes
        /// it false again.
        /// </summary>
        public bool IsDirty =>
            original != JsonConvert.SerializeObject(Draft) ||
            policyReady && AllowNegative != persistedPolicy;

        public IReadOnlyList<StockChoice> Users { get; private set; }

        public StockChoice SelectedUser { get; set; }

        /// <summary>
        /// Both counts come from one Filtered() call each, so the label always reflects the current
        /// Query even before Search is run.
        /// </summary>
        public string PageLabel => string.Format(
            Resources.Text.Get("CatalogPageLabel"), number,
            Math.Max(1, (Filtered().Count + 25 - 1) / 25), Filtered().Count);

        public ICommand NewCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand NextCommand { get; }
        public ICommand PreviousCommand { get; }
        public ICommand SavePolicyCommand { get; }

        public WarehousePageViewModel(NavigationRoute route,
            IStockRepository repository, IAppLogger logger) :
            base(route, repository, logger)
        {
            SetDraft(new Warehouse());
            NewCommand = new RelayCommand(p => SetDraft(new Warehouse()),
                p => !IsBusy && !IsDirty);
            // Edits a copy, so the listed row stays unchanged until a save reloads the list.
            EditCommand = new RelayCommand(p => SetDraft(Selected),
                p => !IsBusy && !IsDirty && Selected != null);
            CancelCommand = new RelayCommand(p =>
            {
                // Restores the draft from the loaded list by Id; a new, unsaved draft has no match
                // and becomes blank.
                SetDraft(all.FirstOrDefault(w => w.Id == Draft.Id) ??
                    new Warehouse());
                AllowNegative = persistedPolicy;
                RaisePropertyChanged(nameof(AllowNegative));
            }, p => !IsBusy && IsDirty);
            // Saving does not require IsDirty, so an unchanged draft can be saved again.
            SaveCommand = new RelayCommand(async p => await SaveAsync(),
                p => !IsBusy);
            SearchCommand = new RelayCommand(p => { number = 1; Show(); },
                p => !IsBusy);
            // Page 1 with 30 matches gives 25 < 30, so Next is enabled; on page 2, 50 < 30
            // disables it.
            NextCommand = new RelayCommand(p => { number++; Show(); },
                p => !IsBusy && number * 25 < Filtered().Count);
            PreviousCommand = new RelayCommand(p => { number--; Show(); },
                p => !IsBusy && number > 1);
            SavePolicyCommand = new RelayCommand(
                async p => await SavePolicyAsync(), p => !IsBusy && SelectedUser != null);
        }

        private void SetDraft(Warehouse value)
        {
            // The serialize-deserialize round-trip gives an independent copy, so edits never touch
            // the object passed in.
            Draft = JsonConvert.DeserializeObject<Warehouse>(JsonConvert.SerializeObject(value));
            original = JsonConvert.SerializeObject(Draft);
            RaisePropertyChanged(nameof(Draft));
            Status = "";
        }

        private List<Warehouse> Filtered()
        {
            // A blank query matches everything; otherwise the trimmed query is searched
            // case-insensitively in code and name joined by a space.
            return all.Where(w => string.IsNullOrWhiteSpace(Query) ||
                (w.Code + " " + w.Name).IndexOf(Query.Trim(),
                    StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
        }

        private void Show()
        {
            var rows = Filtered();
            // Clamps the page to the last one: page 3 with 30 rows gives max page (30+24)/25 = 2,
            // so page 2 is shown.
            number = Math.Min(number, Math.Max(1, (rows.Count + 24) / 25));
            Rows.Clear();
            foreach (var row in rows.Skip((number - 1) * 25).Take(25)) Rows.Add(row);
            Selected = null;
            RaisePropertyChanged(nameof(Selected));
            RaisePropertyChanged(nameof(PageLabel));
        }

        public override async Task ReloadAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                all = await Task.Run(() => Repository.Warehouses());
                var options = await Task.Run(() => Repository.Options());
                long? user = SelectedUser?.Id;
                Users = options.Users;
                RaisePropertyChanged(nameof(Users));
                SelectedUser = Users.FirstOrDefault(u => u.Id == user);
                // Computed before persistedPolicy is replaced: an unsaved checkbox change survives
                // the reload, while the stored value still updates.
                bool overwrite = policyReady && AllowNegative != persistedPolicy;
                persistedPolicy = options.AllowNegative;
                if (!overwrite)
                {
                    AllowNegative = options.AllowNegative;
                }
                policyReady = true;
                RaisePropertyChanged(nameof(SelectedUser));
                RaisePropertyChanged(nameof(AllowNegative));
                Show();
            }
            catch (Exception ex) { Failure(ex); }
            finally { IsBusy = false; }
        }

        public async Task<bool> SaveAsync()
        {
            if (IsBusy) return false;
            IsBusy = true;
            try
            {
                // The repository gets a copy, not the bound Draft; the returned warehouse becomes
                // the new draft and snapshot, so IsDirty turns false.
                var draft = JsonConvert.DeserializeObject<Warehouse>(
                    JsonConvert.SerializeObject(Draft));
                SetDraft(await Task.Run(() => Repository.SaveWarehouse(draft)));
                // Cleared so the following reload is not skipped by its own busy check.
                IsBusy = false;
                await ReloadAsync();
                Status = Resources.Text.Get("StockWarehouseSaved");
                return true;
            }
            catch (Exception ex) { Failure(ex); return false; }
            finally { IsBusy = false; }
        }

        public async Task<bool> SavePolicyAsync()
        {
            if (IsBusy || SelectedUser == null) return false;
            IsBusy = true;
            try
            {
                bool allow = AllowNegative;
                long user = SelectedUser.Id;
                // Values are read on the UI thread before the background call.
                await Task.Run(() => Repository.SetNegativePolicy(allow, user));
                // Matching the stored value to the checkbox clears the policy part of IsDirty.
                persistedPolicy = allow;
                policyReady = true;
                Status = Resources.Text.Get("StockPolicySaved");
                return true;
            }
            catch (Exception ex) { Failure(ex); return false; }
            finally { IsBusy = false; }
        }
    }
}
