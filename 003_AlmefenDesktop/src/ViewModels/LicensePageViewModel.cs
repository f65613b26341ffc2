/*
 * Shows the license state kept by LicenseService and offers registration, refresh, import of a
 * license file and links to the publisher's site. Every service operation goes through Run, which
 * marks the page busy, re-raises the derived properties on success, and on failure logs the error
 * and shows one of two messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using Almefen.Application.Contracts;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Licensing;
using Almefen.Licensing.Entitlements;
namespace Almefen.Desktop.ViewModels;
public sealed class LicensePageViewModel:PageViewModel{readonly LicenseService service;readonly IAppLogger logger;string company=string.Empty,contact=string.Empty,email=string.Empty,status=string.Empty;bool busy,consent;
/// <summary>
/// PaidUntil uses the "u" universal sortable format; lifetime rights show a fixed text instead of a
/// date.
/// </summary>
public string InstallationId=>service.InstallationId;public string CustomerId=>service.CustomerId??"";public bool ShowRegistration=>string.IsNullOrEmpty(service.CustomerId);public bool IsLifetime=>service.Rights.State==LicenseState.ProLifetime;public string Edition=>Text.Get("LicenseState"+service.Rights.State);public string PaidUntil=>service.Rights.State==LicenseState.ProLifetime?Text.Get("LicenseLifetimeActive"):service.PaidUntil is null?"":Text.Get("LicensePaidUntil")+" · "+service.PaidUntil.Value.ToString("u");public string Configuration=>service.StorageProblem?Text.Get("LicenseStorageProblem"):(service.HasPublisherKey?"":Text.Get("LicenseMissingPublisherKey"));
public bool IsBusy{get=>busy;private set{SetProperty(ref busy,value);RaisePropertyChanged(nameof(IsEditable));CommandManager.InvalidateRequerySuggested();}}public bool IsEditable=>!busy;public string Company{get=>company;set=>SetProperty(ref company,value);}public string Contact{get=>contact;set=>SetProperty(ref contact,value);}public string Email{get=>email;set=>SetProperty(ref email,value);}public bool Consent{get=>consent;set=>SetProperty(ref consent,value);}public string Status{get=>status;private set=>SetProperty(ref status,value);}public ICommand RegisterCommand{get;}public ICommand RefreshCommand{get;}public ICommand ImportCommand{get;}public ICommand WebsiteCommand{get;}public ICommand PaymentCommand{get;}
/// <summary>
/// Registration needs consent and non-blank company, contact and email. Import rejects files over
/// 32768 bytes before reading them, off the UI thread. Because "paiement" is relative, Uri
/// resolution replaces the last segment of Website unless it ends with a slash. The website and
/// payment commands stay enabled while busy.
/// </summary>
public LicensePageViewModel(NavigationRoute route,LicenseService service,IAppLogger logger):base(route){this.service=service;this.logger=logger;RegisterCommand=new RelayCommand(async p=>await Run(()=>service.RegisterAsync(Company,Contact,Email,Consent)),p=>!busy&&Consent&&!string.IsNullOrWhiteSpace(Company)&&!string.IsNullOrWhiteSpace(Contact)&&!string.IsNullOrWhiteSpace(Email));RefreshCommand=new RelayCommand(async p=>await Run(service.RefreshAsync),p=>!busy);ImportCommand=new RelayCommand(async p=>{var dialog=new OpenFileDialog{Filter="Almefen (*.s2license)|*.s2license|JSON (*.json)|*.json",CheckFileExists=true};if(dialog.ShowDialog()!=true){return;}await Run(()=>Task.Run(()=>{if(new FileInfo(dialog.FileName).Length>32768L){throw new InvalidDataException("LicenseInvalid");}service.Import(File.ReadAllText(dialog.FileName));}));},p=>!busy);WebsiteCommand=new RelayCommand(p=>Process.Start(new ProcessStartInfo(PublisherEndpoints.Website.AbsoluteUri){UseShellExecute=true}));PaymentCommand=new RelayCommand(p=>Process.Start(new ProcessStartInfo(new Uri(PublisherEndpoints.Website,"paiement").AbsoluteUri){UseShellExecute=true}));}
/// <summary>
/// Only the exact message "LicensePlanUnavailable" gets its own text; every other failure,
/// including the import size check, shows the generic one.
/// </summary>
async Task Run(Func<Task> operation){IsBusy=true;try{await operation();Status=Text.Get("LicenseUpdated");RaisePropertyChanged(nameof(Edition));RaisePropertyChanged(nameof(CustomerId));RaisePropertyChanged(nameof(PaidUntil));RaisePropertyChanged(nameof(Configuration));RaisePropertyChanged(nameof(ShowRegistration));RaisePropertyChanged(nameof(IsLifetime));}catch(Exception e){logger.Error("License operation failed.",e);Status=Text.Get(e.Message=="LicensePlanUnavailable"?"LicensePlanUnavailable":"LicenseOperationFailed");}finally{IsBusy=false;}}}
