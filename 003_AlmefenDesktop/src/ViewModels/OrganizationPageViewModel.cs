/*
 * Edits branches and lists companies, and lets the user create a company or switch to another one.
 * Selecting a branch puts a copy of it in Draft and captures its JSON as the baseline that IsDirty
 * compares against. Save and create go to the organization service and then Reload. Reload refills
 * both lists while Loading blocks the selection setters, then restores both selections by Id.
 * Switching company needs the caller's check to pass and no unsaved edits, asks for confirmation,
 * then selects the company and restarts the application.
 */
namespace Almefen.Desktop.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Commands;
using Navigation;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Security;
using Almefen.Domain.Entities;

// Organizational master and local tenant catalog.
#pragma warning disable CA1506
public sealed class OrganizationPageViewModel : EnterprisePageViewModel
{
    private readonly IOrganizationService service;
    /// <summary>
    /// Caller-supplied check; switching is refused whenever it returns false.
    /// </summary>
    private readonly Func<bool> canSwitch;
    private BranchRecord? selected;
    private BranchRecord? draft;
    private CompanyWorkspace? selectedCompany;
    public bool IsCompanies => Route.Id.EndsWith("/companies");
    /// <summary>
    /// Writes arriving while Reload refills Companies are ignored.
    /// </summary>
    public CompanyWorkspace? SelectedCompany { get => selectedCompany; set { if (!Loading) SetProperty(ref selectedCompany, value); } }
    public string CurrentCompanyId => service.CurrentCompanyId;
    public OrganizationPageViewModel(NavigationRoute route, IOrganizationService service, IStockRepository? stock, IAppLogger logger, Func<bool> canSwitch) : base(route, logger)
    {
        this.service = service;
        this.canSwitch = canSwitch;
        // Warehouses load only when a stock repository was given and the user has ViewStock.
        if (stock != null && SecurityAccess.Has("ViewStock")) Run(() => Warehouses = stock.Warehouses());
        Draft = new BranchRecord();
        // Writes the field directly so the Selected setter doesn't copy, then captures the empty
        // draft as clean.
        NewCommand = new RelayCommand(_ => { if (!CanReplace()) return; selected = null; RaisePropertyChanged(nameof(Selected)); Draft = new(); Capture(); });
        ResetCommand = new RelayCommand(_ => { Draft = selected == null ? new() : Copy(selected); Capture(); });
        SaveCommand = new RelayCommand(_ => Run(() => { Draft = service.SaveBranch(Draft!); selected = Draft; Capture(); Reload(); }));
        SearchCommand = new RelayCommand(_ => { if (CanReplace()) Run(Reload); });
        // The created company is selected before Reload, which finds it again by Id in the
        // refreshed list.
        CreateCompanyCommand = new RelayCommand(_ => Run(() => { SelectedCompany = service.CreateCompany(CompanyName); Reload(); RaisePropertyChanged(nameof(SelectedCompany)); }));
        // Enabled only when the selected company differs from the current one. Confirmation comes
        // after the dirty check, and the restart happens only after SelectCompany succeeds.
        SwitchCompanyCommand = new RelayCommand(_ => Run(() => { if (!canSwitch() || IsDirty) throw new InvalidOperationException("InventorySaveOrCancel"); if (MessageBox.Show(Text.Get("OrganizationSwitchConfirm"), Text.Get("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return; service.SelectCompany(SelectedCompany!.Id); ((App)System.Windows.Application.Current).RestartAfterRestore(); }), _ => SelectedCompany != null && SelectedCompany.Id != CurrentCompanyId);
        Capture(); Run(Reload);
    }
#pragma warning restore CA1506
    public ObservableCollection<BranchRecord> Branches { get; } = [];
    public ObservableCollection<CompanyWorkspace> Companies { get; } = [];
    public IReadOnlyList<Warehouse> Warehouses { get; private set; } = [];
    public string CompanyName { get; set; } = "";
    /// <summary>
    /// Skipped during Reload or when CanReplace refuses; Draft receives a copy, so edits don't
    /// touch the listed branch until saved.
    /// </summary>
    public BranchRecord? Selected { get => selected; set { if (Loading) return; if (!CanReplace()) return; if (SetProperty(ref selected, value)) { Draft = value == null ? new() : Copy(value); Capture(); } } }
    public BranchRecord? Draft { get => draft; private set => SetProperty(ref draft, value); }
    public override bool IsDirty { get => Baseline != null && Newtonsoft.Json.JsonConvert.SerializeObject(Draft) != Baseline; }
    /// <summary>
    /// Unlike IsDirty, capturing raises no change notification.
    /// </summary>
    private void Capture() => Baseline = Newtonsoft.Json.JsonConvert.SerializeObject(Draft);
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand CreateCompanyCommand { get; }
    public ICommand SwitchCompanyCommand { get; }
    private void Reload()
    {
        Loading = true;
        try
        {
            Replace(Branches, service.Branches());
            Replace(Companies, service.Companies());
            // Both selections are restored by Id from the new lists and become null when their
            // item is gone. SelectedCompany is notified here, and Selected in the finally block.
            selected = Branches.FirstOrDefault(b => b.Id == selected?.Id);
            selectedCompany = Companies.FirstOrDefault(c => c.Id == selectedCompany?.Id);
            RaisePropertyChanged(nameof(SelectedCompany));
        }
        finally { Loading = false; RaisePropertyChanged(nameof(Selected)); }
    }
}
